/*
 * Tests of the launcher's settings panel, which reads language, resolution and windowed mode from
 * locale.cfg, metin2.cfg and daldetra-display.cfg and writes them back on Play or SaveSettings.
 * Each test writes config files into a fresh temporary folder, builds the launcher form by
 * reflection (opened, or only constructed) and reads its private controls by field name. Where
 * daldetra-display.cfg and metin2.cfg both give a value, the first one wins, as the first test
 * shows with 1024 × 768 over 800 × 600.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SettingsTests {
    static string[] Lines(string folder, string file) { return File.ReadAllLines(Path.Combine(folder, file)); }

    [Fact]
    public void GearShowsThePanelWithWhatTheFilesHold() {
        string game = Patcher.NewFolder();
        Patcher.Write(game, "locale.cfg", "10000 1252 en\n");
        Patcher.Write(game, "metin2.cfg", "WIDTH 800\nHEIGHT 600\nWINDOWED 1\n");
        Patcher.Write(game, "daldetra-display.cfg", "WIDTH 1024\nHEIGHT 768\nWINDOWED 0\n");
        using (Form launcher = Patcher.Open(game)) {
            ComboBox language = Patcher.Get<ComboBox>(launcher, "language"), resolution = Patcher.Get<ComboBox>(launcher, "resolution");
            // Single fails the test unless exactly one button in the hero panel carries that
            // accessible name.
            Button gear = Patcher.Get<Panel>(launcher, "hero").Controls.OfType<Button>().Single(button => button.AccessibleName == "Setări joc");
            gear.PerformClick();
            // language.Parent is the settings panel: the first click must show it and the second
            // click must hide it again.
            Assert.True(language.Parent.Visible);
            // The code en at the end of the locale.cfg line is shown as English.
            Assert.Equal("English", language.Text);
            Assert.Equal("1024 × 768", resolution.Text);
            Assert.True(Patcher.Get<RadioButton>(launcher, "fullscreen").Checked);
            Size desktop = Screen.PrimaryScreen.Bounds.Size;
            Assert.Contains("800 × 600", resolution.Items.Cast<string>());
            // Each item is split at × and both halves parsed, so "1024 × 768" gives [1024, 768];
            // every listed size must fit the primary screen.
            Assert.All(resolution.Items.Cast<string>().Select(item => item.Split('×').Select(int.Parse).ToArray()), size => Assert.True(size[0] <= desktop.Width && size[1] <= desktop.Height));
            gear.PerformClick();
            Assert.False(language.Parent.Visible);
        }
    }

    [Fact]
    public void WindowedFallsBackThroughTheGameConfig() {
        string game = Patcher.NewFolder();
        // WINDOWED is missing from daldetra-display.cfg, so it is taken from metin2.cfg, where 0
        // means full screen.
        Patcher.Write(game, "metin2.cfg", "WINDOWED 0\n");
        Patcher.Write(game, "daldetra-display.cfg", "WIDTH 1024\nHEIGHT 768\n");
        using (Form launcher = Patcher.Create(game)) Assert.True(Patcher.Get<RadioButton>(launcher, "fullscreen").Checked);
        // With no config files at all, the defaults are windowed, Română and 800 × 600, already
        // set once the form is constructed.
        using (Form launcher = Patcher.Create(Patcher.NewFolder())) {
            Assert.False(Patcher.Get<RadioButton>(launcher, "fullscreen").Checked);
            Assert.Equal("Română", Patcher.Get<ComboBox>(launcher, "language").Text);
            Assert.Equal("800 × 600", Patcher.Get<ComboBox>(launcher, "resolution").Text);
        }
    }

    [Fact]
    public void PlayRefusesABadSizeThenSavesTheSettingsAndStartsTheGame() {
        // The game folder is a full copy of the release, executable included, so Play has a
        // program to start.
        string release = Patcher.Release(), game = Patcher.NewFolder();
        Patcher.CopyFolder(release, game);
        // metin2.cfg has a WIDTH without a HEIGHT, a blank line and keys the launcher does not
        // manage. Later checks show that the three display keys are written first, the blank line
        // is dropped and the other keys keep their order.
        Patcher.Write(game, "metin2.cfg", "WIDTH 640\nMUSIC_VOLUME 3\n\nWINDOWED 1\nSOUND 1\n");
        // The finally kills any started game process, because this test asserts that none is
        // running.
        try {
            using (new UpdateServer(release)) using (Form launcher = Patcher.Open(game)) {
                ComboBox resolution = Patcher.Get<ComboBox>(launcher, "resolution");
                Button play = Patcher.Get<Button>(launcher, "play");
                Label status = Patcher.Get<Label>(launcher, "status");
                // A text not in width × height form gets the first message. 799 is below the 800
                // minimum and 9999 is wider than the screen, so both of those get the second
                // message.
                foreach (string bad in new[] { "1024 by 768", "799 × 600", "9999 × 768" }) {
                    resolution.Text = bad;
                    play.PerformClick();
                    Assert.Equal(bad == "1024 by 768" ? "Alege o rezoluție sau scrie lățimea × înălțimea." : "Alege o rezoluție de cel puțin 800 × 600, care încape pe ecran.", status.Text);
                }
                // A refused Play writes no settings file and starts no process.
                Assert.False(File.Exists(Path.Combine(game, "daldetra-display.cfg")));
                Assert.Empty(Process.GetProcessesByName("Metin2Distribute-MobPass"));

                resolution.Text = "1024 × 768";
                // The folder has no locale.cfg, so saving creates it with 10000 1252 ahead of fr,
                // the code of item 3.
                Patcher.Get<ComboBox>(launcher, "language").SelectedIndex = 3;
                play.PerformClick();
                // readlink on /proc/<pid>/cwd gives the started process's working directory, which
                // must be the game folder.
                var folder = Process.Start(new ProcessStartInfo("readlink", "/proc/" + Process.GetProcessesByName("Metin2Distribute-MobPass").Single().Id + "/cwd") { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.Equal(game, folder.StandardOutput.ReadToEnd().Trim());
                Assert.Equal(new[] { "WIDTH 1024", "HEIGHT 768", "WINDOWED 1" }, Lines(game, "daldetra-display.cfg"));
                Assert.Equal(new[] { "WIDTH 1024", "HEIGHT 768", "WINDOWED 1", "MUSIC_VOLUME 3", "SOUND 1" }, Lines(game, "metin2.cfg"));
                Assert.Equal(new[] { "10000 1252 fr" }, Lines(game, "locale.cfg"));
            }
        } finally { foreach (Process started in Process.GetProcessesByName("Metin2Distribute-MobPass")) started.Kill(); }
    }

    [Fact]
    public void FullScreenGivesTheGameTheDesktopSizeAndKeepsTheWindowedOne() {
        string game = Patcher.NewFolder();
        Patcher.Write(game, "daldetra-display.cfg", "WIDTH 1024\nHEIGHT 768\nWINDOWED 1\n");
        using (Form launcher = Patcher.Create(game)) {
            Patcher.Get<RadioButton>(launcher, "fullscreen").Checked = true;
            // SaveSettings is called directly on the unshown form, without Play's checks.
            Patcher.Call(launcher, "SaveSettings");
        }
        // Full screen writes the primary screen's size to metin2.cfg, while daldetra-display.cfg
        // keeps the windowed size 1024 × 768 and only switches WINDOWED to 0.
        Size desktop = Screen.PrimaryScreen.Bounds.Size;
        Assert.Equal(new[] { "WIDTH " + desktop.Width, "HEIGHT " + desktop.Height, "WINDOWED 0" }, Lines(game, "metin2.cfg"));
        Assert.Equal(new[] { "WIDTH 1024", "HEIGHT 768", "WINDOWED 0" }, Lines(game, "daldetra-display.cfg"));
    }
}
