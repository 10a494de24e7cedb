using System.IO;
using Xunit;

public class VerifyTests {
    [Fact]
    public void VerifyReportsPendingFilesThenNone() {
        string release = Patcher.Release("2"), game = Patcher.NewFolder();
        Patcher.CopyFolder(release, game);
        Patcher.Write(game, "pack/root.eix", "old");
        File.Delete(Path.Combine(game, "daldetra_boss.tga"));
        using (new UpdateServer(release)) {
            Assert.Equal(2, Patcher.Verify(game));
            Patcher.CopyFolder(release, game);
            Assert.Equal(0, Patcher.Verify(game));
        }
    }
}
