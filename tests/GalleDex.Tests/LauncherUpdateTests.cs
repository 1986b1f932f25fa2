/*
 * Checks LauncherUpdate against signed metadata served from memory, using the launcher assembly's
 * own bytes as the offered download while the updater is told it runs version 165.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalleDex;
using Xunit;

namespace GalleDex.Tests {
public class LauncherUpdateTests {
    // The launcher itself is the new release: GalleDex.exe at assembly version 1.0.166.0.
    static readonly byte[] Launcher = File.ReadAllBytes(typeof(LauncherForm).Assembly.Location);
    /// <summary>
    /// Builds metadata with the launcher's digest, size and blob URL; extra text goes before the
    /// closing brace, so a test can add an unknown field or repeat a key.
    /// </summary>
    static string Json(int version, string extra = "") { string digest = Integrity.Digest(Launcher); return "{\"schema\":1,\"version\":" + version + ",\"sha256\":\"" + digest + "\",\"size\":" + Launcher.Length + ",\"url\":\"" + LauncherUpdate.Origin + "/launcher/blobs/" + digest + "\"" + extra + "}"; }
    static Served Server(string json, byte[] blob) {
        var served = new Served(); byte[] raw = Encoding.UTF8.GetBytes(json);
        // Serves the metadata, a signature from Support.Sign over its exact bytes, and the given
        // blob under the launcher's digest URL whatever bytes it holds.
        served.Files[LauncherUpdate.Origin + "/launcher/manifest.json"] = raw; served.Files[LauncherUpdate.Origin + "/launcher/manifest.sig"] = Support.Sign(raw); served.Files[LauncherUpdate.Origin + "/launcher/blobs/" + Integrity.Digest(Launcher)] = blob;
        return served;
    }
    /// <summary>
    /// The starter callback records file names instead of starting a process; started stays null
    /// when no start is expected.
    /// </summary>
    static LauncherUpdate Update(string root, Served served, List<string> started = null) { return new LauncherUpdate(root, LauncherForm.PublicKey, 165, null, served, info => started.Add(info.FileName)); }

    [Fact]
    public async Task A_newer_signed_launcher_is_cached_and_handed_to_the_starter() {
        string root = Support.Dir(); var started = new List<string>();
        using (var update = Update(root, Server(Json(166), Launcher), started)) {
            string path = await update.CheckAsync(CancellationToken.None);
            // A verified launcher is cached as versions/<version>-<digest>/GalleDex.exe under the
            // root.
            Assert.Equal(Path.Combine(root, "versions", "166-" + Integrity.Digest(Launcher), "GalleDex.exe"), path); Assert.Equal(Launcher, File.ReadAllBytes(path));
            update.StartVerified(path); Assert.Equal(new[] { path }, started);
        }
    }

    [Fact]
    public async Task An_older_launcher_is_refused() {
        using (var update = Update(Support.Dir(), Server(Json(164), Launcher)))
            Assert.Equal("Launcher rollback refused", (await Assert.ThrowsAsync<InvalidDataException>(() => update.CheckAsync(CancellationToken.None))).Message);
    }

    [Fact]
    public async Task Metadata_with_an_extra_or_a_duplicate_field_is_refused() {
        foreach (string extra in new[] { ",\"note\":\"x\"", ",\"version\":166" })
            using (var update = Update(Support.Dir(), Server(Json(166, extra), Launcher)))
                await Assert.ThrowsAsync<InvalidDataException>(() => update.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task A_download_with_another_digest_is_refused_and_not_cached() {
        // Flipping the last bit changes the digest while the metadata still promises the original.
        string root = Support.Dir(); var other = (byte[])Launcher.Clone(); other[other.Length - 1] ^= 1;
        using (var update = Update(root, Server(Json(166), other)))
            Assert.Equal("Launcher download integrity failed", (await Assert.ThrowsAsync<InvalidDataException>(() => update.CheckAsync(CancellationToken.None))).Message);
        // The refused download leaves no file under versions.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "versions"), "*", SearchOption.AllDirectories));
    }
}
}
