using System.Net.Http;
using Newtonsoft.Json;

namespace DraftManager.Services;

public sealed class FastEdiUpdateInfo
{
    public int VersionCode { get; set; }
    public string VersionName { get; set; } = string.Empty;
    public string InstallerUrl { get; set; } = string.Empty;

    [JsonIgnore]
    public bool IsNewerThanCurrent => VersionCode > ProductBranding.AppVersionCode;
}

/// <summary>
/// The suite's update: the latest version that the update server announces, and its installer.
/// </summary>
public sealed class FastEdiUpdateService
{
    public const string LatestUrl = "https://fast-edi.example/updates/latest.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Null when the server gives no version; an unreachable server throws.</summary>
    public async Task<FastEdiUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var json = await Http.GetStringAsync(LatestUrl, cancellationToken).ConfigureAwait(false);
        var info = JsonConvert.DeserializeObject<FastEdiUpdateInfo>(json);
        return info is { VersionCode: > 0 } ? info : null;
    }

    /// <summary>The installer in the temp folder; its path.</summary>
    public async Task<string> DownloadInstallerAsync(FastEdiUpdateInfo info, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(Path.GetTempPath(), $"fast-edi-setup-{info.VersionCode}.exe");
        var bytes = await Http.GetByteArrayAsync(info.InstallerUrl, cancellationToken).ConfigureAwait(false);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>The suite's folder: DraftManager runs from its DraftManager subfolder.</summary>
    public static string ResolveFastEdiInstallDir() =>
        Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName
        ?? AppContext.BaseDirectory;
}
