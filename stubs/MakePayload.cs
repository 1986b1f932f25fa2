// Stand-in for the game's download server: builds a signed offline payload folder (manifest.json,
// manifest.sig, blobs/<sha256>) that the launcher's OfflinePayloadHandler serves from datos/client.
// Usage: mono MakePayload.exe KEY.xml GAME_FOLDER OUT_FOLDER VERSION DISPLAY_VERSION
// It signs with the stand-in key (stubs/release-key.xml, PKCS#1 v1.5 over SHA-256); the config
// files that Integrity.Validate allows as seeds are flagged as seeds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GalleDex;
static class MakePayload {
    static void Main(string[] args) {
        string game = Path.GetFullPath(args[1]), output = Path.GetFullPath(args[2]), blobs = Path.Combine(output, "blobs"); Directory.CreateDirectory(blobs);
        var files = new List<ReleaseFile>(); var seeds = new HashSet<string> { "metin2.cfg", "locale.cfg", "rensarel_game_options.cfg", "rensarel_qol.cfg" };
        foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories)) {
            string digest = Integrity.FileDigest(file), path = file.Substring(game.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            File.Copy(file, Path.Combine(blobs, digest), true); files.Add(new ReleaseFile { path = path, size = new FileInfo(file).Length, sha256 = digest, url = UpdateEngine.Origin + "/client/blobs/" + digest, seed = seeds.Contains(path) });
        }
        byte[] manifest = Encoding.UTF8.GetBytes(Integrity.Json().Serialize(new Release { schema = 1, version = int.Parse(args[3]), displayVersion = args[4], entry = "Rensarel.exe", files = files }));
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(Regex.Replace(File.ReadAllText(args[0]), "<!--.*?-->", "", RegexOptions.Singleline)); File.WriteAllBytes(Path.Combine(output, "manifest.sig"), rsa.SignData(manifest, CryptoConfig.MapNameToOID("SHA256"))); }
        File.WriteAllBytes(Path.Combine(output, "manifest.json"), manifest);
    }
}
