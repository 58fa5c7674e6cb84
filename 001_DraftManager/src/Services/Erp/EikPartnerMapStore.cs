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
            if (!File.Exists(FilePath))
                return 0;
            var entries = JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(FilePath)) ?? new List<Entry>();
            return entries.LastOrDefault(e =>
                       string.Equals(MicroinvestDraftAdapter.NormalizeBulstat(e.Eik), eik, StringComparison.Ordinal)
                       && string.Equals(e.TenantKey ?? "", tenantKey ?? "", StringComparison.OrdinalIgnoreCase))
                   ?.PartnerId ?? 0;
        }
        catch
        {
            return 0;
        }
    }
}
