#!/usr/bin/env bash
# Stand-in for the Windows host's installed Visual C++ runtimes, so RuntimeSetup.Missing() comes
# back empty under Mono: the 2008 runtime in Mono's registry (VcRuntimes.cs), and msvcp140.dll and
# vcruntime140.dll stand-ins (empty assemblies at file version 14.52.37029.0) in SysWOW64 under
# FOLDER, the folder the launcher starts in (RuntimeSetup.Has14 looks there under Mono).
# Usage: bash stubs/vc-runtimes.sh FOLDER
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd); mkdir -p "$here/bin" "$1/SysWOW64"
echo '[assembly: System.Reflection.AssemblyFileVersion("14.52.37029.0")]' > "$here/bin/runtime.cs"
for name in msvcp140 vcruntime140; do mcs -nologo -target:library -out:"$1/SysWOW64/$name.dll" "$here/bin/runtime.cs"; done
mcs -nologo -out:"$here/bin/VcRuntimes.exe" "$here/VcRuntimes.cs" && mono "$here/bin/VcRuntimes.exe"
