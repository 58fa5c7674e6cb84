/*
 * Holds the application's settings and persists them as indented JSON in a file beside the
 * executable. Load reads the file, tolerates members whose setter fails, repairs out-of-range
 * values and then writes the result straight back through Save. Each secret has a plain property
 * that JSON ignores and a companion *Stored property. The companion carries the original JSON key
 * and passes the value through DpapiProtect on write and on read. The static
 * UseEmbeddedPlatformUrl flag changes how every instance reports and stores the platform address.
 * Clone copies an instance through its plain properties, so secrets are not re-protected during
 * the copy.
 */
using System;
using System.IO;
using DraftManager.Services;
using Newtonsoft.Json;

namespace DraftManager.Models;

/// <summary>
/// Instances are mutable and shared by reference. The ERP adapter, for example, sets
/// SelectedObjectId on the instance it is given and then calls Save. A caller that wants a copy
/// those changes won't touch uses Clone.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Returned whenever UseEmbeddedPlatformUrl is set, and also used as the initial value of the
    /// override field. A fresh instance therefore reports this address even with the flag off,
    /// until an override is loaded or set. The flag below is static, so Json.NET does not write it
    /// to the settings file and it applies to every instance at once.
    /// </summary>
    public const string EmbeddedPlatformBaseUrl = "https://nortetra.example";

    /// <summary>
    /// Вграден клиент: ползва фиксирания адрес на платформата.
    /// </summary>
    public static bool UseEmbeddedPlatformUrl { get; set; }

    /// <summary>
    /// These are the per-kind watch folders. FolderFor maps a DraftKind to one of them, and
    /// ApplySerializationFolders sets all five to the same directory.
    /// </summary>
    public string DeliveryFolder { get; set; } = string.Empty;

    public string SaleFolder { get; set; } = string.Empty;

    public string RevisionFolder { get; set; } = string.Empty;

    public string OrderFolder { get; set; } = string.Empty;

    public string WriteOutFolder { get; set; } = string.Empty;

    /// <summary>
    /// Value is in milliseconds. Load replaces a non-positive value, and also the exact values 2000
    /// and 5000, with this 10-second default.
    /// </summary>
    public int PollIntervalMs { get; set; } = 10_000;

    /// <summary>
    /// Value is in milliseconds. Load replaces only non-positive values with this 5-minute default.
    /// </summary>
    public int PlatformPollIntervalMs { get; set; } = 300_000;

    /// <summary>Show OS balloon when a new draft appears in the board.</summary>
    public bool TrayNotifyNewDrafts { get; set; }

    public string ManagerHost { get; set; } = "127.0.0.1";

    /// <summary>
    /// Load resets a non-positive port to this default. An upper bound is not checked here.
    /// </summary>
    public int ManagerPort { get; set; } = 18701;

    /// <summary>
    /// The plain setter turns null into an empty string before storing it here. The JSON value
    /// reaches this field only through ManagerApiTokenStored.
    /// </summary>
    private string _managerApiToken = string.Empty;

    /// <summary>Не се сериализира с plain JSON — DPAPI чрез <see cref="ManagerApiTokenStored" />.</summary>
    [JsonIgnore]
    public string ManagerApiToken
    {
        get => _managerApiToken;
        set => _managerApiToken = value ?? string.Empty;
    }

    /// <summary>
    /// Serialized under the plain property's name, so the file key stays ManagerApiToken. Json.NET
    /// calls this getter on Save and this setter on Load. The same pattern repeats for each *Stored
    /// property below.
    /// </summary>
    [JsonProperty("ManagerApiToken")]
    public string ManagerApiTokenStored
    {
        get => DpapiProtect.Protect(_managerApiToken);
        set => _managerApiToken = DpapiProtect.Unprotect(value);
    }

    /// <summary>
    /// Load restores this default when the file holds a blank or whitespace value.
    /// </summary>
    public string SerializationRoot { get; set; } = @"C:\ProgramData\Microinvest\Warehouse Pro\Serialization";

    public string ManagerDraftsRoot { get; set; } = string.Empty;

    public string DatabaseName { get; set; } = string.Empty;

    public int SelectedUserId { get; set; }

    public int SelectedUserCode { get; set; }

    public string SelectedUserName { get; set; } = string.Empty;

    public int SelectedObjectId { get; set; }

    public string SelectedObjectName { get; set; } = string.Empty;

    public string TargetSoftwareId { get; set; } = "microinvest";

    public bool AutoCommitOrders { get; set; }

    public bool PlatformInboxEnabled { get; set; }

    public bool MetroImportEnabled { get; set; }

    public string MetroEmail { get; set; } = string.Empty;

    private string _metroPassword = string.Empty;

    /// <summary>Не се сериализира с plain JSON — DPAPI чрез <see cref="MetroPasswordStored" />.</summary>
    [JsonIgnore]
    public string MetroPassword
    {
        get => _metroPassword;
        set => _metroPassword = value ?? string.Empty;
    }

    [JsonProperty("MetroPassword")]
    public string MetroPasswordStored
    {
        get => DpapiProtect.Protect(_metroPassword);
        set => _metroPassword = DpapiProtect.Unprotect(value);
    }

    private string _metroAccessToken = string.Empty;

    [JsonIgnore]
    public string MetroAccessToken
    {
        get => _metroAccessToken;
        set => _metroAccessToken = value ?? string.Empty;
    }

    [JsonProperty("MetroAccessToken")]
    public string MetroAccessTokenStored
    {
        get => DpapiProtect.Protect(_metroAccessToken);
        set => _metroAccessToken = DpapiProtect.Unprotect(value);
    }

    private string _metroIdToken = string.Empty;

    [JsonIgnore]
    public string MetroIdToken
    {
        get => _metroIdToken;
        set => _metroIdToken = value ?? string.Empty;
    }

    [JsonProperty("MetroIdToken")]
    public string MetroIdTokenStored
    {
        get => DpapiProtect.Protect(_metroIdToken);
        set => _metroIdToken = DpapiProtect.Unprotect(value);
    }

    /// <summary>Кога изтича кешираният access токен (UTC).</summary>
    public DateTime MetroTokenExpiresUtc { get; set; }

    public string MetroCdmAccountId { get; set; } = string.Empty;

    /// <summary>
    /// Holds the raw override as loaded or set, before trimming. PlatformBaseUrl normalizes it each
    /// time it is read.
    /// </summary>
    private string _platformBaseUrlOverride = EmbeddedPlatformBaseUrl;
    private string _platformApiKey = string.Empty;
    private string _platformRegistrationKey = string.Empty;

    [JsonIgnore]
    public string PlatformBaseUrl
    {
        get
        {
            // With the embedded flag on, the stored override is ignored entirely.
            if (UseEmbeddedPlatformUrl)
                return EmbeddedPlatformBaseUrl.TrimEnd('/');
            // Surrounding spaces and trailing slashes are removed, so " x/api// " becomes "x/api".
            // A null or blank override falls through to the local default below.
            var url = (_platformBaseUrlOverride ?? "").Trim().TrimEnd('/');
            return url.Length > 0 ? url : "http://localhost:5088";
        }
        set
        {
            // In embedded mode, assignments through this property are dropped, so the fixed
            // address cannot be replaced this way. PlatformBaseUrlOverride's setter, which Load
            // uses, still stores the value.
            if (!UseEmbeddedPlatformUrl)
                _platformBaseUrlOverride = value ?? string.Empty;
        }
    }

    [JsonProperty("PlatformBaseUrl")]
    public string PlatformBaseUrlOverride
    {
        // Writes an empty value in embedded mode, so the file keeps no override. A later run
        // without the flag reads "", trims it to length 0 and falls back to the local default.
        get => UseEmbeddedPlatformUrl ? "" : _platformBaseUrlOverride ?? "";
        set => _platformBaseUrlOverride = value ?? string.Empty;
    }

    [JsonIgnore]
    public string PlatformApiKey
    {
        get => _platformApiKey;
        set => _platformApiKey = value ?? string.Empty;
    }

    [JsonProperty("PlatformApiKey")]
    public string PlatformApiKeyStored
    {
        get => DpapiProtect.Protect(_platformApiKey);
        set => _platformApiKey = DpapiProtect.Unprotect(value);
    }

    [JsonIgnore]
    public string PlatformRegistrationKey
    {
        get => _platformRegistrationKey;
        set => _platformRegistrationKey = value ?? string.Empty;
    }

    [JsonProperty("PlatformRegistrationKey")]
    public string PlatformRegistrationKeyStored
    {
        get => DpapiProtect.Protect(_platformRegistrationKey);
        set => _platformRegistrationKey = DpapiProtect.Unprotect(value);
    }

    public string PlatformPartnerKey { get; set; } = string.Empty;

    public string PlatformInstallId { get; set; } = string.Empty;

    public string PlatformEikBound { get; set; } = string.Empty;

    public string LicenseStatusMessage { get; set; } = string.Empty;

    public bool LicenseValid { get; set; }

    public string CachedEikBulstat { get; set; } = string.Empty;

    /// <summary>
    /// CachedEikValidUntil reads this field with a null fallback, because the Stored setter assigns
    /// Unprotect's result directly.
    /// </summary>
    private string _cachedEikValidUntil = string.Empty;

    [JsonIgnore]
    public string CachedEikValidUntil
    {
        get => _cachedEikValidUntil ?? string.Empty;
        set => _cachedEikValidUntil = value ?? string.Empty;
    }

    [JsonProperty("CachedEikValidUntil")]
    public string CachedEikValidUntilStored
    {
        get => DpapiProtect.Protect(_cachedEikValidUntil);
        set => _cachedEikValidUntil = DpapiProtect.Unprotect(value);
    }

    public string LicenseExpiryPromptDismissedDate { get; set; } = string.Empty;

    // --- Видими типове документи ---
    public bool ShowDeliveryPanel { get; set; } = true;
    public bool ShowSalePanel { get; set; } = true;
    public bool ShowRevisionPanel { get; set; } = true;
    public bool ShowOrderPanel { get; set; } = true;
    public bool ShowWriteOutPanel { get; set; } = true;

    /// <summary>
    /// The Show*Panel flags decide which kinds are followed. Any DraftKind not listed, including
    /// values cast from other integers, counts as untracked.
    /// </summary>
    public bool IsKindTracked(DraftKind kind) => kind switch
    {
        DraftKind.Delivery => ShowDeliveryPanel,
        DraftKind.Sale => ShowSalePanel,
        DraftKind.Revision => ShowRevisionPanel,
        DraftKind.Order => ShowOrderPanel,
        DraftKind.WriteOut => ShowWriteOutPanel,
        _ => false
    };

    /// <summary>
    /// An unlisted kind yields an empty string rather than throwing.
    /// </summary>
    public string FolderFor(DraftKind kind) => kind switch
    {
        DraftKind.Delivery => DeliveryFolder,
        DraftKind.Sale => SaleFolder,
        DraftKind.Revision => RevisionFolder,
        DraftKind.Order => OrderFolder,
        DraftKind.WriteOut => WriteOutFolder,
        _ => string.Empty
    };

    public string TargetDirectoryDisplay() =>
        MicroinvestPaths.BuildUserTargetDirectory(this);

    /// <summary>
    /// The directory is built from the settings as they are at call time. Later changes to those
    /// settings do not reach the five folders until this is called again.
    /// </summary>
    public void ApplySerializationFolders()
    {
        var dir = MicroinvestPaths.BuildUserTargetDirectory(this);
        DeliveryFolder = dir;
        SaleFolder = dir;
        RevisionFolder = dir;
        OrderFolder = dir;
        WriteOutFolder = dir;
    }

    /// <summary>
    /// Copies go through the plain properties, so secrets are copied as text without a DpapiProtect
    /// round trip; a property left out here keeps its default in the copy. PlatformBaseUrl copies
    /// the normalized address, not the raw override. With the flag off and a blank override, the
    /// clone stores the local default. With the flag on, the setter drops the value and the clone
    /// keeps its initial embedded address.
    /// </summary>
    public AppSettings Clone() => new()
    {
        DeliveryFolder = DeliveryFolder,
        SaleFolder = SaleFolder,
        RevisionFolder = RevisionFolder,
        OrderFolder = OrderFolder,
        WriteOutFolder = WriteOutFolder,
        PollIntervalMs = PollIntervalMs,
        PlatformPollIntervalMs = PlatformPollIntervalMs,
        TrayNotifyNewDrafts = TrayNotifyNewDrafts,
        ManagerHost = ManagerHost,
        ManagerPort = ManagerPort,
        ManagerApiToken = ManagerApiToken,
        SerializationRoot = SerializationRoot,
        ManagerDraftsRoot = ManagerDraftsRoot,
        DatabaseName = DatabaseName,
        SelectedUserId = SelectedUserId,
        SelectedUserCode = SelectedUserCode,
        SelectedUserName = SelectedUserName,
        SelectedObjectId = SelectedObjectId,
        SelectedObjectName = SelectedObjectName,
        TargetSoftwareId = TargetSoftwareId,
        ShowDeliveryPanel = ShowDeliveryPanel,
        ShowSalePanel = ShowSalePanel,
        ShowRevisionPanel = ShowRevisionPanel,
        ShowOrderPanel = ShowOrderPanel,
        ShowWriteOutPanel = ShowWriteOutPanel,
        AutoCommitOrders = AutoCommitOrders,
        PlatformInboxEnabled = PlatformInboxEnabled,
        MetroImportEnabled = MetroImportEnabled,
        MetroEmail = MetroEmail,
        MetroPassword = MetroPassword,
        MetroAccessToken = MetroAccessToken,
        MetroIdToken = MetroIdToken,
        MetroTokenExpiresUtc = MetroTokenExpiresUtc,
        MetroCdmAccountId = MetroCdmAccountId,
        PlatformBaseUrl = UseEmbeddedPlatformUrl ? EmbeddedPlatformBaseUrl : PlatformBaseUrl,
        PlatformApiKey = PlatformApiKey,
        PlatformRegistrationKey = PlatformRegistrationKey,
        PlatformPartnerKey = PlatformPartnerKey,
        PlatformInstallId = PlatformInstallId,
        PlatformEikBound = PlatformEikBound,
        LicenseStatusMessage = LicenseStatusMessage,
        LicenseValid = LicenseValid,
        CachedEikBulstat = CachedEikBulstat,
        CachedEikValidUntil = CachedEikValidUntil,
        LicenseExpiryPromptDismissedDate = LicenseExpiryPromptDismissedDate
    };

    /// <summary>
    /// The file sits in AppContext.BaseDirectory, so Save needs write access to the folder holding
    /// the executable.
    /// </summary>
    private static string SettingsFilePath() =>
        Path.Combine(AppContext.BaseDirectory, "draftmanager.settings.json");

    public static AppSettings Load()
    {
        try
        {
            var path = SettingsFilePath();
            // A missing file yields defaults without creating the file.
            if (!File.Exists(path))
                return new AppSettings();

            var json = File.ReadAllText(path);
            // A value that can't be set, such as a secret protected for another Windows user,
            // stays at its default; the rest of the file is still read.
            var s = JsonConvert.DeserializeObject<AppSettings>(json, new JsonSerializerSettings
            {
                Error = (_, e) => e.ErrorContext.Handled = e.ErrorContext.Error is JsonSerializationException { InnerException: not null }
            }) ?? new AppSettings();
            // Repairs values after deserialization. For example, a stored PollIntervalMs of 5000
            // becomes 10000, while 15000 is kept.
            if (s.PollIntervalMs <= 0 || s.PollIntervalMs == 2000 || s.PollIntervalMs == 5000)
                s.PollIntervalMs = 10_000;
            if (s.PlatformPollIntervalMs <= 0)
                s.PlatformPollIntervalMs = 300_000;
            if (s.ManagerPort <= 0) s.ManagerPort = 18701;
            if (string.IsNullOrWhiteSpace(s.SerializationRoot))
                s.SerializationRoot = @"C:\ProgramData\Microinvest\Warehouse Pro\Serialization";
            if (string.IsNullOrWhiteSpace(s.ManagerHost))
                s.ManagerHost = "127.0.0.1";
            // Writing back persists the repairs and adds any keys the file lacked. It also
            // replaces a secret that failed to load with its protected empty default. If the write
            // fails, the loaded values are still returned and used.
            try { s.Save(); } catch { /* ignore */ }
            return s;
        }
        catch
        {
            // An unreadable or malformed file gives defaults rather than an exception.
            return new AppSettings();
        }
    }

    /// <summary>
    /// Overwrites the whole file with the current serialized values. IO exceptions reach the caller
    /// here, unlike in Load.
    /// </summary>
    public void Save()
    {
        var path = SettingsFilePath();
        var json = JsonConvert.SerializeObject(this, Formatting.Indented);
        File.WriteAllText(path, json);
    }
}
