using System.Diagnostics;
using System.Net.Sockets;

namespace AtlasDecompiler.Tests;

/// <summary>Starts stubs/ai_server.py on 127.0.0.1:8095 for a test class and ends it after.</summary>
public sealed class AiServerFixture : IDisposable
{
    private readonly Process _server;

    public AiServerFixture()
    {
        _server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(DumpFixture.Repo, "stubs", "ai_server.py") + "\"") { UseShellExecute = false })!;
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try { using var c = new TcpClient("127.0.0.1", 8095); return true; }
            catch (SocketException) { Thread.Sleep(50); return false; }
        }, 10000), "ai_server.py did not start");
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already ended, and that case
        // is ignored.
        try { _server.Kill(); _server.WaitForExit(); } catch (InvalidOperationException) { }
    }
}
