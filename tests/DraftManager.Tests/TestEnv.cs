using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DraftManager.Models;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraftManager.Tests;

/// <summary>The stand-in database, the stand-in servers started as processes, and temp folders.</summary>
internal static class TestEnv
{
    public const string ConnectionString = "Server=127.0.0.1;Port=3306;Database=erp;User ID=erp;Password=erp";
    public const string ManagerToken = "manager-test-token";

    public static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "EdiSuite.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("solution root not found");
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "edi-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static void Sql(string sql, params object[] values)
    {
        using var conn = new MySqlConnection(ConnectionString);
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        for (var i = 0; i < values.Length; i++)
            cmd.Parameters.AddWithValue("@p" + i, values[i]);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Starts a stand-in from stubs/ and waits until it listens.</summary>
    public static Process StartStub(string name, int port, params string[] extra)
    {
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(Root, "stubs", "bin", config, "net10.0", "Stubs.dll");
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in new[] { dll, name, port.ToString() }.Concat(extra))
            psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        Assert.Contains("listening", p.StandardOutput.ReadLine() ?? "");
        return p;
    }

    /// <summary>A Manager stand-in over the stand-in database, and settings that point at it.</summary>
    public static (Process Manager, AppSettings Settings) StartManager()
    {
        var port = FreePort();
        var manager = StartStub("manager", port, ConnectionString, ManagerToken);
        var settings = new AppSettings
        {
            ManagerHost = "127.0.0.1",
            ManagerPort = port,
            ManagerApiToken = ManagerToken,
            SelectedObjectId = 1,
            SelectedUserId = 2,
        };
        return (manager, settings);
    }
}
