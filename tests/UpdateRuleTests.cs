/*
 * Tests that a faulty update is refused and leaves the game folder unchanged. Each test publishes
 * a release through UpdateServer and then alters what it serves: manifest lines, a folder where a
 * file is expected, or a tampered download. It then checks either the message of the IOException
 * that Verify throws, or the window's status text and the folder's contents.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class UpdateRuleTests {
    [Fact]
    public void AnyFaultyLineRejectsTheWholeManifest() {
        string release = Patcher.Release();
        using (var server = new UpdateServer(release)) {
            string manifest = Path.Combine(server.Published, "manifest.txt");
            string[] lines = File.ReadAllLines(manifest);
            // The bad manifests drop the last line, swap the first two, repeat the last one, and
            // upper-case the first 64 characters of the first. Each of these must make the whole
            // manifest invalid.
            foreach (string[] bad in new[] {
                lines.Take(2).ToArray(),
                new[] { lines[1], lines[0], lines[2] },
                lines.Concat(new[] { lines[2] }).ToArray(),
                new[] { lines[0].Substring(0, 64).ToUpperInvariant() + lines[0].Substring(64), lines[1], lines[2] } }) {
                File.WriteAllLines(manifest, bad);
                Assert.Equal("Lista de actualizări este invalidă.", Assert.Throws<IOException>(() => Patcher.Verify(release)).Message);
            }
        }
    }

    [Fact]
    public void ThemeManifestFailureOtherThanNotFoundAbortsTheCheck() {
        string release = Patcher.Release();
        using (var server = new UpdateServer(release)) {
            // A folder under that name: the server answers with a redirect.
            Directory.CreateDirectory(Path.Combine(server.Published, "theme-manifest.txt"));
            Assert.Equal("Răspuns neașteptat de la serverul de actualizare.", Assert.Throws<IOException>(() => Patcher.Verify(release)).Message);
        }
    }

    /// <summary>
    /// Maps each path to its text, so Assert.Equal on two snapshots catches changed, added or
    /// removed files.
    /// </summary>
    static Dictionary<string, string> Files(string folder) {
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(file => file, File.ReadAllText);
    }

    [Fact]
    public void FailedInstallLeavesEveryFileAsItWas() {
        string release = Patcher.Release(), game = Patcher.OlderGame(release);
        // With two files missing and root.eix stale, the install has several files to write before
        // it fails.
        File.Delete(Path.Combine(game, "lib/metinpro_credentials.pyd"));
        File.Delete(Path.Combine(game, "daldetra_boss.tga"));
        using (var server = new UpdateServer(release)) {
            // The last download does not match its hash, then the last swap fails (a folder holds
            // its place) after the others were swapped in.
            string download = Path.Combine(server.Published, "files", File.ReadAllLines(Path.Combine(server.Published, "client-manifest.txt"))[1].Split(' ')[0]);
            string original = File.ReadAllText(download);
            File.WriteAllText(download, "tampered");
            // On the second pass failure is null, and concatenating null adds nothing, so only the
            // prefix must match.
            foreach (string failure in new[] { "Fișierul descărcat nu a trecut verificarea.", null }) {
                if (failure == null) { File.WriteAllText(download, original); Directory.CreateDirectory(Path.Combine(game, "daldetra_boss.tga")); }
                var before = Files(game);
                using (Form launcher = Patcher.Open(game)) {
                    Assert.StartsWith("Actualizarea a eșuat: " + failure, Patcher.Get<Label>(launcher, "status").Text);
                    Assert.Equal(before, Files(game));
                }
            }
        }
    }
}
