/*
 * Verify returns the count of pending files: one stale plus one missing gives 2, and after the
 * release is copied in it gives 0.
 */
using System.IO;
using Xunit;

public class VerifyTests {
    [Fact]
    public void VerifyReportsPendingFilesThenNone() {
        string release = Patcher.Release(), game = Patcher.OlderGame(release);
        File.Delete(Path.Combine(game, "daldetra_boss.tga"));
        using (new UpdateServer(release)) {
            Assert.Equal(2, Patcher.Verify(game));
            Patcher.CopyFolder(release, game);
            Assert.Equal(0, Patcher.Verify(game));
        }
    }
}
