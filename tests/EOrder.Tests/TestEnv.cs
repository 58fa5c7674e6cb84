using System.Diagnostics;
using EdiSuite.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EOrder.Tests;

/// <summary>
/// Runs of an exe in a copy of its build folder, so that its logs and settings start empty.
/// </summary>
internal static class TestEnv
{
    public const string ConnectionString = TestSupport.ConnectionString;
    public const string DeadConnectionString = "Server=127.0.0.1;Port=1;Database=erp;User ID=erp;Password=erp;Connection Timeout=2";

    /// <summary>A fresh copy of the Print Center's sample config.</summary>
    public static string PrintCenterConfigCopy()
    {
        string path = Path.Combine(TestSupport.TempDir(), "PrintCenter.exe.config");
        File.Copy(Path.Combine(TestSupport.Root, "stubs", "PrintCenter.exe.config"), path);
        return path;
    }

    /// <summary>A copy of the exe's build folder; the exe writes its files beside itself.</summary>
    public static string CopyOfExe(string project)
    {
        string dir = TestSupport.TempDir();
        foreach (string f in Directory.GetFiles(Path.Combine(TestSupport.Root, project, "bin", TestSupport.Configuration, "net48")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        return dir;
    }

    /// <summary>Starts the exe under Mono.</summary>
    public static Process Start(string dir, string exe, string printCenterConfig, string? sqlEnv, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, exe) + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            WorkingDirectory = dir,
        };
        psi.EnvironmentVariables["PRINT_CENTER_CONFIG"] = printCenterConfig;
        psi.EnvironmentVariables["ERP_SQL_CONNECTION"] = sqlEnv ?? "";
        return Process.Start(psi)!;
    }

    /// <summary>Runs the exe and waits for it to end; returns its exit code.</summary>
    public static int Run(string dir, string exe, string printCenterConfig, string? sqlEnv, params string[] args)
    {
        using var p = Start(dir, exe, printCenterConfig, sqlEnv, args);
        Assert.True(p.WaitForExit(90_000), exe + " did not end");
        return p.ExitCode;
    }
}
