using Newtonsoft.Json;

namespace DraftManager.Services.Erp;

/// <summary>
/// The partner that the operator chose for a seller's EIK when several partners share it, kept in a
/// JSON file beside the executable. One entry per EIK and seller (tenant key).
/// </summary>
public static class EikPartnerMapStore
{
    public sealed class Entry
    {
        public string Eik { get; set; } = string.Empty;
        public string? TenantKey { get; set; }
        public int PartnerId { get; set; }
    }

    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "eik-partner-map.json");

    /// <summary>The remembered partner id, or 0 when there is none or the file can't be read.</summary>
    public static int TryGet(string eik, string? tenantKey)
    {
        try
        {
            return Load().LastOrDefault(e => Matches(e, eik, tenantKey))?.PartnerId ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Remembers the operator's choice for that EIK and seller in place of an earlier one.</summary>
    public static void Remember(string? eik, string? tenantKey, int partnerId)
    {
        var want = MicroinvestDraftAdapter.NormalizeBulstat(eik);
        var entries = Load();
        entries.RemoveAll(e => Matches(e, want, tenantKey));
        entries.Add(new Entry { Eik = want, TenantKey = tenantKey, PartnerId = partnerId });
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(entries, Formatting.Indented));
    }

    private static List<Entry> Load() =>
        File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(FilePath)) ?? new List<Entry>()
            : new List<Entry>();

    private static bool Matches(Entry e, string eik, string? tenantKey) =>
        string.Equals(MicroinvestDraftAdapter.NormalizeBulstat(e.Eik), eik, StringComparison.Ordinal)
        && string.Equals(e.TenantKey ?? "", tenantKey ?? "", StringComparison.OrdinalIgnoreCase);
}
