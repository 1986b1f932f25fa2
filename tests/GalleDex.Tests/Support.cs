using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GalleDex;

// Windows Forms under Mono is driven from one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalleDex.Tests {
/// <summary>
/// Temporary folders, the launcher's data folder (XDG_DATA_HOME under Mono) and the stand-in release key (stubs/release-key.xml).
/// </summary>
static class Support {
    internal static readonly string Home = Dir();
    internal static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider { PersistKeyInCsp = false };
    static Support() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        string folder = AppDomain.CurrentDomain.BaseDirectory; while (!File.Exists(Path.Combine(folder, "stubs", "release-key.xml"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
        Key.FromXmlString(Regex.Replace(File.ReadAllText(Path.Combine(folder, "stubs", "release-key.xml")), "<!--.*?-->", "", RegexOptions.Singleline));
    }
    internal static string Dir() { string path = Path.Combine(Path.GetTempPath(), "galledex-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    internal static string Log { get { string path = Path.Combine(Home, "Rensarel", "launcher.log"); return File.Exists(path) ? File.ReadAllText(path) : ""; } }
    internal static byte[] Sign(byte[] data) { return Key.SignData(data, CryptoConfig.MapNameToOID("SHA256")); }
    /// <summary>
    /// Writes a signed offline payload (manifest.json, manifest.sig, blobs) of the given files into folder.
    /// </summary>
    internal static string Payload(int version, IDictionary<string, byte[]> files, string folder = null) {
        folder = folder ?? Dir(); Directory.CreateDirectory(Path.Combine(folder, "blobs")); var list = new List<ReleaseFile>();
        foreach (var file in files) { string digest = Integrity.Digest(file.Value); File.WriteAllBytes(Path.Combine(folder, "blobs", digest), file.Value); list.Add(new ReleaseFile { path = file.Key, size = file.Value.Length, sha256 = digest, url = UpdateEngine.Origin + "/client/blobs/" + digest, seed = file.Key == "metin2.cfg" }); }
        byte[] manifest = Encoding.UTF8.GetBytes(Integrity.Json().Serialize(new Release { schema = 1, version = version, displayVersion = "1.0." + version, entry = "Rensarel.exe", files = list }));
        File.WriteAllBytes(Path.Combine(folder, "manifest.json"), manifest); File.WriteAllBytes(Path.Combine(folder, "manifest.sig"), Sign(manifest));
        return folder;
    }
    internal static byte[] Bytes(int length, byte seed) { var bytes = new byte[length]; for (int i = 0; i < length; i++) bytes[i] = (byte)(seed + i * 7); return bytes; }
}
/// <summary>
/// Passes requests on to the handler under test, keeps each one's Range header and shows it to the test.
/// </summary>
sealed class Recording : DelegatingHandler {
    internal readonly List<string> Ranges = new List<string>(); readonly Action<HttpRequestMessage> seen;
    internal Recording(HttpMessageHandler inner, Action<HttpRequestMessage> seen = null) : base(inner) { this.seen = seen; }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { if (seen != null) seen(request); Ranges.Add(request.Headers.Range == null ? "" : request.Headers.Range.ToString()); return base.SendAsync(request, token); }
}
/// <summary>
/// Answers GET requests from a table of URLs, 404 for the rest.
/// </summary>
sealed class Served : HttpMessageHandler {
    internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        byte[] body; var response = new HttpResponseMessage(Files.TryGetValue(request.RequestUri.ToString(), out body) ? HttpStatusCode.OK : HttpStatusCode.NotFound);
        if (body != null) response.Content = new ByteArrayContent(body);
        return Task.FromResult(response);
    }
}
}
