using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EOrder.Tests;

/// <summary>
/// Paths of the built programs, the stand-in database, and runs of an exe in a copy of its build
/// folder, so that its logs and settings start empty.
/// </summary>
internal static class TestEnv
{
    public const string ConnectionString = "Server=127.0.0.1;Port=3306;Database=erp;User ID=erp;Password=erp";
    public const string DeadConnectionString = "Server=127.0.0.1;Port=1;Database=erp;User ID=erp;Password=erp;Connection Timeout=2";

    public static readonly string Root = FindRoot();
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public static string ExeDir(string project) => Path.Combine(Root, project, "bin", Configuration, "net48");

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

    /// <summary>A fresh copy of the Print Center's sample config.</summary>
    public static string PrintCenterConfigCopy()
    {
        string path = Path.Combine(TempDir(), "PrintCenter.exe.config");
        File.Copy(Path.Combine(Root, "stubs", "PrintCenter.exe.config"), path);
        return path;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A copy of the exe's build folder; the exe writes its files beside itself.</summary>
    public static string CopyOfExe(string project)
    {
        string dir = TempDir();
        foreach (string f in Directory.GetFiles(ExeDir(project)))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        return dir;
    }

    /// <summary>Runs the exe under Mono and waits for it to end; returns its exit code.</summary>
    public static int Run(string dir, string exe, string printCenterConfig, string? sqlEnv, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, exe) + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            WorkingDirectory = dir,
        };
        psi.EnvironmentVariables["PRINT_CENTER_CONFIG"] = printCenterConfig;
        psi.EnvironmentVariables["ERP_SQL_CONNECTION"] = sqlEnv ?? "";
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(90_000), exe + " did not end");
        return p.ExitCode;
    }

    /// <summary>Starts a stand-in from stubs/ and waits until it listens.</summary>
    public static Process StartStub(string name, int port, params string[] extra)
    {
        string dll = Path.Combine(Root, "stubs", "bin", Configuration, "net10.0", "Stubs.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" {name} {port} " + string.Join(" ", extra.Select(e => "\"" + e + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        var p = Process.Start(psi)!;
        string? first = p.StandardOutput.ReadLine();
        Assert.Contains("listening", first ?? "");
        return p;
    }
}
