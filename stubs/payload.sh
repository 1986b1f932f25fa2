#!/usr/bin/env bash
# Stand-in for the game's download server: puts a signed offline payload of the stand-in game
# (Rensarel.cs and game/metin2.cfg) at LAUNCHER_FOLDER/datos/client, built by MakePayload.cs.
# Usage: bash stubs/payload.sh LAUNCHER_FOLDER VERSION DISPLAY_VERSION
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd); launcher=$(cd "$1" && pwd); bin="$here/bin"
mkdir -p "$bin/game"
[ -f "$bin/game/Rensarel.exe" ] || mcs -nologo -out:"$bin/game/Rensarel.exe" "$here/Rensarel.cs"
cp "$here/game/metin2.cfg" "$bin/game/"
mcs -nologo -r:"$launcher/GalleDex.exe" -r:System.Web.Extensions -out:"$launcher/MakePayload.exe" "$here/MakePayload.cs"
rm -rf "$launcher/datos/client"
mono "$launcher/MakePayload.exe" "$here/release-key.xml" "$bin/game" "$launcher/datos/client" "$2" "$3"
