using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EdiSuite.Tests;

/// <summary>What both test projects need: the solution's root, temp folders, free ports, the stand-ins.</summary>
internal static class TestSupport
{
    public const string ConnectionString = "Server=127.0.0.1;Port=3306;Database=erp;User ID=erp;Password=erp";

    public static readonly string Root = FindRoot();

    /// <summary>The build configuration that the tests themselves were built in.</summary>
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "EdiSuite.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("solution root not found");
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "edi-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Starts a stand-in from stubs/ and waits until it listens.</summary>
    public static Process StartStub(string name, int port, params string[] extra)
    {
        string dll = Path.Combine(Root, "stubs", "bin", Configuration, "net10.0", "Stubs.dll");
        var args = new[] { dll, name, port.ToString() }.Concat(extra).Select(a => "\"" + a + "\"");
        var p = Process.Start(new ProcessStartInfo("dotnet", string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true })!;
        Assert.Contains("listening", p.StandardOutput.ReadLine() ?? "");
        return p;
    }

    /// <summary>Waits for the intake log of an exe that keeps its window open; its text.</summary>
    public static string WaitForIntakeLog(string exeDir, Process process)
    {
        string logs = Path.Combine(exeDir, "logs");
        var deadline = DateTime.Now.AddSeconds(60);
        while (!(Directory.Exists(logs) && Directory.GetFiles(logs, "intake_*.log").Length > 0) && DateTime.Now < deadline)
            Thread.Sleep(200);
        Thread.Sleep(1000);
        Assert.False(process.HasExited, "the window should stay open");
        return File.ReadAllText(Directory.GetFiles(logs, "intake_*.log").Single());
    }
}
