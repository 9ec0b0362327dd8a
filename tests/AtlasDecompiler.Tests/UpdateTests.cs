/*
 * Runs the real update end to end. The built program is copied into a fresh app folder whose
 * updater.cfg points at a feed folder; Feed serves that folder over HTTP, and the program is
 * started under mono with stub tools first on PATH. The installer is a small program compiled with
 * mcs that records its arguments and deletes the copy's updater.cfg. The test waits for the
 * program to exit, the installer to run and the program to start again, and kills any copies left
 * over in finally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace AtlasDecompiler.Tests;

/// <summary>
/// The update from the program's start: a copy of the built program with updater.cfg beside it, a
/// newer version in a local folder or on a `python3 -m http.server`, and an installer that is test
/// data (a small C# program built here with mcs: Mono runs an .exe without an exec bit).
/// </summary>
public class UpdateTests
{
    public sealed class Feed : IDisposable
    {
        private readonly Process _p;
        public readonly string Url;
        public Feed(string dir)
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped so
            // python can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            _p = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{dir}\"")
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
            Url = $"http://127.0.0.1:{port}";
            // Waits up to 10 seconds until a TCP connect succeeds, so callers get a server that is
            // already listening.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try { using var c = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { Thread.Sleep(50); return false; }
            }, 10000));
        }
        /// <summary>
        /// Kill throws InvalidOperationException when the process has already exited, and that case
        /// is ignored.
        /// </summary>
        public void Dispose() { try { _p.Kill(); } catch (InvalidOperationException) { } }
    }

    public static Feed Serve(string dir) => new(dir);

    private static string Sh(string cmd)
    {
        // The command is wrapped in single quotes for sh -c, so the commands passed in use only
        // double quotes inside.
        using var p = Process.Start(new ProcessStartInfo("sh", $"-c '{cmd}'") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o;
    }

    [Theory]
    [InlineData("DIR")]
    [InlineData("URL")]
    [InlineData("URL-UNVERSIONED")]
    public void NewerVersionIsInstalledAndTheProgramStartsAgain(string source)
    {
        var root = Directory.CreateDirectory(Path.Combine(Ui.Home, "update-" + source)).FullName;
        var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        var upd = Directory.CreateDirectory(Path.Combine(root, "feed")).FullName;
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*"))
            if (Path.GetFileName(f).StartsWith("AtlasDecompiler.exe") || Path.GetFileName(f).StartsWith("System.") || Path.GetFileName(f).StartsWith("Microsoft.Bcl"))
                File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
        var record = Path.Combine(root, "installed.txt");
        // The installer appends its arguments as one line to installed.txt, then deletes the app
        // copy's updater.cfg.
        File.WriteAllText(Path.Combine(root, "setup.cs"), "class Setup { static void Main(string[] a) { System.IO.File.AppendAllText(@\"" + record
            + "\", string.Join(\" \", a) + \"\\n\"); System.IO.File.Delete(@\"" + Path.Combine(app, "updater.cfg") + "\"); } }");
        // The URL-UNVERSIONED case names the installer without the -1.0.1 suffix, and the update
        // must still be found and run.
        Sh($"mcs -out:\"{upd}/AtlasDecompiler-Setup{(source == "URL-UNVERSIONED" ? "" : "-1.0.1")}.exe\" \"{root}/setup.cs\"");
        File.WriteAllText(Path.Combine(upd, "version.txt"), "1.0.1\n");
        using var feed = Serve(upd);
        // Only the DIR case points straight at the folder. Both URL cases go through the HTTP
        // server.
        File.WriteAllText(Path.Combine(app, "updater.cfg"), source == "DIR" ? "DIR=" + upd : "URL=" + feed.Url);

        var psi = new ProcessStartInfo("mono", $"\"{app}/AtlasDecompiler.exe\"") { UseShellExecute = false, WorkingDirectory = app };
        // The repository's stubs folder goes first on PATH, so its tools are found before any
        // others of the same name.
        psi.EnvironmentVariables["PATH"] = Path.Combine(DumpFixture.Repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using var first = Process.Start(psi)!;
        try
        {
            Assert.True(first.WaitForExit(90000), "the program did not exit for the update");
            // The installer writes its whole line in one append, so a trailing newline shows the
            // record is complete.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(record) && File.ReadAllText(record).EndsWith("\n"), 30000), "the installer did not run");
            // The installer must receive exactly the three silent-install switches.
            Assert.Equal("/VERYSILENT /NORESTART /SUPPRESSMSGBOXES", File.ReadAllText(record).Trim());
            // pgrep matches a command line that starts with mono and the app copy's path, which
            // finds the relaunched program.
            Assert.True(SpinWait.SpinUntil(() => Sh($"pgrep -f \"^mono {app}/AtlasDecompiler.exe\" || true").Trim() != "", 30000),
                "the relaunch did not start the program again");
        }
        finally
        {
            if (!first.HasExited) first.Kill();
            // pkill also ends the relaunched copies, which are separate processes from first.
            Sh($"pkill -f \"{app}/AtlasDecompiler.exe\" || true");
        }
    }
}
