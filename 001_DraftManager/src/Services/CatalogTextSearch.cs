namespace DraftManager.Services;

/// <summary>Search as the operator types it: every word must be found in one of a row's fields.</summary>
public static class CatalogTextSearch
{
    public static IReadOnlyList<string> Tokens(string text) =>
        (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static bool AnyContains(IEnumerable<string?> fields, string token) =>
        fields.Any(f => !string.IsNullOrEmpty(f) && f.Contains(token, StringComparison.CurrentCultureIgnoreCase));
}
