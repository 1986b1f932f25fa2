/*
 * Checks for and installs the two Visual C++ runtimes, blocks further work until Windows restarts
 * when a runtime install asks for a reboot, and writes a small crash log. It also provides the
 * launcher's owner-drawn button and a progress reporter that passes updates onto the UI thread. It
 * keeps a desktop shortcut pointed at a content-addressed copy of the launcher, and it reads and
 * rewrites the game's display settings file. RuntimeSetup.Missing feeds Install, which re-runs
 * Missing at the end. RuntimeGate persists a boot stamp so that a pending restart outlives the
 * process. GameSettings refuses to save if the file changed after it was loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalleDex {
/// <summary>
/// Runtime detection works from the registry for the 2008 runtime and from DLL file versions for
/// v14. Installation runs only binaries whose release entry and on-disk bytes both match the pinned
/// digests.
/// </summary>
public static class RuntimeSetup {
    /// <summary>
    /// Each component pairs a display name, a path relative to the install root, a pinned SHA-256
    /// and silent-install arguments; Install compares both the release manifest entry and the
    /// file's own digest against the pinned value.
    /// </summary>
    public static readonly RuntimeComponent VC2008 = new RuntimeComponent("Microsoft Visual C++ 2008 SP1 (x86)", "prerequisites/vcredist2008_x86.exe", "8742bcbf24ef328a72d2a27b693cc7071e38d3bb4b9b44dec42aa3d2c8d61d92", "/q /norestart");
    public static readonly RuntimeComponent VC14 = new RuntimeComponent("Microsoft Visual C++ v14 (x86)", "prerequisites/vc_redist.x86.exe", "7b0117e6e20e9e349029c000a8a2715a52cf37c15b6bb697b2908e8bc7066cdf", "/install /passive /norestart");
    /// <summary>
    /// A missing file, an unreadable version resource or any other exception yields false, so
    /// callers treat the runtime as absent.
    /// </summary>
    public static bool VersionAtLeast(string path, Version minimum) { if (!File.Exists(path)) return false; try { var info = FileVersionInfo.GetVersionInfo(path); var version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart); return version >= minimum; } catch (Exception) { return false; } }
    /// <summary>
    /// Reads the 32-bit uninstall view and accepts only an entry whose DisplayName contains both
    /// "Microsoft Visual C++ 2008" and "x86" and whose DisplayVersion parses to at least
    /// 9.0.30729.6161; for example 9.0.30729.4148 fails, and an unparseable version is skipped.
    /// </summary>
    public static bool Has2008() { using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) using (var root = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) { if (root == null) { return false; } foreach (var name in root.GetSubKeyNames()) { using (var key = root.OpenSubKey(name)) { string displayName = key == null ? "" : Convert.ToString(key.GetValue("DisplayName", "")); if (displayName.IndexOf("Microsoft Visual C++ 2008", StringComparison.OrdinalIgnoreCase) < 0 || displayName.IndexOf("x86", StringComparison.OrdinalIgnoreCase) < 0) { continue; } Version version; if (Version.TryParse(Convert.ToString(key.GetValue("DisplayVersion", "")), out version) && version >= new Version(9, 0, 30729, 6161)) return true; } } return false; } }
    /// <summary>
    /// Uses the folder that holds 32-bit system DLLs: SysWOW64 on a 64-bit OS, System32 otherwise.
    /// Both msvcp140.dll and vcruntime140.dll must reach the minimum version.
    /// </summary>
    public static bool Has14() { string system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32"); var minimum = new Version(14, 52, 37029, 0); return VersionAtLeast(Path.Combine(system, "msvcp140.dll"), minimum) && VersionAtLeast(Path.Combine(system, "vcruntime140.dll"), minimum); }
    /// <summary>
    /// The list order (2008 first, then v14) is the order Install runs the installers.
    /// </summary>
    public static List<RuntimeComponent> Missing() { var result = new List<RuntimeComponent>(); if (!Has2008()) { result.Add(VC2008); } if (!Has14()) result.Add(VC14); return result; }
    /// <summary>
    /// Rejects a component before running anything unless the release lists it as a non-seed file
    /// with the pinned digest and the file's size and digest match. The read stream with
    /// FileShare.Read stays open through verification and execution, so no other handle can write
    /// the file meanwhile. Each installer gets ten minutes (600000 ms). Exit code 3010 raises
    /// RESTART_REQUIRED, 0 and 1638 count as success, and anything else fails. A final Missing
    /// check fails the call if a runtime is still undetected after all installers report success.
    /// </summary>
    public static void Install(string root, Release release, List<RuntimeComponent> components) { foreach (var component in components) { var entry = release.files.Find(delegate(ReleaseFile x) { return x.path == component.RelativePath; }); if (entry == null || entry.seed || entry.sha256 != component.Digest) { throw new InvalidDataException("Unapproved Microsoft component"); } string file = Integrity.Target(root, component.RelativePath); using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (input.Length != entry.size || Integrity.FileDigest(file) != component.Digest) { throw new InvalidDataException("Microsoft component integrity failed"); } using (var process = Process.Start(new ProcessStartInfo(file, component.Arguments) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(file) })) { if (process == null || !process.WaitForExit(600000)) { throw new IOException("COMPONENT_SETUP_PENDING"); } if (process.ExitCode == 3010) { throw new IOException("RESTART_REQUIRED"); } if (process.ExitCode != 0 && process.ExitCode != 1638) { throw new IOException("COMPONENT_SETUP_FAILED"); } } } } if (Missing().Count != 0) throw new IOException("COMPONENT_SETUP_FAILED"); }
}
/// <summary>
/// JSON body of the restart marker file; Boot holds the boot-time stamp captured when the restart
/// was requested.
/// </summary>
public sealed class RuntimePending { public string Boot { get; set; } }
/// <summary>
/// Remembers a required restart across launches: while the marker file exists the gate stays
/// blocked, and it clears only once the recorded boot stamp differs from the current one.
/// </summary>
public sealed class RuntimeGate {
    private readonly string path;
    private readonly Func<string> boot;
    public bool Blocked { get; private set; }
    /// <summary>
    /// The default constructor reads the real boot time through WMI; the second constructor accepts
    /// any reader returning a stamp string.
    /// </summary>
    public RuntimeGate(string file) : this(file, ReadBoot) { }
    public RuntimeGate(string file, Func<string> bootReader) { path = file; boot = bootReader; }
    /// <summary>
    /// Returns LastBootUpTime converted to UTC ticks in invariant digits, with a five-second WMI
    /// timeout; the first non-empty row wins.
    /// </summary>
    private static string ReadBoot() {
        try {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem")) {
                searcher.Options.Timeout = TimeSpan.FromSeconds(5);
                using (ManagementObjectCollection values = searcher.Get()) {
                    foreach (ManagementObject value in values) {
                        using (value) {
                            string raw = Convert.ToString(value["LastBootUpTime"]);
                            if (!string.IsNullOrEmpty(raw)) return ManagementDateTimeConverter.ToDateTime(raw).ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
        } catch (Exception) { }
        // An empty result means the boot time is unknown, and Load then keeps the gate blocked.
        return "";
    }
    /// <summary>
    /// Blocked turns true as soon as the marker exists and is cleared only when the file is at most
    /// 4096 bytes, parses, and both stamps are non-empty and different. For example, a stored
    /// "638000" against a current "639000" deletes the marker and unblocks. An equal stamp, an
    /// oversized file or any exception leaves the gate blocked.
    /// </summary>
    public void Load() { Integrity.RejectReparse(path); if (!File.Exists(path)) return; Blocked = true; try { if (new FileInfo(path).Length > 4096) return; var pending = Integrity.Json().Deserialize<RuntimePending>(File.ReadAllText(path)); string current = boot(); if (pending != null && !string.IsNullOrEmpty(pending.Boot) && !string.IsNullOrEmpty(current) && pending.Boot != current) { File.Delete(path); Blocked = false; } } catch (Exception) { } }
    /// <summary>
    /// Sets Blocked before writing, so the gate is blocked for this session even if the atomic
    /// write throws.
    /// </summary>
    public void RequireRestart() { Blocked = true; Integrity.AtomicBytes(path, System.Text.Encoding.UTF8.GetBytes(Integrity.Json().Serialize(new RuntimePending { Boot = boot() }))); }
}
public static class LauncherDiagnostics {
    /// <summary>
    /// Every failure inside is swallowed, so logging can never raise into the caller's error path.
    /// </summary>
    public static void Record(Exception error, string operation) {
        try {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rensarel");
            string path = Path.Combine(root, "launcher.log");
            Integrity.RejectReparse(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Once the log passes 128 KiB (131072 bytes) it is deleted and restarted, rather than
            // trimmed.
            if (File.Exists(path) && new FileInfo(path).Length > 131072) File.Delete(path);
            // HResult is written as eight hex digits, for example -2147024891 becomes 80070005.
            var text = new System.Text.StringBuilder(DateTime.UtcNow.ToString("o") + " " + operation + " " + error.GetType().Name + " HResult=" + error.HResult.ToString("X8") + "\n");
            if (error is System.ComponentModel.Win32Exception) text.Append("  NativeErrorCode=").Append(((System.ComponentModel.Win32Exception)error).NativeErrorCode).Append("\n");
            // Passing false means no file or line data, so each frame records only the declaring
            // type and the method name.
            var stack = new StackTrace(error, false).GetFrames();
            // The frame that pushes the text past 8192 characters is still kept, and the loop
            // stops after it.
            if (stack != null) foreach (StackFrame frame in stack) { var method = frame.GetMethod(); if (method == null) continue; text.Append("  ").Append(method.DeclaringType == null ? "" : method.DeclaringType.FullName).Append('.').Append(method.Name).Append('\n'); if (text.Length > 8192) break; }
            File.AppendAllText(path, text.ToString());
        } catch (Exception) { }
    }
}

/// <summary>
/// Reports are dropped while the control has no handle or is being disposed. The delegate checks
/// disposal again because the control can close between BeginInvoke and the UI thread running the
/// update. An InvalidOperationException is rethrown only if the control is still alive with a
/// handle; otherwise it came from a race with disposal and is ignored.
/// </summary>
public sealed class UiProgress : IProgress<UpdateProgress> { private readonly Control owner; private readonly Action<UpdateProgress> apply; public UiProgress(Control control, Action<UpdateProgress> receiver) { owner = control; apply = receiver; } public void Report(UpdateProgress value) { if (owner.IsDisposed || owner.Disposing || !owner.IsHandleCreated) return; Action action = delegate { if (!owner.IsDisposed && !owner.Disposing) apply(value); }; try { if (owner.InvokeRequired) owner.BeginInvoke(action); else action(); } catch (InvalidOperationException) { if (!owner.IsDisposed && !owner.Disposing && owner.IsHandleCreated) throw; } } }

/// <summary>
/// Owner-drawn button whose hover and pressed flags are updated by the mouse, key and focus
/// handlers and read only by OnPaint.
/// </summary>
public sealed class GoldButton : Button {
    /// <summary>
    /// Switches to the gold gradient and dark text.
    /// </summary>
    public bool Accent;
    private bool hover; private bool pressed;
    public GoldButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; Font = new Font("Segoe UI", 10, FontStyle.Bold); ForeColor = Color.FromArgb(240, 232, 209); BackColor = Color.FromArgb(8, 20, 18); SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left button shows the pressed look; other buttons clear it.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    /// <summary>
    /// Space shows the pressed look, and releasing any key clears it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) { pressed = true; Invalidate(); } base.OnKeyDown(e); }
    protected override void OnKeyUp(KeyEventArgs e) { pressed = false; Invalidate(); base.OnKeyUp(e); }
    protected override void OnLostFocus(EventArgs e) { pressed = false; Invalidate(); base.OnLostFocus(e); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The outline sits inside the client area so the one-pixel border stays visible. The
        // chamfer is 6 px for heights of 34 or more, otherwise 3 px; for example Width 120 and
        // Height 40 give right 118, bottom 38, corner 6.
        int right = Width - 2, bottom = Height - 2, corner = Height >= 34 ? 6 : 3;
        Point[] shape = new Point[] { new Point(corner, 1), new Point(right - corner, 1), new Point(right, corner), new Point(right, bottom - corner), new Point(right - corner, bottom), new Point(corner, bottom), new Point(1, bottom - corner), new Point(1, corner) };
        Color top = Accent ? Color.FromArgb(226, 192, 119) : Color.FromArgb(36, 61, 51), bottomColor = Accent ? Color.FromArgb(156, 112, 47) : Color.FromArgb(15, 34, 29);
        // Disabled colours override pressed, and pressed overrides hover.
        if (!Enabled) { top = Color.FromArgb(38, 47, 43); bottomColor = Color.FromArgb(25, 33, 29); }
        else if (pressed) { top = ControlPaint.Dark(top, 0.12F); bottomColor = ControlPaint.Dark(bottomColor, 0.12F); }
        else if (hover) { top = ControlPaint.Light(top, 0.15F); bottomColor = ControlPaint.Light(bottomColor, 0.12F); }
        // A 90-degree angle runs the gradient from top to bottom.
        using (System.Drawing.Drawing2D.LinearGradientBrush fill = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, Width, Height), top, bottomColor, 90F)) g.FillPolygon(fill, shape);
        using (Pen border = new Pen(!Enabled ? Color.FromArgb(64, 76, 67) : (hover ? Color.FromArgb(240, 210, 144) : Color.FromArgb(166, 139, 79)))) g.DrawPolygon(border, shape);
        using (Pen highlight = new Pen(Color.FromArgb(Enabled ? 75 : 20, 255, 239, 193))) g.DrawLine(highlight, corner + 2, 3, right - corner - 2, 3);
        using (Pen shadow = new Pen(Color.FromArgb(100, 0, 0, 0))) g.DrawLine(shadow, corner + 2, bottom - 2, right - corner - 2, bottom - 2);
        // Buttons narrower than 50 px drop the 7 px side inset so short labels still fit; a
        // pressed button shifts its text 2 px down.
        int inset = Width < 50 ? 0 : 7;
        Rectangle bounds = new Rectangle(inset, pressed ? 2 : 0, Width - inset * 2, Height);
        Color textColor = !Enabled ? Color.FromArgb(137, 148, 139) : (Accent ? Color.FromArgb(32, 28, 19) : ForeColor);
        TextRenderer.DrawText(g, Text, Font, bounds, textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The focus rectangle is drawn only when Windows is showing keyboard cues.
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle(7, 6, Width - 15, Height - 13), textColor, top);
    }
}

/// <summary>
/// Copies the launcher into a cache folder keyed by build number and digest, then points a
/// GalleDex.lnk desktop shortcut at that copy through late-bound WScript.Shell COM calls.
/// </summary>
public static class DesktopShortcut {
    /// <summary>
    /// Late-bound COM call through reflection; flags choose method invocation or property get or
    /// set.
    /// </summary>
    private static object Com(object value, string name, System.Reflection.BindingFlags flags, params object[] args) { return value.GetType().InvokeMember(name, flags, null, value, args); }
    /// <summary>
    /// Releases a runtime-callable wrapper fully; non-COM or null values are ignored.
    /// </summary>
    private static void Release(object value) { if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }
    public static string Ensure(string source, string cacheRoot, string desktop) {
        source = Path.GetFullPath(source); cacheRoot = Path.GetFullPath(cacheRoot); desktop = Path.GetFullPath(desktop);
        Integrity.RejectReparse(source); Integrity.RejectReparse(cacheRoot);
        var version = System.Reflection.AssemblyName.GetAssemblyName(source).Version;
        // Accepts only assemblies versioned 1.0.x.0 with build 163 or later.
        if (version.Major != 1 || version.Minor != 0 || version.Build < 163 || version.Revision != 0) throw new InvalidDataException("Unexpected launcher version");
        string digest = Integrity.FileDigest(source);
        // Each build and content digest gets its own folder, for example
        // versions\163-<digest>\GalleDex.exe.
        string target = Path.Combine(cacheRoot, "versions", version.Build + "-" + digest, "GalleDex.exe");
        Integrity.RejectReparse(target);
        // The copy is made again when the cached file is missing or its digest no longer matches.
        if (!File.Exists(target) || Integrity.FileDigest(target) != digest) {
            // When the launcher is already running from the cache path but fails its own digest,
            // the file changed after it was hashed.
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) throw new IOException("Launcher changed");
            // The bytes are read once, capped at 32 MiB and hashed again, so the copy written is
            // exactly the content that was hashed.
            byte[] copy = File.ReadAllBytes(source); if (copy.Length > 32 * 1024 * 1024 || Integrity.Digest(copy) != digest) throw new IOException("Launcher changed"); Integrity.AtomicBytes(target, copy);
        }
        Directory.CreateDirectory(desktop); string shortcut = Path.Combine(desktop, "GalleDex.lnk");
        // A shortcut that is itself a reparse point is refused before COM opens it.
        if (File.Exists(shortcut) && (File.GetAttributes(shortcut) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked shortcut refused");
        object shell = null, existing = null;
        // The temporary shortcut sits in the same folder so the later Replace or Move stays on one
        // volume.
        string temporary = Path.Combine(desktop, "Rensarel-" + Guid.NewGuid().ToString("N") + ".lnk");
        try {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            if (File.Exists(shortcut)) {
                existing = Com(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, shortcut);
                string existingTarget = (string)Com(existing, "TargetPath", System.Reflection.BindingFlags.GetProperty);
                string trusted = cacheRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // A shortcut that does not point at GalleDex.exe under the cache root is left
                // alone, and this throws.
                if (string.IsNullOrEmpty(existingTarget) || !Path.GetFullPath(existingTarget).StartsWith(trusted, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(existingTarget) != "GalleDex.exe") throw new IOException("Existing unrelated shortcut preserved");
                // Already pointing at this exact copy with no arguments, so nothing is rewritten;
                // the finally block still releases the COM objects.
                if (string.Equals(existingTarget, target, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty((string)Com(existing, "Arguments", System.Reflection.BindingFlags.GetProperty))) return shortcut;
                Release(existing); existing = null;
            }
            existing = Com(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, temporary);
            Com(existing, "TargetPath", System.Reflection.BindingFlags.SetProperty, target);
            Com(existing, "WorkingDirectory", System.Reflection.BindingFlags.SetProperty, Path.GetDirectoryName(target));
            Com(existing, "Arguments", System.Reflection.BindingFlags.SetProperty, "");
            Com(existing, "IconLocation", System.Reflection.BindingFlags.SetProperty, target + ",0");
            Com(existing, "Description", System.Reflection.BindingFlags.SetProperty, "GalleDex");
            Com(existing, "Save", System.Reflection.BindingFlags.InvokeMethod);
            Release(existing); existing = null;
            // File.Replace swaps the existing shortcut in one step; a new shortcut is simply moved
            // into place.
            if (File.Exists(shortcut)) File.Replace(temporary, shortcut, null); else File.Move(temporary, shortcut);
        }
        finally { Release(existing); Release(shell); if (File.Exists(temporary)) File.Delete(temporary); }
        return shortcut;
    }
}
/// <summary>
/// Loads display values from metin2.cfg and saves edits by rewriting only the display keys. It
/// records the file's digest at load and refuses to save over a file changed by someone else.
/// </summary>
public sealed class GameSettings {
    public int Width = 1280, Height = 720, Frequency = 60, Mode = 1;
    private readonly string root, path; private string loadedDigest;
    public GameSettings(string directory) { root = Path.GetFullPath(directory); path = Path.Combine(root, "metin2.cfg"); Load(); }
    /// <summary>
    /// Matching is case-insensitive per line and the last occurrence wins; for example "WIDTH 1024"
    /// then "WIDTH 1600" yields 1600. "WIDTH 1024x" does not match, and a number too large for int
    /// fails parsing, so both fall back.
    /// </summary>
    private static int Value(string text, string key, int fallback) { var matches = System.Text.RegularExpressions.Regex.Matches(text, @"(?im)^\s*" + key + @"[ \t]+([0-9]+)[ \t]*\r?$"); int value; return matches.Count > 0 && int.TryParse(matches[matches.Count - 1].Groups[1].Value, out value) ? value : fallback; }
    /// <summary>
    /// A missing file reads as zero bytes, so its digest is that of empty content; files over 1 MiB
    /// throw.
    /// </summary>
    private byte[] Read() { Integrity.RejectReparse(path); if (!File.Exists(path)) return new byte[0]; var info = new FileInfo(path); if (info.Length > 1048576) throw new InvalidDataException("Configuration too large"); return File.ReadAllBytes(path); }
    /// <summary>
    /// Code page 28591 maps each byte to one character, so non-ASCII bytes survive a round trip.
    /// Without DISPLAY_MODE, WINDOWED 1 (also the default) gives mode 1 and any other value gives
    /// 0; an out-of-range mode resets to 1.
    /// </summary>
    private void Load() { var bytes = Read(); loadedDigest = Integrity.Digest(bytes); string text = System.Text.Encoding.GetEncoding(28591).GetString(bytes); Width = Value(text, "WIDTH", 1280); Height = Value(text, "HEIGHT", 720); Frequency = Value(text, "FREQUENCY", 60); Mode = Value(text, "DISPLAY_MODE", Value(text, "WINDOWED", 1) == 1 ? 1 : 0); if (Mode < 0 || Mode > 2) Mode = 1; }
    public void Save(int width, int height, int frequency, int mode) {
        // Validates the new values before touching the file; the load path does not range-check
        // width, height or frequency.
        if (width < 640 || width > 16384 || height < 480 || height > 16384 || frequency < 24 || frequency > 1000 || mode < 0 || mode > 2) throw new ArgumentOutOfRangeException("Display settings");
        // The save fails if the game is running or if the file's current digest differs from the
        // one recorded at the last load or save.
        if (UpdateEngine.GameRunning(root)) throw new IOException("GAME_RUNNING"); var original = Read(); if (Integrity.Digest(original) != loadedDigest) throw new IOException("CONFIG_CHANGED");
        // BPP is always written as 32, and WINDOWED is derived from the mode: 0 for mode 0, 1
        // otherwise.
        var values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "WIDTH", width }, { "HEIGHT", height }, { "BPP", 32 }, { "FREQUENCY", frequency }, { "WINDOWED", mode == 0 ? 0 : 1 }, { "DISPLAY_MODE", mode } };
        string text = System.Text.Encoding.GetEncoding(28591).GetString(original);
        var output = new System.Text.StringBuilder(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Blank lines are dropped and every line ends in CRLF. The first line with a managed key
        // is rewritten in upper case with the new value, and later duplicates are removed; for
        // example "width 800" becomes "WIDTH 1920". All other lines are kept as they are.
        foreach (string rawLine in text.Split('\n')) { string line = rawLine.TrimEnd('\r'); if (line.Length == 0) continue; var match = System.Text.RegularExpressions.Regex.Match(line, @"^\s*([A-Za-z_]+)(?:\s|$)"); if (match.Success && values.ContainsKey(match.Groups[1].Value)) { string key = match.Groups[1].Value.ToUpperInvariant(); if (seen.Add(key)) output.Append(key).Append(' ').Append(values[key]).Append("\r\n"); } else output.Append(line).Append("\r\n"); }
        // Managed keys missing from the file are appended at the end.
        foreach (var item in values) if (seen.Add(item.Key)) output.Append(item.Key).Append(' ').Append(item.Value).Append("\r\n");
        // The in-memory digest and fields are updated only after the atomic write succeeds, so a
        // second Save in the same session passes the change check.
        var result = System.Text.Encoding.GetEncoding(28591).GetBytes(output.ToString()); Integrity.AtomicBytes(path, result); loadedDigest = Integrity.Digest(result); Width = width; Height = height; Frequency = frequency; Mode = mode;
    }
}

/// <summary>
/// Each language row holds nine strings in a fixed order, from the dialog title at index 0 to the
/// restart notice at index 8.
/// </summary>
public static class ConfigText {
    private static readonly Dictionary<string, string[]> rows = new Dictionary<string, string[]>() { { "en", new[] { "Settings", "Screen mode", "Resolution", "Fullscreen", "Windowed", "Borderless window", "Save", "Cancel", "Changes apply the next time you start the game." } }, { "es", new[] { "Configuración", "Modo de pantalla", "Resolución", "Pantalla completa", "Ventana", "Ventana sin bordes", "Guardar", "Cancelar", "Los cambios se aplican al volver a iniciar el juego." } }, { "de", new[] { "Einstellungen", "Anzeigemodus", "Auflösung", "Vollbild", "Fenster", "Randloses Fenster", "Speichern", "Abbrechen", "Änderungen gelten beim nächsten Spielstart." } }, { "fr", new[] { "Configuration", "Mode d’affichage", "Résolution", "Plein écran", "Fenêtre", "Fenêtre sans bordure", "Enregistrer", "Annuler", "Les modifications s’appliquent au prochain lancement." } }, { "it", new[] { "Impostazioni", "Modalità schermo", "Risoluzione", "Schermo intero", "Finestra", "Finestra senza bordi", "Salva", "Annulla", "Le modifiche si applicano al prossimo avvio del gioco." } }, { "pt", new[] { "Configuração", "Modo de ecrã", "Resolução", "Ecrã inteiro", "Janela", "Janela sem margens", "Guardar", "Cancelar", "As alterações aplicam-se ao reiniciar o jogo." } }, { "pl", new[] { "Ustawienia", "Tryb ekranu", "Rozdzielczość", "Pełny ekran", "Okno", "Okno bez ramek", "Zapisz", "Anuluj", "Zmiany zostaną zastosowane po ponownym uruchomieniu gry." } }, { "ro", new[] { "Configurare", "Mod de afișare", "Rezoluție", "Ecran complet", "Fereastră", "Fereastră fără margini", "Salvează", "Anulează", "Modificările se aplică la următoarea pornire a jocului." } }, { "tr", new[] { "Ayarlar", "Ekran modu", "Çözünürlük", "Tam ekran", "Pencere", "Kenarlıksız pencere", "Kaydet", "İptal", "Değişiklikler oyunu yeniden başlattığında uygulanır." } }, { "cs", new[] { "Nastavení", "Režim obrazovky", "Rozlišení", "Celá obrazovka", "Okno", "Okno bez okrajů", "Uložit", "Zrušit", "Změny se projeví při příštím spuštění hry." } }, { "da", new[] { "Indstillinger", "Skærmtilstand", "Opløsning", "Fuld skærm", "Vindue", "Vindue uden kant", "Gem", "Annuller", "Ændringer gælder ved næste start af spillet." } }, { "nl", new[] { "Instellingen", "Schermmodus", "Resolutie", "Volledig scherm", "Venster", "Randloos venster", "Opslaan", "Annuleren", "Wijzigingen gelden bij de volgende start van het spel." } }, { "el", new[] { "Ρυθμίσεις", "Λειτουργία οθόνης", "Ανάλυση", "Πλήρης οθόνη", "Παράθυρο", "Παράθυρο χωρίς πλαίσιο", "Αποθήκευση", "Ακύρωση", "Οι αλλαγές ισχύουν στην επόμενη εκκίνηση του παιχνιδιού." } }, { "hu", new[] { "Beállítások", "Képernyőmód", "Felbontás", "Teljes képernyő", "Ablak", "Keret nélküli ablak", "Mentés", "Mégse", "A változások a játék következő indításakor érvényesülnek." } }, { "ru", new[] { "Настройки", "Режим экрана", "Разрешение", "Полный экран", "Окно", "Окно без рамки", "Сохранить", "Отмена", "Изменения вступят в силу при следующем запуске игры." } } };
    /// <summary>
    /// An unknown language falls back to the English row; an index outside 0 to 8 throws.
    /// </summary>
    public static string Get(string language, int index) { string[] row; return rows.TryGetValue(LocalText.Effective(language), out row) ? row[index] : rows["en"][index]; }
}
/// <summary>
/// Labels are picked by the position of the effective code in LocalText.Codes, so both arrays must
/// keep the same order; a code not found there gets the first label.
/// </summary>
public static class DisplayLabels { public static string Automatic(string lang) { string[] labels = { "Automatic", "Automático", "Automatisch", "Automatique", "Automatico", "Automático", "Automatycznie", "Automat", "Otomatik", "Automaticky", "Automatisk", "Automatisch", "Αυτόματα", "Automatikus", "Автоматически" }; int index = Array.IndexOf(LocalText.Codes, LocalText.Effective(lang)); return labels[index < 0 ? 0 : index]; } }
/// <summary>
/// Formats as, for example, "1920 × 1080  ·  60 Hz".
/// </summary>
public sealed class DisplayChoice { public int Width; public int Height; public int Hz; public override string ToString() { return Width + " × " + Height + "  ·  " + Hz + " Hz"; } }
}
