using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
    [Fact]
    public void OpeningInstallsPendingFilesAndLeavesMatchingOnes() {
        string release = Patcher.Release(), game = Patcher.OlderGame(release);
        File.Delete(Path.Combine(game, "lib/metinpro_credentials.pyd"));
        string matching = Path.Combine(game, "pack/root.epk");
        File.SetLastWriteTimeUtc(matching, new System.DateTime(2020, 1, 1));
        using (new UpdateServer(release)) using (Form launcher = Patcher.Open(game)) {
            Assert.Equal("Actualizare instalată. Poți intra în joc.", Patcher.Get<Label>(launcher, "status").Text);
            Assert.True(Patcher.Get<Button>(launcher, "play").Enabled);
            Assert.Equal(0, Patcher.Verify(game));
            Assert.Equal(new System.DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(matching));
        }
    }

    [Fact]
    public void PendingUpdateWaitsUntilTheGameIsClosed() {
        string release = Patcher.Release(), game = Patcher.OlderGame(release);
        Process running = Process.Start(new ProcessStartInfo(Path.Combine(release, "Metin2Distribute-MobPass.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
        try {
            using (new UpdateServer(release)) using (Form launcher = Patcher.Open(game)) {
                Assert.Equal("Închide jocul și apasă «Verifică din nou».", Patcher.Get<Label>(launcher, "status").Text);
                Assert.False(Patcher.Get<Button>(launcher, "play").Enabled);
                Assert.Equal(2, Patcher.Verify(game));
                // WaitForExit ensures the process is gone before the retry.
                running.Kill(); running.WaitForExit();
                Button update = Patcher.Get<Button>(launcher, "update");
                update.PerformClick();
                // The update button is disabled while a check runs.
                Patcher.Until(() => update.Enabled);
                Assert.Equal(0, Patcher.Verify(game));
            }
        } finally { if (!running.HasExited) running.Kill(); }
    }

    [Fact]
    public void ThemeIsTheFolderImageElseTheEmbeddedArt() {
        string release = Patcher.Release(), game = Patcher.NewFolder();
        Patcher.CopyFolder(release, game);
        // A corrupt image in the game folder falls back to the embedded art.
        Patcher.Write(game, "daldetra-theme.jpg", "not an image");
        // Written before the server starts, so the release publishes a 40 × 30 theme.
        using (var theme = new Bitmap(40, 30)) theme.Save(Path.Combine(release, "daldetra-theme.jpg"), ImageFormat.Jpeg);
        using (Image art = Image.FromStream(Patcher.Launcher.Assembly.GetManifestResourceStream("Daldetra.Patcher.Art")))
        using (Form launcher = Patcher.Create(game))
            Assert.Equal(art.Size, Patcher.Get<Panel>(launcher, "hero").BackgroundImage.Size);
        // The theme manifest brings the image and the check shows it.
        using (new UpdateServer(release)) using (Form launcher = Patcher.Open(game))
            Assert.Equal(new Size(40, 30), Patcher.Get<Panel>(launcher, "hero").BackgroundImage.Size);
    }

    [Fact]
    public void ClosingIsRefusedWhileACheckRuns() {
        // A server that takes the connection and does not answer until it stops.
        var silent = new TcpListener(IPAddress.Loopback, new System.Uri(Patcher.Url).Port);
        silent.Start();
        Form launcher = Patcher.Create(Patcher.NewFolder());
        launcher.Show();
        Patcher.Until(() => Patcher.Get<bool>(launcher, "busy"));
        // While busy, Close is refused and the form stays alive.
        launcher.Close();
        Assert.False(launcher.IsDisposed);
        // Stopping the listener ends the hung check.
        silent.Stop();
        Patcher.Until(() => !Patcher.Get<bool>(launcher, "busy"));
        launcher.Close();
        Assert.True(launcher.IsDisposed);
    }
}
