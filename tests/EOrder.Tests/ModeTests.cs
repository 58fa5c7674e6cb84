/*
 * Runs e-order's command-line modes as a separate Mono process on a fresh copy of its build
 * folder. The modes are register, unregister, probe-config, bind and unbind the Print Center, and
 * a launch with a document. Each is checked through its exit code, the log it writes under logs,
 * the Configuration table and the Mono registry files. ConfigValue and DeleteToken read and remove
 * the EIK token row directly, so the register test starts without one. EDeliveryTests reuses
 * Entry.
 */
using MySqlConnector;
using Xunit;

namespace EOrder.Tests;

/// <summary>e-order's modes, run as the Print Center or an installer runs them: the exe with /quiet.</summary>
public class ModeTests
{
    private const string Exe = "e-order.exe";
    private const string Project = "002_EOrder";
    private readonly string _dir = TestEnv.CopyOfExe(Project);
    private readonly string _config = TestEnv.PrintCenterConfigCopy();

    /// <summary>
    /// Returns null when no row has the key or when its value is not a string.
    /// </summary>
    private static string? ConfigValue(string key)
    {
        using var conn = new MySqlConnection(TestEnv.ConnectionString);
        conn.Open();
        using var cmd = new MySqlCommand("SELECT `Value` FROM Configuration WHERE `Key` = @k", conn);
        cmd.Parameters.AddWithValue("@k", key);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Removing the row lets the register test show that /register creates the token.
    /// </summary>
    private static void DeleteToken()
    {
        using var conn = new MySqlConnection(TestEnv.ConnectionString);
        conn.Open();
        using var cmd = new MySqlCommand("DELETE FROM Configuration WHERE `Key` = @k", conn);
        cmd.Parameters.AddWithValue("@k", MicroinvestConfiguration.EikTokenKey);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The entry as the exe left it. Mono keeps the registry in files and caches it per process, so
    /// the file is read rather than this process's view.
    /// </summary>
    internal static string? Entry(string name)
    {
        // The path is $HOME/.mono/registry/CurrentUser, then ProgramsKey in lower case with
        // backslashes turned into slashes, then the name, then values.xml. For example,
        // "Software\A" becomes "software/a".
        string file = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".mono", "registry", "CurrentUser",
            MicroinvestRegistry.ProgramsKey.ToLowerInvariant().Replace('\\', '/'), name, "values.xml");
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    [Fact]
    public void Register_writes_the_entry_and_ensures_the_token_once_then_unregister_removes_it()
    {
        DeleteToken();
        // Both /register /quiet and --register -q forms are accepted.
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/register", "/quiet"));
        Assert.Contains(Path.Combine(_dir, Exe), Entry("e-order"));
        string? token = ConfigValue(MicroinvestConfiguration.EikTokenKey);
        Assert.False(string.IsNullOrWhiteSpace(token));

        // A second registration keeps the token that the licence server may already know.
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "--register", "-q"));
        Assert.Equal(token, ConfigValue(MicroinvestConfiguration.EikTokenKey));

        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/unregister", "/quiet"));
        Assert.Null(Entry("e-order"));
        // Nothing left to remove is no failure.
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/unregister", "/quiet"));
    }

    [Fact]
    public void Register_without_a_database_still_succeeds()
    {
        // The missing config and the dead override leave no database, yet the registry entry is
        // still written and the exit code is 0.
        Assert.Equal(0, TestEnv.Run(_dir, Exe, Path.Combine(_dir, "missing.config"), TestEnv.DeadConnectionString, "/register", "/quiet"));
        Assert.NotNull(Entry("e-order"));
    }

    [Fact]
    public void ProbeConfig_logs_the_trace_and_the_working_connection()
    {
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/probe-config", "/quiet"));
        string log = File.ReadAllText(Path.Combine(_dir, "logs", "probe-config.log"));
        Assert.Contains("SQL настройки: няма записани.", log);
        Assert.Contains("App.config на Диспечера: разчетен", log);
        // The OK line must match the test connection's Describe text exactly, so it proves the
        // config copy's connection was the one used.
        Assert.Contains("OK: " + SqlSettings.FromConnectionString(TestEnv.ConnectionString).Describe(), log);
    }

    [Fact]
    public void ProbeConfig_fails_with_no_reachable_database()
    {
        // No source connects, so the exit code is 1 and no OK line is logged.
        Assert.Equal(1, TestEnv.Run(_dir, Exe, Path.Combine(_dir, "missing.config"), TestEnv.DeadConnectionString, "/probe-config", "/quiet"));
        string log = File.ReadAllText(Path.Combine(_dir, "logs", "probe-config.log"));
        Assert.Contains("не е намерен", log);
        Assert.Contains("Няма работеща SQL връзка.", log);
        Assert.DoesNotContain("OK: ", log);
    }

    [Fact]
    public void BindPrintCenter_adds_and_unbind_removes_the_program()
    {
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/bind-print-center", "/quiet"));
        string bound = File.ReadAllText(_config);
        Assert.Contains("name=\"e-order\"", bound);
        Assert.Contains("arguments=\"{Acct} {OperType} &quot;{Printer}&quot; {Copies} {EntryID}\"", bound);
        Assert.Contains("ok=True", File.ReadAllText(Path.Combine(_dir, "logs", "bind-print-center.log")));

        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/unbind-print-center", "/quiet"));
        Assert.DoesNotContain("e-order", File.ReadAllText(_config));
    }

    [Fact]
    public void BindPrintCenter_fails_without_the_config()
    {
        string missing = Path.Combine(_dir, "missing.config");
        // Without the config, binding and unbinding both exit 1.
        Assert.Equal(1, TestEnv.Run(_dir, Exe, missing, null, "/bind-print-center", "/quiet"));
        Assert.Contains("не е намерена", File.ReadAllText(Path.Combine(_dir, "logs", "bind-print-center.log")));
        Assert.Equal(1, TestEnv.Run(_dir, Exe, missing, null, "/unbind-print-center", "/quiet"));
    }

    private string IntakeLog()
    {
        var logs = Directory.GetFiles(Path.Combine(_dir, "logs"), "intake_*.log");
        // Assert.Single fails on zero or several intake logs; the fresh folder means only this
        // run's log can be there.
        return File.ReadAllText(Assert.Single(logs));
    }

    [Fact]
    public void Launch_with_an_order_logs_it_and_the_licence_refusal()
    {
        // Document 1001, oper type 12, quoted printer, 1 copy, EntryID 5. The log lists the
        // arguments by index, the printer being [2].
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "1001", "12", "\"Printer\"", "1", "5"));
        string log = IntakeLog();
        Assert.Contains("[2] \"Printer\"", log);
        Assert.Contains("EntryID    : 5", log);
        // The connection came from the Print Center config, since the folder has no saved settings
        // and the override is empty.
        Assert.Contains("Връзка (App.config на Диспечера)", log);
        Assert.Contains("Заявка за доставка № 1001  (OperType 12)", log);
        Assert.Contains("Кафе на зърна 1 кг", log);
        // The licence address doesn't resolve here, so the check refuses and nothing is sent.
        Assert.Contains("Изпращане: Не може да се провери лицензът", log);
    }

    [Fact]
    public void Launch_with_an_unknown_acct_says_not_found()
    {
        // Flags alone are enough for a launch. An unknown document still exits 0, logging that
        // nothing was found and nothing was sent.
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "--acct=99999", "--oper=12"));
        string log = IntakeLog();
        Assert.Contains("Заявката за доставка не е намерена", log);
        Assert.Contains("Документът не е намерен в базата. Нищо не е изпратено.", log);
    }
}
