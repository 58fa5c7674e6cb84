using System.Text.Json;

namespace EOrder;

/// <summary>
/// The program's own settings beside its executable: the platform's address, which e-delivery's
/// settings form edits.
/// </summary>
internal sealed class AppSettings
{
    public const string DefaultPlatformBaseUrl = "https://nortetra.example";

    public string PlatformBaseUrl { get; set; } = DefaultPlatformBaseUrl;

    public static string FilePath => Path.Combine(AppPaths.BaseDir, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings LoadOrNew()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            // defaults below
        }

        return new AppSettings();
    }

    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
