/*
 * Drives LauncherForm in preview and full mode: texts and languages, the rendered picture, failure
 * mapping, folder memory, closing mid-download and the shortcut cache. Full-mode tests install
 * Loop as the synchronization context and call Pump, which runs Windows Forms events and queued
 * continuations until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalleDex;
using Xunit;

namespace GalleDex.Tests {
public class LauncherWindowTests {
    static readonly string Home = Support.Home;
    // The window's steps continue on this thread, as on the program's message loop (Mono's
    // WindowsFormsSynchronizationContext posts to the thread that first used one).
    sealed class Loop : SynchronizationContext {
        readonly System.Collections.Concurrent.ConcurrentQueue<Action> work = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        public override void Post(SendOrPostCallback callback, object state) { work.Enqueue(() => callback(state)); }
        /// <summary>
        /// Run drains the queue on the calling thread, including callbacks the running ones post.
        /// </summary>
        internal void Run() { Action next; while (work.TryDequeue(out next)) next(); }
    }
    /// <summary>
    /// AutoInstall is off so Windows Forms does not replace Loop with its own context when the
    /// first control is created.
    /// </summary>
    static void OwnLoop() { WindowsFormsSynchronizationContext.AutoInstall = false; SynchronizationContext.SetSynchronizationContext(new Loop()); }
    /// <summary>
    /// Up to 3000 rounds of events, queued continuations and a 10 ms sleep, about 30 seconds,
    /// before the final assert fails.
    /// </summary>
    static void Pump(Func<bool> done) { var loop = (Loop)SynchronizationContext.Current; for (int i = 0; i < 3000 && !done(); i++) { Application.DoEvents(); loop.Run(); Thread.Sleep(10); } Assert.True(done()); }
    /// <summary>
    /// GetResult rethrows a failure of the finished task.
    /// </summary>
    static void Pump(Task task) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }

    [Fact]
    public void Opens_in_Spanish_with_the_language_list() {
        using (var form = new LauncherForm(true, "es")) {
            // Settings' text comes from ConfigText, the others from their tags.
            Assert.Equal("INSTALAR Y JUGAR", form.Main.Text); Assert.Equal("Prepárate para tu próxima aventura.", form.Status.Text); Assert.Equal("Configuración", form.Settings.Text);
            Assert.Equal(LocalText.Names, form.Languages.Items.Cast<string>()); Assert.Equal("Español", form.Languages.SelectedItem);
        }
    }

    [Fact]
    public void Choosing_a_language_reapplies_every_text() {
        using (var form = new LauncherForm(true, "es")) {
            // Setting the index raises SelectedIndexChanged, which re-translates every tagged
            // control.
            form.Languages.SelectedIndex = Array.IndexOf(LocalText.Codes, "de");
            Assert.Equal("INSTALLIEREN", form.Main.Text); Assert.Equal("Bereite dein nächstes Abenteuer vor.", form.Status.Text); Assert.Equal("Einstellungen", form.Settings.Text);
            // The Folder label keeps the path after the translated prefix.
            Assert.Equal("Ordner: " + Path.Combine(Home, "Rensarel", "client"), form.Folder.Text);
        }
    }

    [Fact]
    public void Preview_writes_a_picture_of_the_window_that_follows_the_language() {
        string folder = Support.Dir(), es = Path.Combine(folder, "es.png"), de = Path.Combine(folder, "de.png"); Size size;
        // The entry point is called with --render-preview and a path, the second time also with
        // "de".
        typeof(LauncherForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--render-preview", es } });
        typeof(LauncherForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--render-preview", de, "de" } });
        using (var form = new LauncherForm(true, "es")) size = form.ClientSize;
        using (var picture = new Bitmap(es)) Assert.Equal(size, picture.Size);
        Assert.NotEqual(File.ReadAllBytes(es), File.ReadAllBytes(de));
    }

    [Fact]
    public void Translate_returns_the_callers_spanish_and_falls_back_to_the_english_key() {
        LocalText.Validate();
        // Spanish comes back as passed; German is looked up by the English text.
        Assert.Equal("Carpeta: ", LocalText.Translate("es", "Carpeta: ", "Folder: ")); Assert.Equal("Ordner: ", LocalText.Translate("de", "Carpeta: ", "Folder: "));
        // English and an unlisted code such as "ja" return the English text.
        Assert.Equal("Folder: ", LocalText.Translate("en", "Carpeta: ", "Folder: ")); Assert.Equal("Folder: ", LocalText.Translate("ja", "Carpeta: ", "Folder: "));
        // An English text with no entry comes back unchanged, even for "de".
        Assert.Equal("Folder; ", LocalText.Translate("de", "Carpeta: ", "Folder; "));
    }

    [Fact]
    public void A_link_without_a_browser_asks_to_open_the_site_and_is_recorded() {
        using (var form = new LauncherForm(true, "en")) {
            form.Show(); form.Website.PerformClick();
            // Starting the link fails here, so the status changes and the log gains a " browser "
            // entry.
            Assert.Equal("Open rensarel.example in your browser.", form.Status.Text); Assert.Contains(" browser ", Support.Log);
        }
    }

    [Fact]
    public void Failures_show_their_status_and_are_recorded_without_their_message() {
        string connect = "Could not connect. Check your connection and select Retry.";
        var cases = new Dictionary<Exception, string> {
            { new IOException("GAME_RUNNING"), "Close Rensarel before updating or repairing." }, { new IOException("DISK_SPACE"), "Not enough disk space. Choose another folder or free some space." },
            { new HttpRequestException("offline"), connect }, { new TaskCanceledException(), connect }, { new InvalidDataException("Untrusted update signature"), "The update did not pass verification. Retry or contact support." },
            { new UnauthorizedAccessException(), "This folder is not writable. Choose another location." }, { new IOException("OFFLINE_PAYLOAD_REQUIRED"), "Could not complete the operation. Close the game and retry." },
            { new System.ComponentModel.Win32Exception(1223), "Could not complete the operation. Close the game and retry." } };
        using (var form = new LauncherForm(true, "en")) {
            // Each known exception returns true and sets its status text.
            foreach (var item in cases) { Assert.True(form.Fail(item.Key, "install")); Assert.Equal(item.Value, form.Status.Text); }
            // An unrecognised type returns false, leaving it to propagate from a filter.
            Assert.False(form.Fail(new ArgumentException("unknown"), "install"));
        }
        // The log names the operation, type and HResult but not the exception message.
        Assert.Contains(" install IOException HResult=", Support.Log); Assert.DoesNotContain("GAME_RUNNING", Support.Log);
    }

    [Fact]
    public void A_changed_install_folder_is_remembered_for_the_next_start() {
        string folder = Support.Dir(); OwnLoop();
        // The check ends as a connection failure with RETRY, but the folder was saved before it
        // ran.
        using (var form = new LauncherForm(false, "en")) { Pump(form.UseFolder(folder)); Assert.Equal("Could not connect. Check your connection and select Retry.", form.Status.Text); Assert.Equal("RETRY", form.Main.Text); }
        // A new form reads the saved folder in its constructor.
        using (var form = new LauncherForm(false, "en")) Assert.Equal("Folder: " + folder, form.Folder.Text);
    }

    [Fact]
    public void Closing_during_a_download_keeps_it_and_closes_once_the_install_has_ended() {
        string payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos", "client"), folder = Support.Dir(); OwnLoop();
        // A 128 MiB entry file (128 << 20 bytes) keeps the download running long enough to close
        // part-way.
        Support.Payload(170, new Dictionary<string, byte[]> { { "Rensarel.exe", Support.Bytes(128 << 20, 1) } }, payload);
        try {
            using (var form = new LauncherForm(false, "en")) {
                Pump(form.UseFolder(folder)); form.Show();
                // Start's check must end first; the ready-to-install prompt with Main enabled
                // marks that.
                Pump(() => form.Status.Text == "Rensarel is ready to install." && form.Main.Enabled); form.Main.PerformClick();
                // Close is refused while the install runs; the window disposes itself once the
                // cancelled step ends.
                Pump(() => form.Status.Text == "Downloading Rensarel…"); form.Close();
                Assert.False(form.IsDisposed); Assert.Equal("Saving download progress…", form.Status.Text);
                Pump(() => form.IsDisposed);
            }
            // The partial download stays as .part files and the entry file is never written.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, ".rensarel-downloads"), "*.part")); Assert.False(File.Exists(Path.Combine(folder, "Rensarel.exe")));
        } finally { Directory.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos"), true); }
    }

    [Fact]
    public void The_desktop_shortcut_caches_the_launcher_under_its_version_and_digest() {
        string cache = Support.Dir(), launcher = typeof(LauncherForm).Assembly.Location;
        // The assert below relies on the cached copy being written before the shortcut step that
        // Mono cannot perform.
        try { DesktopShortcut.Ensure(launcher, cache, Path.Combine(cache, "Desktop")); } catch (NotImplementedException) { } // Mono has no COM shell.
        Assert.Equal(File.ReadAllBytes(launcher), File.ReadAllBytes(Path.Combine(cache, "versions", "166-" + Integrity.FileDigest(launcher), "GalleDex.exe")));
    }
}
}
