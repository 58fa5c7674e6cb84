using DraftManager.Models;

namespace DraftManager.Services;

/// <summary>
/// Names for the ids on the board, from the Manager's partners, objects and users. An id it doesn't
/// know gives null, so the caller shows DraftDisplayFormatter.FallbackId.
/// </summary>
public sealed class DraftReferenceCache
{
    private Dictionary<int, string> _partners = new();
    private Dictionary<int, string> _objects = new();
    private Dictionary<int, string> _operators = new();

    /// <summary>Replaces what it knows; a list the Manager didn't give leaves the old names.</summary>
    public async Task RefreshAsync(AppSettings settings, ManagerApiClient api, CancellationToken cancellationToken = default)
    {
        var partners = await api.FetchPartnersReferenceAsync(settings, cancellationToken).ConfigureAwait(false);
        var objects = await api.FetchObjectsReferenceAsync(settings, cancellationToken).ConfigureAwait(false);
        var users = await api.FetchUsersAsync(settings, cancellationToken).ConfigureAwait(false);
        if (partners.Count > 0)
            _partners = ToMap(partners.Select(p => (p.Id, p.Name)));
        if (objects.Count > 0)
            _objects = ToMap(objects.Select(o => (o.Id, o.Name)));
        if (users.Count > 0)
            _operators = ToMap(users.Select(u => (u.Id, u.Name)));
    }

    public string? PartnerDisplay(int id) => _partners.GetValueOrDefault(id);

    public string? ObjectDisplay(int id) => _objects.GetValueOrDefault(id);

    public string? OperatorDisplay(int id) => _operators.GetValueOrDefault(id);

    private static Dictionary<int, string> ToMap(IEnumerable<(int Id, string Name)> rows) =>
        rows.Where(r => r.Id > 0 && !string.IsNullOrWhiteSpace(r.Name))
            .GroupBy(r => r.Id)
            .ToDictionary(g => g.Key, g => g.First().Name.Trim());
}

public static class DraftDisplayFormatter
{
    /// <summary>"#17" for an id with no name; "—" when there is no id.</summary>
    public static string FallbackId(int id) => id > 0 ? "#" + id : "—";
}
