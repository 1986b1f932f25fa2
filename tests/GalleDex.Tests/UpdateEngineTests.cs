/*
 * Drives UpdateEngine end to end against signed offline payloads written by Support.Payload. Each
 * test builds an engine over a fresh folder, calls Check to fetch and verify the manifest, then
 * calls Install to fetch blobs and write files. Recording wraps the payload handler to log Range
 * headers or to cancel mid-download. The last two tests call OfflinePayloadHandler directly
 * through HttpClient to pin down which URLs and byte ranges it accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalleDex;
using Xunit;

namespace GalleDex.Tests {
public class UpdateEngineTests {
    /// <summary>
    /// Game is large enough for a partial download and a range request to matter. Config becomes
    /// the seed file of every payload built from Files.
    /// </summary>
    static readonly byte[] Game = Support.Bytes(300000, 1), Config = Encoding.ASCII.GetBytes("WIDTH 1280\r\nHEIGHT 720\r\n");
    static Dictionary<string, byte[]> Files(byte[] game) { return new Dictionary<string, byte[]> { { "Rensarel.exe", game }, { "metin2.cfg", Config }, { "data/pack.bin", Support.Bytes(5000, 9) } }; }
    /// <summary>
    /// Without an explicit handler, the engine reads straight from the payload folder.
    /// </summary>
    static UpdateEngine Engine(string root, string payload, HttpMessageHandler handler = null) { return new UpdateEngine(root, LauncherForm.PublicKey, null, handler ?? new OfflinePayloadHandler(payload)); }
    static async Task Install(UpdateEngine engine) { await engine.Check(CancellationToken.None); await engine.Install(CancellationToken.None); }

    [Fact]
    public async Task Installs_a_signed_release_from_the_offline_payload() {
        string root = Support.Dir(), payload = Support.Payload(170, Files(Game));
        using (var engine = Engine(root, payload)) {
            await Install(engine);
            Assert.True(engine.Ready); Assert.Equal(170, engine.Current.version);
            Assert.Equal(Game, File.ReadAllBytes(Path.Combine(root, "Rensarel.exe"))); Assert.Equal(Config, File.ReadAllBytes(Path.Combine(root, "metin2.cfg"))); Assert.True(File.Exists(Path.Combine(root, "data", "pack.bin")));
            // Install records the installed release in .rensarel-release.json under the root.
            Assert.Contains("\"version\":170", File.ReadAllText(Path.Combine(root, ".rensarel-release.json")));
        }
    }

    [Fact]
    public async Task Resumes_a_paused_download_from_its_part_with_a_byte_range() {
        string root = Support.Dir(), payload = Support.Payload(170, Files(Game)), downloads = Path.Combine(root, ".rensarel-downloads");
        // Leaves the first 120000 bytes of the game in a .part file named by its digest, as a
        // paused download would.
        Directory.CreateDirectory(downloads); File.WriteAllBytes(Path.Combine(downloads, Integrity.Digest(Game) + ".part"), Game.Take(120000).ToArray());
        var recording = new Recording(new OfflinePayloadHandler(payload));
        using (var engine = Engine(root, payload, recording)) await Install(engine);
        // The engine must ask only for the rest, from byte 120000 on, and the joined result must
        // match the original.
        Assert.Contains("bytes=120000-", recording.Ranges); Assert.Equal(Game, File.ReadAllBytes(Path.Combine(root, "Rensarel.exe")));
    }

    [Fact]
    public async Task A_paused_install_throws_cancellation_and_a_later_install_finishes() {
        string root = Support.Dir(), payload = Support.Payload(170, Files(Game));
        // The hook cancels on the first blob request, so the manifest still loads but the install
        // stops mid-download.
        using (var cancel = new CancellationTokenSource()) using (var engine = Engine(root, payload, new Recording(new OfflinePayloadHandler(payload), request => { if (request.RequestUri.AbsolutePath.Contains("/blobs/")) cancel.Cancel(); }))) {
            await engine.Check(CancellationToken.None);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.Install(cancel.Token));
            // A cancelled install leaves the engine not ready and writes no release record.
            Assert.False(engine.Ready); Assert.False(File.Exists(Path.Combine(root, ".rensarel-release.json")));
            await engine.Install(CancellationToken.None); Assert.True(engine.Ready);
        }
    }

    [Fact]
    public async Task Repair_replaces_changed_and_deleted_files_and_keeps_a_changed_seed() {
        string root = Support.Dir(), payload = Support.Payload(170, Files(Game));
        using (var engine = Engine(root, payload)) {
            await Install(engine);
            // Corrupts one byte of the executable, deletes a data file and edits the seed config.
            var changed = (byte[])Game.Clone(); changed[10] ^= 0xFF; File.WriteAllBytes(Path.Combine(root, "Rensarel.exe"), changed);
            File.Delete(Path.Combine(root, "data", "pack.bin")); File.WriteAllText(Path.Combine(root, "metin2.cfg"), "WIDTH 1920\r\n");
            await engine.Install(CancellationToken.None);
            Assert.Equal(Game, File.ReadAllBytes(Path.Combine(root, "Rensarel.exe"))); Assert.True(File.Exists(Path.Combine(root, "data", "pack.bin")));
            // metin2.cfg is marked as seed in the payload, so repair keeps the user's edit while
            // the other files are restored.
            Assert.Equal("WIDTH 1920\r\n", File.ReadAllText(Path.Combine(root, "metin2.cfg")));
        }
    }

    [Fact]
    public async Task Updates_to_a_newer_release_and_refuses_an_older_one() {
        string root = Support.Dir(); var newer = Support.Bytes(1000, 77);
        using (var engine = Engine(root, Support.Payload(170, Files(Game)))) await Install(engine);
        // Version 171 installed over 170 replaces the executable.
        using (var engine = Engine(root, Support.Payload(171, Files(newer)))) await Install(engine);
        Assert.Equal(newer, File.ReadAllBytes(Path.Combine(root, "Rensarel.exe")));
        using (var engine = Engine(root, Support.Payload(169, Files(Game)))) {
            // 169 is below the installed 171, so Check refuses it and loads no release.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => engine.Check(CancellationToken.None));
            Assert.Equal("Update rollback refused", error.Message); Assert.Null(engine.Current);
        }
    }

    [Fact]
    public async Task Refuses_a_manifest_not_signed_by_the_release_key() {
        // One trailing space changes the signed bytes, so the signature no longer verifies.
        string payload = Support.Payload(170, Files(Game)); File.AppendAllText(Path.Combine(payload, "manifest.json"), " ");
        using (var engine = Engine(Support.Dir(), payload)) Assert.Equal("Untrusted update signature", (await Assert.ThrowsAsync<InvalidDataException>(() => engine.Check(CancellationToken.None))).Message);
    }

    [Fact]
    public async Task The_offline_handler_serves_only_the_manifest_and_blobs_of_the_engine_origin() {
        string payload = Support.Payload(170, Files(Game)), blob = UpdateEngine.Origin + "/client/blobs/" + Integrity.Digest(Game);
        using (var client = new HttpClient(new OfflinePayloadHandler(payload))) {
            // A foreign host, a query string, an unknown file and an upper-case digest are each
            // rejected.
            foreach (string url in new[] { "https://downloads.rensarel.example/client/manifest.json", UpdateEngine.Origin + "/client/manifest.json?x=1", UpdateEngine.Origin + "/client/other.json", UpdateEngine.Origin + "/client/blobs/" + Integrity.Digest(Game).ToUpperInvariant() })
                await Assert.ThrowsAsync<InvalidDataException>(() => client.GetAsync(url));
            // Only GET is served, even for a valid blob.
            await Assert.ThrowsAsync<InvalidDataException>(() => client.PostAsync(blob, new ByteArrayContent(new byte[0])));
            // A well-formed digest with no blob in the payload raises an IOException rather than a
            // 404.
            Assert.Equal("OFFLINE_PAYLOAD_REQUIRED", (await Assert.ThrowsAsync<IOException>(() => client.GetAsync(UpdateEngine.Origin + "/client/blobs/" + new string('a', 64)))).Message);
            // The signature is served exactly as Support.Sign wrote it.
            using (var response = await client.GetAsync(UpdateEngine.Origin + "/client/manifest.sig")) { Assert.Equal(HttpStatusCode.OK, response.StatusCode); Assert.Equal(384, (await response.Content.ReadAsByteArrayAsync()).Length); }
        }
    }

    [Fact]
    public async Task The_offline_handler_honours_one_open_byte_range_inside_the_file() {
        string payload = Support.Payload(170, Files(Game)), blob = UpdateEngine.Origin + "/client/blobs/" + Integrity.Digest(Game);
        using (var client = new HttpClient(new OfflinePayloadHandler(payload))) {
            var request = new HttpRequestMessage(HttpMethod.Get, blob); request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(400, null);
            using (var response = await client.SendAsync(request)) {
                // Asking from byte 400 of a 300000-byte blob gives a 206 with the range
                // 400-299999, which is the last 299600 bytes.
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode); Assert.Equal("bytes 400-299999/300000", response.Content.Headers.ContentRange.ToString());
                Assert.Equal(Game.Skip(400).ToArray(), await response.Content.ReadAsByteArrayAsync());
            }
            // A start at the file length, a closed range and a suffix range are all refused.
            foreach (var range in new[] { new System.Net.Http.Headers.RangeHeaderValue(300000, null), new System.Net.Http.Headers.RangeHeaderValue(0, 10), new System.Net.Http.Headers.RangeHeaderValue(null, 10) }) {
                var bad = new HttpRequestMessage(HttpMethod.Get, blob); bad.Headers.Range = range;
                await Assert.ThrowsAsync<InvalidDataException>(() => client.SendAsync(bad));
            }
        }
    }
}
}
