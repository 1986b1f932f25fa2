/*
 * Checks how GameSettings reads and rewrites metin2.cfg and how SettingsDialog saves, cancels or
 * refuses a stale file; Folder writes the given text into a fresh directory for each case.
 */
using System;
using System.IO;
using System.Windows.Forms;
using GalleDex;
using Xunit;

namespace GalleDex.Tests {
public class GameSettingsTests {
    static string Folder(string config) { string folder = Support.Dir(); File.WriteAllText(Path.Combine(folder, "metin2.cfg"), config); return folder; }

    [Fact]
    public void The_dialog_saves_the_chosen_screen_mode_and_keeps_the_other_lines() {
        string folder = Folder("WIDTH 1600\r\nHEIGHT 900\r\nFREQUENCY 75\r\nWINDOWED 1\r\nSOUND_VOLUME 80\r\n");
        using (var dialog = new SettingsDialog("en", folder)) {
            Assert.Equal("Settings", dialog.Text); Assert.Equal("Windowed", dialog.Mode.SelectedItem); Assert.Equal("1600 × 900  ·  75 Hz", dialog.Resolution.SelectedItem.ToString()); Assert.Equal("Automatic", dialog.Resolution.Items[0]);
            dialog.Show(); dialog.Mode.SelectedIndex = 2; dialog.Save.PerformClick(); Assert.Equal(DialogResult.OK, dialog.DialogResult);
        }
        // Existing lines stay as written, WINDOWED 1 included, and BPP 32 and DISPLAY_MODE 2 are
        // appended after them.
        Assert.Equal("WIDTH 1600\r\nHEIGHT 900\r\nFREQUENCY 75\r\nWINDOWED 1\r\nSOUND_VOLUME 80\r\nBPP 32\r\nDISPLAY_MODE 2\r\n", File.ReadAllText(Path.Combine(folder, "metin2.cfg")));
    }

    [Fact]
    public void Cancel_leaves_the_file_byte_for_byte() {
        // Mixed line endings, a lowercase key and a blank line make any rewrite visible in the
        // byte comparison.
        string folder = Folder("WINDOWED 0\nwidth 1024\r\n\r\n");
        using (var dialog = new SettingsDialog("en", folder)) { dialog.Show(); dialog.Mode.SelectedIndex = 2; ((Button)dialog.CancelButton).PerformClick(); Assert.Equal(DialogResult.Cancel, dialog.DialogResult); }
        Assert.Equal("WINDOWED 0\nwidth 1024\r\n\r\n", File.ReadAllText(Path.Combine(folder, "metin2.cfg")));
    }

    [Fact]
    public void A_save_after_the_file_changed_elsewhere_is_refused_and_handed_to_the_window() {
        string folder = Folder("WINDOWED 1\r\n");
        using (var dialog = new SettingsDialog("en", folder)) {
            // The file changes after the dialog read it, so Save throws CONFIG_CHANGED and the
            // dialog aborts instead of writing.
            File.WriteAllText(Path.Combine(folder, "metin2.cfg"), "WINDOWED 0\r\n"); dialog.Show(); dialog.Save.PerformClick();
            Assert.Equal("CONFIG_CHANGED", dialog.Failure.Message); Assert.Equal(DialogResult.Abort, dialog.DialogResult);
        }
        Assert.Equal("WINDOWED 0\r\n", File.ReadAllText(Path.Combine(folder, "metin2.cfg")));
    }

    [Fact]
    public void The_last_matching_line_wins_and_display_mode_overrides_windowed() {
        // Keys match case-insensitively and the last line wins: width 1024 beats WIDTH 800, and
        // DISPLAY_MODE 2 beats both 0 and WINDOWED.
        var settings = new GameSettings(Folder("WIDTH 800\r\nwidth 1024\r\nWINDOWED 1\r\nDISPLAY_MODE 0\r\nDISPLAY_MODE 2\r\n"));
        Assert.Equal(1024, settings.Width); Assert.Equal(2, settings.Mode);
    }

    [Fact]
    public void Windowed_alone_decides_the_mode_and_an_unknown_mode_falls_back_to_windowed() {
        Assert.Equal(0, new GameSettings(Folder("WINDOWED 0\r\n")).Mode);
        // WINDOWED 0 gives mode 0; DISPLAY_MODE 7 is out of range and falls back to 1, the
        // windowed index.
        Assert.Equal(1, new GameSettings(Folder("WINDOWED 0\r\nDISPLAY_MODE 7\r\n")).Mode);
    }

    [Fact]
    public void Save_refuses_values_out_of_range_without_writing() {
        string folder = Folder("WINDOWED 1\r\n"); var settings = new GameSettings(folder);
        // Width 639 is below the accepted range and mode 3 past it; both throw before the file is
        // touched.
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.Save(639, 480, 60, 1)); Assert.Throws<ArgumentOutOfRangeException>(() => settings.Save(640, 480, 60, 3));
        Assert.Equal("WINDOWED 1\r\n", File.ReadAllText(Path.Combine(folder, "metin2.cfg")));
    }
}
}
