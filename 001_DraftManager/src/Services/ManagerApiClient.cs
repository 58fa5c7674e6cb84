/*
 * Talks to the Manager service over plain HTTP. Every public call goes through the private
 * SendAsync, which refuses to send without an API token, adds the token as a bearer header and
 * hands the request to JsonHttp.SendAsync. Each call turns the JSON answer into its own result
 * shape, reading absent fields as empty strings, zero or empty lists. A failed call carries the
 * error text instead of data. The row types here are filled by Newtonsoft.Json from the answers'
 * arrays.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using DraftManager.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraftManager.Services;

/// <summary>
/// One good from the catalog answer's "goods" array.
/// </summary>
public sealed class ManagerGoodRow
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Barcode1 { get; set; } = string.Empty;
    public string Barcode2 { get; set; } = string.Empty;
    public string Barcode3 { get; set; } = string.Empty;
    public string Catalog1 { get; set; } = string.Empty;
    public string Catalog2 { get; set; } = string.Empty;
    public string Catalog3 { get; set; } = string.Empty;
    public string Measure { get; set; } = string.Empty;
    /// <summary>
    /// Stays 1 when the answer has no Ratio.
    /// </summary>
    public double Ratio { get; set; } = 1;
    public double PriceOut1 { get; set; }
}

public sealed class PartnerBulstatMatch
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Bulstat { get; set; } = string.Empty;
    /// <summary>
    /// Taken as the partner's discount when the operator picks this match.
    /// </summary>
    public double Discount { get; set; }
}

/// <summary>
/// On failure Ok is false, Error holds the text and Matches is empty.
/// </summary>
public sealed class PartnerLookupResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<PartnerBulstatMatch> Matches { get; init; } = Array.Empty<PartnerBulstatMatch>();
}

/// <summary>A remembered link from a platform seller to one of our partners.</summary>
public sealed class PartnerBridgeRow
{
    public int Id { get; set; }
    public string SellerName { get; set; } = string.Empty;
    public string SellerBulstat { get; set; } = string.Empty;
    public string SellerTenantKey { get; set; } = string.Empty;
    public int SellerLocalPartnerId { get; set; }
}

/// <summary>
/// The Manager service beside the ERP, over HTTP at ManagerHost:ManagerPort with ManagerApiToken.
/// Every call reports failure in its result; none throws for a network or server error.
/// </summary>
public sealed class ManagerApiClient
{
    /// <summary>
    /// Shared by every call, with a 20-second timeout per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<(bool Ok, string Company, string Eik, string? Error)> FetchRegistrationAsync(
        AppSettings settings, CancellationToken cancellationToken = default)
    {
        var (ok, err, body) = await SendAsync(settings, HttpMethod.Get, "/api/registration", null, cancellationToken).ConfigureAwait(false);
        // A missing company or eik reads as an empty string.
        return ok
            ? (true, (string?)body?["company"] ?? "", (string?)body?["eik"] ?? "", null)
            : (false, "", "", err);
    }

    /// <summary>The EIK token and its cached expiry from the ERP's Configuration.</summary>
    public async Task<(bool Ok, string? Error, string Token, string ValidUntil)> FetchEikTokenAsync(
        AppSettings settings, CancellationToken cancellationToken = default)
    {
        var (ok, err, body) = await SendAsync(settings, HttpMethod.Get, "/api/eik-token", null, cancellationToken).ConfigureAwait(false);
        return ok
            ? (true, null, (string?)body?["token"] ?? "", (string?)body?["validUntil"] ?? "")
            : (false, err, "", "");
    }

    public async Task<bool> PersistEikLicenseCacheAsync(AppSettings settings, string validUntil, CancellationToken cancellationToken = default)
    {
        // Posts {validUntil}; the caller learns only whether the call succeeded.
        var (ok, _, _) = await SendAsync(settings, HttpMethod.Post, "/api/eik-token/valid-until", new { validUntil }, cancellationToken).ConfigureAwait(false);
        return ok;
    }

    public async Task<(bool Ok, string? Error, IReadOnlyList<PartnerBridgeRow> Bridges)> FetchPartnerBridgesAsync(
        AppSettings settings, CancellationToken cancellationToken = default)
    {
        var (ok, err, body) = await SendAsync(settings, HttpMethod.Get, "/api/partner-bridges", null, cancellationToken).ConfigureAwait(false);
        // On failure the list is empty and Error says why.
        return (ok, err, ok ? List<PartnerBridgeRow>(body) : Array.Empty<PartnerBridgeRow>());
    }

    public async Task<(bool Ok, string? Error, int Unlinked, int PendingReturned)> UnlinkPartnerBridgesAsync(
        AppSettings settings, IReadOnlyCollection<int> ids, CancellationToken cancellationToken = default)
    {
        var (ok, err, body) = await SendAsync(settings, HttpMethod.Post, "/api/partner-bridges/unlink", new { ids }, cancellationToken).ConfigureAwait(false);
        // Counts absent from the answer read as 0.
        return ok
            ? (true, null, (int?)body?["unlinked"] ?? 0, (int?)body?["pending"] ?? 0)
            : (false, err, 0, 0);
    }

    /// <summary>Empty when the Manager can't be reached.</summary>
    public async Task<IReadOnlyList<MicroinvestRefRow>> FetchObjectsReferenceAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        var (ok, _, body) = await SendAsync(settings, HttpMethod.Get, "/api/objects", null, cancellationToken).ConfigureAwait(false);
        // A failure and an empty list look the same here; DraftReferenceCache keeps its old names
        // in both cases.
        return ok ? List<MicroinvestRefRow>(body) : Array.Empty<MicroinvestRefRow>();
    }

    public async Task<IReadOnlyList<MicroinvestRefRow>> FetchPartnersReferenceAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        var (ok, _, body) = await SendAsync(settings, HttpMethod.Get, "/api/partners", null, cancellationToken).ConfigureAwait(false);
        return ok ? List<MicroinvestRefRow>(body) : Array.Empty<MicroinvestRefRow>();
    }

    /// <summary>The ERP's users, deleted ones included (callers decide whether to show them).</summary>
    public async Task<IReadOnlyList<MicroinvestUserRow>> FetchUsersAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        var (ok, _, body) = await SendAsync(settings, HttpMethod.Get, "/api/users", null, cancellationToken).ConfigureAwait(false);
        return ok ? List<MicroinvestUserRow>(body) : Array.Empty<MicroinvestUserRow>();
    }

    /// <summary>Partners whose EIK or VAT number is these digits; by name when no digits are given.</summary>
    public async Task<PartnerLookupResult> FindPartnersByBulstatAsync(
        AppSettings settings, string bulstat, CancellationToken cancellationToken = default, string? sellerName = null)
    {
        // Both parameters are always sent, escaped; a null bulstat or name is sent empty.
        var query = "?bulstat=" + Uri.EscapeDataString(bulstat ?? "") + "&name=" + Uri.EscapeDataString(sellerName ?? "");
        var (ok, err, body) = await SendAsync(settings, HttpMethod.Get, "/api/partners/by-bulstat" + query, null, cancellationToken).ConfigureAwait(false);
        // Matches come from the body's "matches" array, not from the body itself.
        return new PartnerLookupResult { Ok = ok, Error = err, Matches = ok ? List<PartnerBulstatMatch>(body?["matches"]) : Array.Empty<PartnerBulstatMatch>() };
    }

    public async Task<(bool Ok, string? Error, IReadOnlyList<ManagerGoodRow> Goods, IReadOnlyList<MicroinvestRefRow> Groups)> FetchGoodsCatalogAsync(
        AppSettings settings, CancellationToken cancellationToken = default)
    {
        var (ok, err, body) = await SendAsync(settings, HttpMethod.Get, "/api/goods", null, cancellationToken).ConfigureAwait(false);
        // Goods and groups come from one answer; a missing array gives an empty list.
        return ok
            ? (true, null, List<ManagerGoodRow>(body?["goods"]), List<MicroinvestRefRow>(body?["groups"]))
            : (false, err, Array.Empty<ManagerGoodRow>(), Array.Empty<MicroinvestRefRow>());
    }

    public async Task<(bool Ok, string? Error, ManagerGoodRow? Row)> CreateGoodAsync(
        AppSettings settings,
        string barcode,
        string name,
        string measure,
        int groupId,
        string? catalog,
        int userId,
        int objectId,
        CancellationToken cancellationToken = default)
    {
        // Serialized with these property names; a null catalog is sent as JSON null.
        var (ok, err, body) = await SendAsync(settings, HttpMethod.Post, "/api/goods",
            new { barcode, name, measure, groupId, catalog, userId, objectId }, cancellationToken).ConfigureAwait(false);
        // Row is null when the answer has no body.
        return ok ? (true, null, body?.ToObject<ManagerGoodRow>()) : (false, err, null);
    }

    /// <summary>
    /// Anything but a JSON array, null included, gives an empty list.
    /// </summary>
    private static IReadOnlyList<T> List<T>(JToken? token) =>
        token is JArray array ? array.ToObject<List<T>>() ?? new List<T>() : new List<T>();

    private static async Task<(bool Ok, string? Error, JToken? Body)> SendAsync(
        AppSettings settings, HttpMethod method, string pathAndQuery, object? payload, CancellationToken cancellationToken)
    {
        // Without a token, no request is made.
        if (string.IsNullOrWhiteSpace(settings.ManagerApiToken))
            return (false, "Липсва API ключ към Мениджъра.", null);

        // Plain http to ManagerHost:ManagerPort; pathAndQuery must start with "/".
        using var req = new HttpRequestMessage(method, $"http://{settings.ManagerHost}:{settings.ManagerPort}{pathAndQuery}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ManagerApiToken);
        if (payload != null)
            req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var (ok, reached, error, body) = await JsonHttp.SendAsync(Http, req, cancellationToken).ConfigureAwait(false);
        // The prefix tells a Manager that answered with an error apart from one that couldn't be
        // reached. JsonHttp supplies the rest, e.g. "HTTP 401" plus the answer's error field.
        return ok ? (true, null, body) : (false, (reached ? "Мениджър: " : "Мениджърът не е достъпен: ") + error, null);
    }
}
