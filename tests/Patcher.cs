using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The launcher as the program joins it, reached by reflection, and the update-server stand-in on a
// loopback port. PATCHER_UPDATE_URL is set before Launcher is first touched.
static class Patcher {
    internal static readonly string Root, Url;
    internal static readonly Type Launcher;
    static Patcher() {
        Root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "stubs", "update-server.sh"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/updates/"; listener.Stop();
        Environment.SetEnvironmentVariable("PATCHER_UPDATE_URL", Url);
        Launcher = Assembly.Load("Daldetra.Patcher").GetType("Launcher", true);
    }
    internal static object Call(object target, string name, params object[] args) {
        var type = target as Type ?? target.GetType();
        try { return type.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException exception) { throw exception.InnerException; }
    }
    internal static int Verify(string folder) { return (int)Call(Launcher, "Main", new object[] { new[] { "--verify", folder } }); }
    internal static T Get<T>(object launcher, string field) { return (T)Launcher.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(launcher); }
    internal static Form Create(string folder) { return (Form)Activator.CreateInstance(Launcher, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { folder }, null); }
    // The window as Main runs it: shown, with the check that Shown starts run to its end.
    internal static Form Open(string folder) {
        Form launcher = Create(folder); launcher.Show();
        Until(() => Get<Button>(launcher, "update").Enabled);
        return launcher;
    }
    internal static void Until(Func<bool> done) {
        var watch = Stopwatch.StartNew();
        while (!done()) { Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out"); Application.DoEvents(); Thread.Sleep(10); }
    }

    // A folder with the files the manifests name, the game stand-in among them.
    internal static string Release() {
        string folder = NewFolder();
        foreach (string path in new[] { "pack/root.eix", "pack/root.epk", "lib/metinpro_credentials.pyd", "daldetra_boss.tga" }) Write(folder, path, path + " 2");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stand-in", "Metin2Distribute-MobPass.exe"), Path.Combine(folder, "Metin2Distribute-MobPass.exe"));
        return folder;
    }
    // A copy of the release with pack/root.eix out of date.
    internal static string OlderGame(string release) { string game = NewFolder(); CopyFolder(release, game); Write(game, "pack/root.eix", "old"); return game; }
    internal static string NewFolder() { string folder = Path.Combine(Path.GetTempPath(), "patcher-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }
    internal static void Write(string folder, string path, string text) { string file = Path.Combine(folder, path); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, text); }
    internal static void CopyFolder(string from, string to) {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) { string target = to + file.Substring(from.Length); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target, true); }
    }
}

// stubs/update-server.sh serving a release on the port of PATCHER_UPDATE_URL until disposed.
sealed class UpdateServer : IDisposable {
    readonly Process process;
    internal readonly string Published;
    internal UpdateServer(string release) {
        process = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Patcher.Root, "stubs", "update-server.sh") + "\" \"" + release + "\" " + new Uri(Patcher.Url).Port) { UseShellExecute = false, RedirectStandardOutput = true });
        Published = process.StandardOutput.ReadLine();
        // http.server prints its "Serving HTTP" line once it listens.
        process.StandardOutput.ReadLine();
    }
    public void Dispose() { Process.Start("kill", "-TERM " + process.Id).WaitForExit(); process.WaitForExit(); }
}
