using System.Text.Json;
using MySqlConnector;

namespace EOrder;

/// <summary>
/// The connection to the ERP's database that the user saved in „SQL настройки“. The file lives
/// beside the executable; with no file, LoadOrNew gives the defaults for a local server.
/// </summary>
internal sealed class SqlSettings
{
    public string Server { get; set; } = "127.0.0.1";
    public uint Port { get; set; } = 3306;
    public string Database { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";

    public static string FilePath => Path.Combine(AppPaths.BaseDir, "sql-settings.json");

    public string ConnectionString => new MySqlConnectionStringBuilder
    {
        Server = Server,
        Port = Port,
        Database = Database,
        UserID = UserId,
        Password = Password,
        ConnectionTimeout = 5,
    }.ConnectionString;

    public string Describe() => $"{Server}:{Port} / {Database} (потребител {UserId})";

    /// <summary>Null when nothing was saved or the file can't be read.</summary>
    public static SqlSettings? Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<SqlSettings>(File.ReadAllText(FilePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static SqlSettings LoadOrNew() => Load() ?? new SqlSettings();

    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Reads a connection string such as the Print Center's or the environment's.</summary>
    public static SqlSettings FromConnectionString(string connectionString)
    {
        var b = new MySqlConnectionStringBuilder(connectionString);
        return new SqlSettings
        {
            Server = b.Server,
            Port = b.Port,
            Database = b.Database,
            UserId = b.UserID,
            Password = b.Password,
        };
    }
}
