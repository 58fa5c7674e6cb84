/*
 * Talks to an e-invoice web service over one shared HttpClient. LoginAsync yields an access token,
 * and FetchCdmAccountIdAsync turns that token into the account id. The later calls need both the
 * token and the id: listing invoices, fetching an invoice's articles and downloading its PDF. The
 * JSON calls go through SendAsync, which builds the URL from BaseUrl and adds a Bearer header when
 * a token is given. The PDF download builds its own request because it reads raw bytes. The static
 * helpers read the PDF's text with PdfPig, tell a tax invoice from a pro forma, pick the buyer's
 * EIK while skipping the article GTINs, and compare barcodes with leading zeros ignored.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;

namespace DraftManager.Services.Metro;

/// <summary>
/// METRO's e-invoice service: login, the customer account, invoices with their articles, and each
/// invoice's PDF. The address is fixed; the environment variable METRO_EINVOICE_URL replaces it.
/// </summary>
public sealed class MetroEInvoiceClient
{
    public const string DefaultBaseUrl = "https://einvoice.metro.bg";
    public const string BaseUrlEnvVar = "METRO_EINVOICE_URL";

    /// <summary>
    /// Every request shares this client, so connections are reused; a request that exceeds the
    /// 60-second timeout ends in TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Filled by ToObject in ListInvoicesAsync; a field missing from the JSON keeps its default,
    /// which is an empty string, false or DateTime.MinValue.
    /// </summary>
    public sealed class InvoiceSummary
    {
        public string TransactionId { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public string InvoiceType { get; set; } = string.Empty;
        public bool Voided { get; set; }
        public DateTime InvoiceDateUtc { get; set; }
    }

    /// <summary>
    /// Filled by ToObject in FetchArticlesAsync; LotNumber stays null when the JSON has no lot.
    /// </summary>
    public sealed class InvoiceArticle
    {
        public int ItemNumber { get; set; }
        public string Gtin { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Measure { get; set; } = string.Empty;
        public double Quantity { get; set; }
        public double UnitNetPrice { get; set; }
        public double VatRate { get; set; }
        public string? LotNumber { get; set; }
    }

    /// <summary>
    /// Read again on every request, so a changed environment variable applies to the next call. A
    /// blank value falls back to the default, and a trailing '/' is trimmed because every path
    /// passed in starts with '/'.
    /// </summary>
    private static string BaseUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable(BaseUrlEnvVar);
            return (string.IsNullOrWhiteSpace(env) ? DefaultBaseUrl : env.Trim()).TrimEnd('/');
        }
    }

    /// <summary>
    /// Posts the credentials as a JSON body with no Authorization header. A success missing the
    /// token fields still returns Ok true, with empty strings for those tokens.
    /// </summary>
    public async Task<(bool Ok, string? Error, string AccessToken, string IdToken, DateTime ExpiresUtc)> LoginAsync(
        string email, string password, CancellationToken cancellationToken = default)
    {
        var (ok, err, body) = await SendAsync(HttpMethod.Post, "/auth/login", null, new { email, password }, cancellationToken).ConfigureAwait(false);
        if (!ok)
            return (false, "МЕТРО: неуспешен вход — " + err, "", "", default);
        // The expiry is the current time plus expires_in seconds, so 3600 gives an hour from now;
        // a missing expires_in gives 0, and the token then counts as expired at once.
        var expiresIn = (int?)body?["expires_in"] ?? 0;
        return (true, null, (string?)body?["access_token"] ?? "", (string?)body?["id_token"] ?? "", DateTime.UtcNow.AddSeconds(expiresIn));
    }

    /// <summary>
    /// A failed call and a success without cdmAccountId both give Ok false; in the second case err
    /// is null, so the message ends with the "empty response" text.
    /// </summary>
    public async Task<(bool Ok, string? Error, string CdmAccountId)> FetchCdmAccountIdAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        var (ok, err, body) = await SendAsync(HttpMethod.Get, "/accounts/me", accessToken, null, cancellationToken).ConfigureAwait(false);
        var id = (string?)body?["cdmAccountId"] ?? "";
        return ok && id.Length > 0 ? (true, null, id) : (false, "МЕТРО: няма клиентска сметка — " + (err ?? "празен отговор"), "");
    }

    public async Task<(bool Ok, string? Error, IReadOnlyList<InvoiceSummary> Invoices)> ListInvoicesAsync(
        string accessToken, string cdmAccountId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
    {
        // Only the date part of fromUtc and toUtc is sent, so their time of day is dropped; the
        // account id is escaped because it goes into the path.
        var path = $"/accounts/{Uri.EscapeDataString(cdmAccountId)}/invoices?from={fromUtc:yyyy-MM-dd}&to={toUtc:yyyy-MM-dd}";
        var (ok, err, body) = await SendAsync(HttpMethod.Get, path, accessToken, null, cancellationToken).ConfigureAwait(false);
        // On success the body is expected to be a JSON array; a null body gives an empty list, not
        // a failure.
        return ok
            ? (true, null, body?.ToObject<List<InvoiceSummary>>() ?? new List<InvoiceSummary>())
            : (false, "МЕТРО: списъкът с фактури не се зареди — " + err, Array.Empty<InvoiceSummary>());
    }

    public async Task<(bool Ok, string? Error, IReadOnlyList<InvoiceArticle> Articles)> FetchArticlesAsync(
        string accessToken, string cdmAccountId, string transactionId, CancellationToken cancellationToken = default)
    {
        var path = $"/accounts/{Uri.EscapeDataString(cdmAccountId)}/invoices/{Uri.EscapeDataString(transactionId)}/articles";
        var (ok, err, body) = await SendAsync(HttpMethod.Get, path, accessToken, null, cancellationToken).ConfigureAwait(false);
        return ok
            ? (true, null, body?.ToObject<List<InvoiceArticle>>() ?? new List<InvoiceArticle>())
            : (false, $"МЕТРО фактура {transactionId}: артикулите не се заредиха — {err}", Array.Empty<InvoiceArticle>());
    }

    /// <summary>
    /// Does not use SendAsync because the body is binary. For an error status the bytes are read
    /// and then discarded, and the error text is only the status code. Only request errors,
    /// cancellations and timeouts are caught.
    /// </summary>
    public async Task<(bool Ok, string? Error, byte[] Pdf)> FetchInvoicePdfAsync(
        string accessToken, string cdmAccountId, string transactionId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"{BaseUrl}/accounts/{Uri.EscapeDataString(cdmAccountId)}/invoices/{Uri.EscapeDataString(transactionId)}/pdf");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            var bytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            return resp.IsSuccessStatusCode ? (true, null, bytes) : (false, $"HTTP {(int)resp.StatusCode}", Array.Empty<byte>());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, ex.Message, Array.Empty<byte>());
        }
    }

    /// <summary>A tax invoice says „ФАКТУРА“ and is no pro forma.</summary>
    public static bool PdfLooksLikeTaxInvoice(byte[] pdf)
    {
        // Upper-casing first makes both checks ignore case, Cyrillic letters included; an
        // unreadable PDF gives empty text and so false.
        var text = PdfText(pdf).ToUpperInvariant();
        return text.Contains("ФАКТУРА", StringComparison.Ordinal) && !text.Contains("ПРОФОРМА", StringComparison.Ordinal);
    }

    /// <summary>
    /// The buyer's EIK: the first 9 to 13 digit number after „Получател“ (or in the whole text when
    /// there is no such label) that is not one of the articles' GTINs.
    /// </summary>
    public static string? TryExtractBuyerEikFromPdf(byte[] pdf, IEnumerable<string> articleGtins)
    {
        var text = PdfText(pdf);
        // Cutting the text at the label drops everything before it, such as a seller block printed
        // above the buyer's.
        var at = text.IndexOf("Получател", StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
            text = text[at..];

        // GTINs are reduced to digits without leading zeros, the same form the candidates take
        // below, so a 13-digit code also matches its zero-padded 14-digit form.
        var gtins = new HashSet<string>(articleGtins.Select(g => DigitsOnly(g).TrimStart('0')));
        // The lookarounds stop a match inside a longer run of digits, so a 14-digit code is never
        // read as a 13-digit one. An optional BG prefix is allowed but left out of the group, so
        // "BG123456789" gives "123456789".
        foreach (Match m in Regex.Matches(text, @"(?<![0-9])(?:BG)?([0-9]{9,13})(?![0-9])"))
        {
            var digits = m.Groups[1].Value;
            // The number is returned as printed, with any leading zeros kept.
            if (!gtins.Contains(digits.TrimStart('0')))
                return digits;
        }

        return null;
    }

    public static string DigitsOnly(string? raw) =>
        string.IsNullOrEmpty(raw) ? string.Empty : new string(raw.Where(char.IsAsciiDigit).ToArray());

    /// <summary>Equal digits, leading zeros aside: an EAN-13 matches its GTIN-14 form.</summary>
    public static bool BarcodesMatch(string? a, string? b)
    {
        // "05901234123457" and "5901234123457" both reduce to "5901234123457" and match.
        var x = DigitsOnly(a).TrimStart('0');
        var y = DigitsOnly(b).TrimStart('0');
        // Two values without digits both reduce to "", and the length check keeps them from
        // matching.
        return x.Length > 0 && x == y;
    }

    /// <summary>The PDF's words, page by page; an unreadable PDF gives "".</summary>
    private static string PdfText(byte[] pdf)
    {
        try
        {
            // Any failure to open or read the PDF lands in the catch below and gives empty text.
            // Each page becomes one line of its words joined by spaces.
            using var doc = PdfDocument.Open(pdf);
            var sb = new StringBuilder();
            foreach (var page in doc.GetPages())
                sb.AppendLine(string.Join(" ", page.GetWords().Select(w => w.Text)));
            return sb.ToString();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static async Task<(bool Ok, string? Error, JToken? Body)> SendAsync(
        HttpMethod method, string pathAndQuery, string? accessToken, object? payload, CancellationToken cancellationToken)
    {
        using var req = new HttpRequestMessage(method, BaseUrl + pathAndQuery);
        // With no token the request goes out without an Authorization header, which is how
        // LoginAsync calls it.
        if (!string.IsNullOrEmpty(accessToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (payload != null)
            req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
        // The second value from JsonHttp.SendAsync is dropped; only success, the error text and
        // the parsed body are passed on.
        var (ok, _, error, body) = await JsonHttp.SendAsync(Http, req, cancellationToken).ConfigureAwait(false);
        return (ok, error, body);
    }
}
