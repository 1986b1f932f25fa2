/*
 * Runs the launcher window: it checks, installs, repairs and launches the game through an
 * UpdateEngine and edits the game's display settings in a dialog. Every long step goes through
 * Guard, which keeps its cancellation source in running, holds the buttons and turns known
 * exceptions into status text through Fail. Progress comes back through UiProgress into Report,
 * which rewrites the status, detail line and bar. Once shown, the window runs Start and then
 * Check, which installs at once when the game is already present. MainClick picks its action from
 * the English text that Set stored in Main's Tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalleDex {
/// <summary>
/// The launcher's main window. A control's Tag holds its Spanish and English text and the fixed
/// text around them, so a language change re-applies every text through LocalText.Translate.
/// </summary>
public sealed class LauncherForm : Form {
    /// <summary>
    /// Public half of the release signing key (RSA 3072) for the game manifest and the launcher metadata.
    /// </summary>
    internal const string PublicKey = "<RSAKeyValue><Modulus>gdb2n6ofcYrOmXEM5hjuuXvjDE3sfIc8KK8aWihVgE4gLULMo+QoK5oZuMaM2cszjmT4sHBQikoPCiiRUbC3yJibGoEnw3YKV2bJuS6NCEMjYYLJCY6k0yeKAL8BVlwd8D9OmWq+wF/GfLu7CGYNBjmb0lbvPqx6axzQB/EvzOGlEflse7Ri6l0ZX2Vc4LZdNoB1zTA07kFqseN+GP9q58Ma4yiVfLcclcnRJnPznPsbQQ/bejwlXd2/wEmHrvBfjQre3/qGIfmL5wFhXy4oyAzjiPhJH6xhVCpW9jsX5VUpD7vaiafVAWgqkJhb0g3+29T9kThITBIx7i9IYFu1cQ0LhZQbIWHOFOlWNgvmcAvEggR0/9QcK0QBflPDtwVNqIb9A5TUg87oXPNY10tIcSYO01t0jTBXAjglmLdvcJuAsQNFY69R6QHsQoxMfjBOoLbob8ftW7AS1ZedoF6LR56ie0q8jjQ68yEdIcwtrZR/GPUFUOZP6iggANlYEzxb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    internal static readonly Color Gold = Color.FromArgb(226, 192, 119), Ink = Color.FromArgb(240, 232, 209), Night = Color.FromArgb(8, 20, 18);
    internal readonly Label Status, Detail, Folder; internal readonly GoldButton Website, Main, Change, Repair, Settings; internal readonly ComboBox Languages;
    /// <summary>
    /// running is set only while a Guard step runs and is what pause and close cancel; closing
    /// records a close asked for during a step.
    /// </summary>
    readonly ProgressBar bar; readonly string data; string language; UpdateEngine engine; RuntimeGate gate; CancellationTokenSource running; bool closing;
    /// <summary>
    /// In preview the window gets its texts but no engine, restart gate or start-up work.
    /// </summary>
    public LauncherForm(bool preview, string language) {
        LocalText.Validate(); this.language = language;
        Text = "GalleDex"; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(960, 600); BackColor = Night; ForeColor = Ink; Font = new Font("Segoe UI", 9);
        // Per-user folder holding settings.json, runtime-restart.json and the default client
        // folder.
        data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rensarel");
        Set(Add(new Label { ForeColor = Gold, Font = new Font("Georgia", 30, FontStyle.Bold) }, 48, 90, 580, 130), "Tu próxima historia\nempieza aquí.", "Your next story\nstarts here.");
        Set(Add(new Label { Font = new Font("Segoe UI", 11) }, 48, 226, 580, 52), "Forja tu equipo. Encuentra tu gremio.\nGánate tu lugar entre los Tres Reinos.", "Forge your gear. Find your guild.\nEarn your place among the Three Kingdoms.");
        Set(Add(new Label { ForeColor = Gold, Font = new Font("Segoe UI", 9, FontStyle.Bold) }, 48, 292, 580, 24), "PROGRESIÓN EXIGENTE  /  ARENAS PvP  /  PROFESIONES", "HARD PROGRESSION  /  PvP ARENAS  /  PROFESSIONS");
        Set(Website = Add(new GoldButton(), 440, 20, 170, 30), "Sitio web ↗", "Website ↗"); Website.Click += delegate { Open("https://rensarel.example/"); };
        Set(Add(new GoldButton(), 620, 20, 190, 30), "Crear una cuenta ↗", "Create an account ↗").Click += delegate { Open("https://rensarel.example/register"); };
        // The index is set before the handler below is attached, so start-up rewrites nothing; the
        // handler indexes Codes by list position, so Names must keep Codes' order.
        Languages = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Night, ForeColor = Ink }, 820, 24, 120, 24); Languages.Items.AddRange(LocalText.Names); Languages.SelectedIndex = Array.IndexOf(LocalText.Codes, LocalText.Effective(language));
        // Only direct children are visited; each tagged one becomes before + translation + after,
        // e.g. Folder in "de" reads "Ordner: " plus the path. Settings has no tag and is reset
        // separately.
        Languages.SelectedIndexChanged += delegate { this.language = LocalText.Codes[Languages.SelectedIndex]; foreach (Control control in Controls) { var text = control.Tag as string[]; if (text != null) control.Text = text[2] + LocalText.Translate(this.language, text[0], text[1]) + text[3]; } Settings.Text = ConfigText.Get(this.language, 0); };
        Set(Status = Add(new Label { Font = new Font("Segoe UI", 11, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft }, 48, 398, 560, 52), "Prepárate para tu próxima aventura.", "Prepare for your next adventure.");
        bar = Add(new ProgressBar { Maximum = 1000 }, 48, 456, 560, 12); Detail = Add(new Label { ForeColor = Gold }, 48, 474, 560, 22); Folder = Add(new Label(), 48, 548, 560, 22);
        Set(Main = Add(new GoldButton { Accent = true, Font = new Font("Segoe UI", 14, FontStyle.Bold) }, 640, 420, 272, 56), "INSTALAR Y JUGAR", "INSTALL & PLAY"); Main.Click += MainClick;
        Set(Change = Add(new GoldButton(), 640, 490, 150, 34), "Cambiar carpeta", "Change folder"); Change.Click += ChangeClick;
        Set(Repair = Add(new GoldButton(), 798, 490, 114, 34), "REPARAR", "REPAIR"); Repair.Click += async delegate { await Install(false); };
        // Its text comes from ConfigText rather than Set, so it has no Tag.
        Settings = Add(new GoldButton { Text = ConfigText.Get(language, 0) }, 640, 536, 272, 34); Settings.Click += SettingsClick;
        if (preview) { Set(Folder, "Carpeta: ", "Folder: ", "", Path.Combine(data, "client")); Idle(true); return; }
        // Main and the other buttons stay disabled until the first Guard step of Start ends and
        // its finally enables them.
        gate = new RuntimeGate(Path.Combine(data, "runtime-restart.json")); gate.Load(); Engine(SavedFolder()); Main.Enabled = false; Idle(false);
        Shown += async delegate { await Start(); };
    }
    T Add<T>(T control, int x, int y, int width, int height) where T : Control { control.Bounds = new Rectangle(x, y, width, height); Controls.Add(control); return control; }
    /// <summary>
    /// Tag layout is [Spanish, English, before, after]; MainClick reads index 1. Example:
    /// Set(Detail, " archivos", " files", "42") shows "42 files" in English.
    /// </summary>
    T Set<T>(T control, string es, string en, string before = "", string after = "") where T : Control { control.Tag = new[] { es, en, before, after }; control.Text = before + LocalText.Translate(language, es, en) + after; return control; }
    /// <summary>
    /// Mono paints a control without its children, so the picture is composed child by child,
    /// from the back of the z-order to the front.
    /// </summary>
    public void Render(string path) {
        using (var picture = new Bitmap(ClientSize.Width, ClientSize.Height)) {
            // Index 0 is the front of the z-order, so walking down from the last index draws the
            // back first and lets front controls cover it.
            using (var g = Graphics.FromImage(picture)) { g.Clear(BackColor); for (int i = Controls.Count - 1; i >= 0; i--) { Control control = Controls[i]; using (var part = new Bitmap(control.Width, control.Height)) { control.DrawToBitmap(part, new Rectangle(Point.Empty, control.Size)); g.DrawImage(part, control.Location); } } }
            picture.Save(path, ImageFormat.Png);
        }
    }
    /// <summary>
    /// Any failure to start the link is recorded as "browser" and the status asks the user to open
    /// the site by hand.
    /// </summary>
    void Open(string url) { try { using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } } catch (Exception error) { LauncherDiagnostics.Record(error, "browser"); Set(Status, "Abre rensarel.example en tu navegador.", "Open rensarel.example in your browser."); } }
    /// <summary>
    /// Falls back to the default client folder when the file is missing, has no string "folder"
    /// entry or raises ArgumentException; other exceptions reach the caller.
    /// </summary>
    string SavedFolder() {
        string file = Path.Combine(data, "settings.json"); Integrity.RejectReparse(file); object folder;
        try { var saved = File.Exists(file) ? Integrity.Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(file)) : null; if (saved != null && saved.TryGetValue("folder", out folder) && folder is string) return (string)folder; } catch (ArgumentException error) { LauncherDiagnostics.Record(error, "settings"); }
        return Path.Combine(data, "client");
    }
    /// <summary>
    /// The offline payload beside the launcher, when there is one, serves the release instead of the network.
    /// </summary>
    void Engine(string root) {
        // The new engine is built before the old one is disposed, so if construction throws, the
        // current engine and Folder label stay as they were.
        var receiver = new UiProgress(this, Report); var next = Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos", "client")) ? new UpdateEngine(root, PublicKey, receiver, new OfflinePayloadHandler()) : new UpdateEngine(root, PublicKey, receiver);
        if (engine != null) engine.Dispose(); engine = next; Set(Folder, "Carpeta: ", "Folder: ", "", engine.Root);
    }
    /// <summary>
    /// A failure Fail recognises shows its status and skips the check; others propagate. If the
    /// switch succeeds but the save fails, the new folder is used for this run only.
    /// </summary>
    internal async Task UseFolder(string root) {
        // Writes {"folder": root}, the key SavedFolder reads at the next start.
        try { Engine(root); Integrity.AtomicBytes(Path.Combine(data, "settings.json"), System.Text.Encoding.UTF8.GetBytes(Integrity.Json().Serialize(new Dictionary<string, string> { { "folder", engine.Root } }))); }
        catch (Exception error) when (Fail(error, "folder")) { return; }
        await Check("Selecciona Instalar para preparar esta carpeta.", "Select Install to prepare this folder.");
    }
    /// <summary>
    /// The desktop shortcut and the launcher's own update come first; a failure of either is only
    /// recorded and never blocks the game.
    /// </summary>
    async Task Start() {
        try { DesktopShortcut.Ensure(Application.ExecutablePath, data, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); } catch (Exception error) { LauncherDiagnostics.Record(error, "shortcut"); }
        var update = new LauncherUpdate(data, PublicKey, Program.Version, new UiProgress(this, Report));
        // A non-null path is a newer launcher ready to start: the update object goes to
        // Program.PrepareHandoff, the window closes and the game check is skipped.
        try { string path = await update.CheckAsync(CancellationToken.None); if (path != null) { Program.PrepareHandoff(update, path); Close(); return; } } catch (Exception error) { LauncherDiagnostics.Record(error, "launcher-update"); }
        update.Dispose(); await Check("Rensarel está listo para instalarse.", "Rensarel is ready to install.");
    }
    /// <summary>
    /// Guard work for a check; Detail then shows the manifest's file count, e.g. "1234 files".
    /// </summary>
    async Task Checked(CancellationToken token) { await engine.Check(token); Set(Detail, " archivos", " files", engine.Current.files.Count.ToString()); }
    /// <summary>
    /// A game already in the folder is verified and updated at once.
    /// </summary>
    async Task Check(string es, string en) {
        if (!await Guard("check", Checked)) return;
        // Present reads engine.Current, so it needs the check above; Install(false) updates
        // without launching.
        if (Present()) await Install(false); else { Set(Status, es, en); Set(Main, "INSTALAR Y JUGAR", "INSTALL & PLAY"); }
    }
    /// <summary>
    /// True only when a check has loaded a manifest and its entry file exists where
    /// Integrity.Target resolves it under the root.
    /// </summary>
    bool Present() { return engine != null && engine.Current != null && File.Exists(Integrity.Target(engine.Root, engine.Current.entry)); }
    async Task Install(bool play) {
        // A closed gate throws RESTART_REQUIRED, which Fail shows with its general IOException
        // text. Guard disabled Main, so it is re-enabled as PAUSE for MainClick to cancel.
        if (!await Guard("install", token => { if (gate.Blocked) throw new IOException("RESTART_REQUIRED"); Set(Main, "PAUSAR", "PAUSE"); Main.Enabled = true; return engine.Install(token); })) return;
        Ready(); if (play) await Play();
    }
    /// <summary>
    /// Missing Visual C++ runtimes are installed from the release first; a setup that needs a
    /// restart closes the gate until the PC has restarted.
    /// </summary>
    async Task Play() {
        // Runs on a pool thread. A RESTART_REQUIRED from the runtime setup closes the gate before
        // rethrowing, so Install and Play fail at their gate check while it is blocked; Main stays
        // disabled until Guard ends.
        if (await Guard("play", token => Task.Run(() => { if (gate.Blocked) throw new IOException("RESTART_REQUIRED"); var missing = RuntimeSetup.Missing(); if (missing.Count > 0) try { RuntimeSetup.Install(engine.Root, engine.Current, missing); } catch (IOException error) when (error.Message == "RESTART_REQUIRED") { gate.RequireRestart(); throw; } engine.Launch(); })))
            Set(Status, "Rensarel está en marcha. ¡Disfruta del viaje!", "Rensarel is running. Enjoy your journey!");
    }
    void Ready() { Set(Status, "Todo listo. Los Tres Reinos te esperan.", "All set. The Three Kingdoms await."); Set(Main, "JUGAR", "PLAY"); }
    void Idle(bool idle) { Change.Enabled = Settings.Enabled = idle; Repair.Enabled = idle && Present(); }
    /// <summary>
    /// Runs one step with the buttons held; a cancelled step is a pause, and a known failure shows
    /// its message with RETRY. Other failures reach Program's failure dialog.
    /// </summary>
    async Task<bool> Guard(string operation, Func<CancellationToken, Task> work) {
        // The local keeps this step's source, so finally disposes it even after running is
        // cleared.
        var source = running = new CancellationTokenSource(); Main.Enabled = false; Idle(false);
        // Returns false when a close was asked for, so callers chain no further step. Only a
        // cancel from this source counts as a pause; any other OperationCanceledException reaches
        // Fail as a connection failure.
        try { await work(source.Token); return !closing; }
        catch (OperationCanceledException) when (source.IsCancellationRequested) { Set(Status, "Descarga en pausa. Puedes reanudarla cuando quieras.", "Download paused. You can resume whenever you like."); Set(Main, "REANUDAR", "RESUME"); return false; }
        catch (Exception error) when (Fail(error, operation)) { Set(Main, "REINTENTAR", "RETRY"); return false; }
        finally { running = null; source.Dispose(); Main.Enabled = true; Idle(true); if (closing) Close(); }
    }
    /// <summary>
    /// Checked in order: the GAME_RUNNING and DISK_SPACE messages come before the general
    /// IOException case, and any OperationCanceledException counts as a connection failure.
    /// Returning false lets filters leave unknown errors uncaught.
    /// </summary>
    internal bool Fail(Exception error, string operation) {
        string[] text = error is IOException && error.Message == "GAME_RUNNING" ? new[] { "Cierra Rensarel antes de actualizar o reparar.", "Close Rensarel before updating or repairing." }
            : error is IOException && error.Message == "DISK_SPACE" ? new[] { "No hay espacio suficiente. Elige otra carpeta o libera espacio.", "Not enough disk space. Choose another folder or free some space." }
            : error is HttpRequestException || error is OperationCanceledException ? new[] { "No se pudo conectar. Comprueba tu conexión y selecciona Reintentar.", "Could not connect. Check your connection and select Retry." }
            : error is InvalidDataException ? new[] { "La actualización no superó la verificación. Reintenta o contacta con soporte.", "The update did not pass verification. Retry or contact support." }
            : error is UnauthorizedAccessException ? new[] { "No se puede escribir en esta carpeta. Elige otra ubicación.", "This folder is not writable. Choose another location." }
            : error is IOException || error is System.ComponentModel.Win32Exception ? new[] { "No se pudo completar la operación. Cierra el juego y reintenta.", "Could not complete the operation. Close the game and retry." } : null;
        // Unknown errors are neither recorded nor shown; the status keeps its text.
        if (text == null) return false;
        LauncherDiagnostics.Record(error, operation); Set(Status, text[0], text[1]); return true;
    }
    void Report(UpdateProgress progress) {
        switch (progress.Stage) {
            case "check": Set(Status, "Buscando actualizaciones…", "Checking for updates…"); break;
            // Done is shown one-based: Done 0 of Total 10 reads "1 / 10 files".
            case "verify": Set(Status, "Comprobando los archivos del juego…", "Checking your game files…"); Set(Detail, " archivos", " files", (progress.Done + 1) + " / " + progress.Total); break;
            // Bytes become MiB by dividing by 1048576: Done 5242880 of Total 10485760 reads "5.0 /
            // 10.0 MB · Resumable download".
            case "download": case "launcher-download": Set(Status, "Descargando Rensarel…", "Downloading Rensarel…"); Set(Detail, " · Descarga reanudable", " · Resumable download", string.Format("{0:0.0} / {1:0.0} MB", progress.Done / 1048576.0, progress.Total / 1048576.0)); break;
            case "validate": Set(Status, "Verificando la descarga…", "Verifying the download…"); break;
            case "ready": Ready(); break;
        }
        // Scales Done to 0..1000 and caps it; Total 0 empties the bar. Example: Done 3 of Total 8
        // gives 3 * 1000 / 8 = 375.
        bar.Value = progress.Total > 0 ? (int)Math.Min(bar.Maximum, progress.Done * bar.Maximum / progress.Total) : 0;
    }
    /// <summary>
    /// Every state Main can show must be set through Set, or this switch cannot read it.
    /// </summary>
    async void MainClick(object sender, EventArgs e) {
        switch (((string[])Main.Tag)[1]) {
            // Cancelling ends the Guard step as a pause; Main stays disabled until Guard's
            // finally.
            case "PAUSE": running.Cancel(); Main.Enabled = false; Set(Status, "Pausando…", "Pausing…"); break;
            case "PLAY": await Play(); break;
            case "RESUME": await Install(false); break;
            case "RETRY": if (await Guard("check", Checked)) await Install(false); break;
            default: await Install(true); break;
        }
    }
    async void ChangeClick(object sender, EventArgs e) {
        string root;
        // A cancelled dialog leaves the folder unchanged.
        using (var dialog = new FolderBrowserDialog { Description = LocalText.Translate(language, "Elige la carpeta de instalación de Rensarel.", "Choose your Rensarel installation folder."), SelectedPath = engine.Root }) { if (dialog.ShowDialog(this) != DialogResult.OK) return; root = dialog.SelectedPath; }
        await UseFolder(root);
    }
    void SettingsClick(object sender, EventArgs e) {
        // A save failure returns through dialog.Failure and is shown by Fail; a recognised
        // exception from building or showing the dialog is shown the same way, any other escapes.
        try { using (var dialog = new SettingsDialog(language, engine.Root)) { dialog.ShowDialog(this); if (dialog.Failure != null) Fail(dialog.Failure, "settings"); } } catch (Exception error) when (Fail(error, "settings")) { }
    }
    /// <summary>
    /// Closing during a step cancels it and closes once it has ended, so the parts on disk are kept.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        // The first request sets closing and cancels the step; Guard's finally calls Close again
        // once running is null, and this check then lets it through. Later requests are refused
        // without cancelling again.
        if (running != null) { e.Cancel = true; if (!closing) { closing = true; running.Cancel(); Set(Status, "Guardando el progreso de la descarga…", "Saving download progress…"); } }
        base.OnFormClosing(e);
    }
    protected override void Dispose(bool disposing) { if (disposing && engine != null) engine.Dispose(); base.Dispose(disposing); }
}
/// <summary>
/// The game's display settings, read from and saved to the install folder through GameSettings.
/// </summary>
public sealed class SettingsDialog : Form {
    /// <summary>
    /// Failure is set only when Save throws an IOException; LauncherForm reads it after ShowDialog.
    /// </summary>
    internal readonly ComboBox Mode, Resolution; internal readonly GoldButton Save; internal IOException Failure; readonly GameSettings settings;
    public SettingsDialog(string language, string folder) {
        // The file is read once here; the tests show Save failing with CONFIG_CHANGED when it
        // changes on disk afterwards.
        settings = new GameSettings(folder);
        Text = ConfigText.Get(language, 0); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(420, 250); BackColor = LauncherForm.Night; ForeColor = LauncherForm.Ink; Font = new Font("Segoe UI", 9);
        Controls.Add(new Label { Text = ConfigText.Get(language, 1), Bounds = new Rectangle(24, 18, 372, 20) }); Controls.Add(Mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(24, 40, 372, 24) });
        Mode.Items.AddRange(new object[] { ConfigText.Get(language, 3), ConfigText.Get(language, 4), ConfigText.Get(language, 5) }); Mode.SelectedIndex = settings.Mode;
        Controls.Add(new Label { Text = ConfigText.Get(language, 2), Bounds = new Rectangle(24, 78, 372, 20) }); Controls.Add(Resolution = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(24, 100, 372, 24) });
        // A saved mode WMI did not report is appended so it stays selectable; if WMI fails, it is
        // the only mode.
        var modes = Modes(); var saved = Find(modes, settings.Width, settings.Height, settings.Frequency); if (saved == null) modes.Add(saved = new DisplayChoice { Width = settings.Width, Height = settings.Height, Hz = settings.Frequency });
        // Automatic sits at index 0 as a plain item, not a DisplayChoice, which is how Save tells
        // it apart; the saved mode always starts selected.
        Resolution.Items.Add(DisplayLabels.Automatic(language)); Resolution.Items.AddRange(modes.ToArray()); Resolution.SelectedItem = saved;
        Controls.Add(Save = new GoldButton { Accent = true, Text = ConfigText.Get(language, 6), Bounds = new Rectangle(24, 146, 180, 36) }); var cancel = new GoldButton { Text = ConfigText.Get(language, 7), Bounds = new Rectangle(216, 146, 180, 36) }; Controls.Add(cancel);
        Controls.Add(new Label { Text = ConfigText.Get(language, 8), ForeColor = LauncherForm.Gold, Bounds = new Rectangle(24, 196, 372, 36) });
        // Automatic saves the primary screen's size at the saved frequency.
        Save.Click += delegate { var choice = Resolution.SelectedItem as DisplayChoice; Size screen = Screen.PrimaryScreen.Bounds.Size; try { settings.Save(choice != null ? choice.Width : screen.Width, choice != null ? choice.Height : screen.Height, choice != null ? choice.Hz : settings.Frequency, Mode.SelectedIndex); DialogResult = DialogResult.OK; } catch (IOException error) { Failure = error; DialogResult = DialogResult.Abort; } };
        cancel.Click += delegate { DialogResult = DialogResult.Cancel; }; CancelButton = cancel;
    }
    static DisplayChoice Find(List<DisplayChoice> modes, int width, int height, int hz) { return modes.Find(mode => mode.Width == width && mode.Height == height && mode.Hz == hz); }
    /// <summary>
    /// The display modes the system reports through WMI; none where WMI fails.
    /// </summary>
    static List<DisplayChoice> Modes() {
        var modes = new List<DisplayChoice>();
        try {
            using (var searcher = new ManagementObjectSearcher("SELECT HorizontalResolution, VerticalResolution, RefreshRate FROM CIM_VideoControllerResolution")) using (var results = searcher.Get())
                foreach (ManagementObject item in results) using (item) { int width = Convert.ToInt32(item["HorizontalResolution"]), height = Convert.ToInt32(item["VerticalResolution"]), hz = Convert.ToInt32(item["RefreshRate"]); if (Find(modes, width, height, hz) == null) modes.Add(new DisplayChoice { Width = width, Height = height, Hz = hz }); }
        } catch (Exception error) { LauncherDiagnostics.Record(error, "display-modes"); modes.Clear(); }
        // The catch clears the list, so a failure part-way returns no modes rather than some.
        return modes;
    }
}
}
