using System.Text;
using System.Xml.Linq;
using MySqlConnector;

namespace EOrder;

internal sealed class SqlResolveResult
{
    public bool Ok { get; init; }
    public SqlSettings? Settings { get; init; }
    public string Log { get; init; } = "";
}

/// <summary>
/// Finds a working connection to the ERP's database. The sources are tried in order: the saved
/// „SQL настройки“, the Print Center's App.config, then the environment. The last two are read
/// once per process and read again only when the caller forces it.
/// </summary>
internal static class SqlConnectionResolver
{
    public const string PrintCenterConfigEnvVar = "PRINT_CENTER_CONFIG";
    public const string ConnectionEnvVar = "ERP_SQL_CONNECTION";
    public const string DefaultPrintCenterConfigPath =
        @"C:\Program Files (x86)\Microinvest\Print Center\PrintCenter.exe.config";

    /// <summary>
    /// Null means not read yet. A failed read is cached too, as null settings together with its
    /// log.
    /// </summary>
    private static (SqlSettings? Settings, string Log)? _printCenter;
    private static (SqlSettings? Settings, string Log)? _environment;

    public static string PrintCenterConfigPath
    {
        get
        {
            string? fromEnv = Environment.GetEnvironmentVariable(PrintCenterConfigEnvVar);
            // A non-blank environment variable overrides the default path.
            return string.IsNullOrWhiteSpace(fromEnv) ? DefaultPrintCenterConfigPath : fromEnv!.Trim();
        }
    }

    public static SqlResolveResult Resolve(bool forcePrintCenterRefresh, bool forceEnvRefresh)
    {
        var log = new StringBuilder();
        log.AppendLine("--- SQL връзка ---");

        // The saved settings are read again on every call; they are never cached.
        SqlSettings? saved = SqlSettings.Load();
        log.AppendLine(saved is null
            ? "SQL настройки: няма записани."
            : "SQL настройки: " + saved.Describe());

        if (_printCenter is null || forcePrintCenterRefresh)
            _printCenter = ReadPrintCenterConfig();
        log.AppendLine(_printCenter.Value.Log);

        if (_environment is null || forceEnvRefresh)
            _environment = ReadEnvironment();
        log.AppendLine(_environment.Value.Log);

        (string Source, SqlSettings? Settings)[] candidates =
        {
            ("SQL настройки", saved),
            ("App.config на Диспечера", _printCenter.Value.Settings),
            ("променлива " + ConnectionEnvVar, _environment.Value.Settings),
        };

        // The first candidate that opens wins, so saved settings take precedence over the other
        // two sources.
        foreach (var (source, settings) in candidates)
        {
            if (settings is null)
                continue;

            // Each candidate opens a real connection, so a dead server costs its full connect
            // timeout before the next one is tried.
            if (TryOpen(settings, out string error))
            {
                log.AppendLine($"Връзка ({source}): {settings.Describe()} — успешна.");
                return new SqlResolveResult { Ok = true, Settings = settings, Log = log.ToString() };
            }

            log.AppendLine($"Връзка ({source}): {settings.Describe()} — грешка: {error}");
        }

        log.AppendLine("Няма работеща SQL връзка.");
        return new SqlResolveResult { Ok = false, Log = log.ToString() };
    }

    private static bool TryOpen(SqlSettings settings, out string error)
    {
        try
        {
            // The connection exists only to test the settings and is closed straight away.
            using var conn = new MySqlConnection(settings.ConnectionString);
            conn.Open();
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>The first connection string in the Print Center's App.config.</summary>
    private static (SqlSettings?, string) ReadPrintCenterConfig()
    {
        string path = PrintCenterConfigPath;
        try
        {
            if (!File.Exists(path))
                return (null, "App.config на Диспечера: не е намерен (" + path + ").");

            // Only the first non-blank connectionString under connectionStrings/add is used.
            string? cs = XDocument.Load(path).Root?
                .Element("connectionStrings")?
                .Elements("add")
                .Select(e => (string?)e.Attribute("connectionString"))
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
            // If FromConnectionString throws, the catch below logs it and returns no settings.
            return cs is null
                ? (null, "App.config на Диспечера: няма connectionString (" + path + ").")
                : (SqlSettings.FromConnectionString(cs), "App.config на Диспечера: разчетен (" + path + ").");
        }
        catch (Exception ex)
        {
            return (null, "App.config на Диспечера: не се разчита — " + ex.Message);
        }
    }

    private static (SqlSettings?, string) ReadEnvironment()
    {
        string? cs = Environment.GetEnvironmentVariable(ConnectionEnvVar);
        if (string.IsNullOrWhiteSpace(cs))
            return (null, $"Променлива {ConnectionEnvVar}: не е зададена.");

        try
        {
            return (SqlSettings.FromConnectionString(cs!), $"Променлива {ConnectionEnvVar}: разчетена.");
        }
        catch (Exception ex)
        {
            return (null, $"Променлива {ConnectionEnvVar}: невалидна — {ex.Message}");
        }
    }
}
