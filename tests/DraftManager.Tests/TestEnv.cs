/*
 * Helpers for the DraftManager tests against the shared MySQL test database. Sql opens a fresh
 * connection for each statement it runs. StartManager launches the "manager" stub on a free port,
 * passing it the connection string and ManagerToken. It returns the process together with
 * AppSettings aimed at that stub. The assembly attribute makes the tests run one at a time.
 */
using System.Diagnostics;
using DraftManager.Models;
using EdiSuite.Tests;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraftManager.Tests;

/// <summary>The stand-in database, and a Manager stand-in with settings that point at it.</summary>
internal static class TestEnv
{
    public const string ManagerToken = "manager-test-token";

    public static void Sql(string sql, params object[] values)
    {
        using var conn = new MySqlConnection(TestSupport.ConnectionString);
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        // Each value binds to @p plus its index, so the SQL must name its parameters @p0, @p1 and
        // so on, in the order the values are passed.
        for (var i = 0; i < values.Length; i++)
            cmd.Parameters.AddWithValue("@p" + i, values[i]);
        cmd.ExecuteNonQuery();
    }

    public static (Process Manager, AppSettings Settings) StartManager()
    {
        var port = TestSupport.FreePort();
        var manager = TestSupport.StartStub("manager", port, TestSupport.ConnectionString, ManagerToken);
        // The API token is the same ManagerToken the stub was started with.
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
