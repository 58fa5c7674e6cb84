/*
 * Checks over HTTP whether a supplier EIK has an active subscription for the product code and
 * reports the outcome as a LicenseCheckResult. CheckAsync first normalizes and length-checks the
 * EIK, then resolves a token from configuration through the connection string. It posts a JSON
 * body with that token in a header and reads valid, valid_until and message from the reply.
 * Failures inside the HTTP exchange come back as results rather than exceptions. A valid answer
 * with a date writes the expiry back through the same connection string.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EOrder;

internal static class LicenseClient
{
    public const string ProductCode = "fast-edi";
    public const string BaseUrl = "https://licensing.example/lic-internal";
    public const string NoSubscriptionMessage =
        "Нямате активен абонамент на Вашето ЕИК за EDI.";

    /// <summary>
    /// One client is shared by all checks; hitting the 20-second timeout throws, and CheckAsync
    /// catches that and reports the service as unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Returns an empty string when no connection string is given, so the caller reports no
    /// subscription without touching configuration. Otherwise the stored token is read first, and
    /// EnsureEikToken is called only when that token trims to empty.
    /// </summary>
    private static string ResolveToken(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return "";

        var token = MicroinvestConfiguration.ReadEikToken(connectionString).Trim();
        if (token.Length > 0)
            return token;

        return MicroinvestConfiguration.EnsureEikToken(connectionString).Token.Trim();
    }

    /// <summary>
    /// Example: " bg 123456789 " trims and uppercases to "BG 123456789", loses the BG prefix, and
    /// keeps only digits, giving "123456789"; null or whitespace gives an empty string.
    /// </summary>
    public static string NormalizeEik(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        var s = raw.Trim().ToUpperInvariant();
        if (s.StartsWith("BG", StringComparison.Ordinal))
            s = s[2..];

        return new string(s.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Only the digit count is checked, 9 to 13 inclusive, so the empty result of NormalizeEik
    /// fails here.
    /// </summary>
    public static bool IsPlausibleEik(string digits)
        => digits.Length is >= 9 and <= 13;

    public static async Task<LicenseCheckResult> CheckAsync(
        string bulstat,
        string? connectionString = null,
        CancellationToken ct = default)
    {
        var eik = NormalizeEik(bulstat);
        // Reachable is false only for non-403 HTTP errors and for exceptions; input and token
        // problems below keep it true and stop before any request.
        if (!IsPlausibleEik(eik))
        {
            return new LicenseCheckResult
            {
                Reachable = true,
                Valid = false,
                Message = "Невалиден ЕИК на доставчика.",
                Log = "License: невалиден ЕИК.",
            };
        }

        var token = ResolveToken(connectionString);
        if (string.IsNullOrWhiteSpace(token))
        {
            return new LicenseCheckResult
            {
                Reachable = true,
                Valid = false,
                Message = NoSubscriptionMessage,
                Log = "License: липсва NorteTra.EDI.EikToken.",
            };
        }

        try
        {
            // The body carries the normalized digits, not the raw bulstat argument.
            var json = JsonSerializer.Serialize(new { product = ProductCode, bulstat = eik });
            // TrimEnd('/') avoids a doubled slash if BaseUrl ever ends with one.
            using var req = new HttpRequestMessage(
                HttpMethod.Post,
                BaseUrl.TrimEnd('/') + "/api/eik/check.php");
            req.Headers.TryAddWithoutValidation("X-Eik-Token", token);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status checks so that a failing reply can be logged, cut
            // to 200 characters by Truncate.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // 403 is tested before the generic failure branch and counts as reachable, since the
            // platform did answer; every other non-success code is reported as unreachable.
            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return new LicenseCheckResult
                {
                    Reachable = true,
                    Valid = false,
                    Message = "Лицензната платформа отказа достъп. Качете обновения LicensePlatform и токена eik_api в config.php.",
                    Log = "License: HTTP 403",
                };
            }

            if (!resp.IsSuccessStatusCode)
            {
                return new LicenseCheckResult
                {
                    Reachable = false,
                    Valid = false,
                    Message = $"Не може да се провери лицензът (HTTP {(int)resp.StatusCode}).",
                    Log = $"License: HTTP {(int)resp.StatusCode} {Truncate(body, 200)}",
                };
            }

            // An empty or whitespace body parses as an empty object and so yields valid false; a
            // body that is not JSON throws and lands in the catch.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            // Only a JSON true counts as valid; a string "true" or the number 1 does not.
            // valid_until and message are taken only when they are JSON strings.
            var valid = root.TryGetProperty("valid", out var vProp) && vProp.ValueKind == JsonValueKind.True;
            var until = root.TryGetProperty("valid_until", out var uProp) && uProp.ValueKind == JsonValueKind.String
                ? uProp.GetString()
                : null;
            var message = root.TryGetProperty("message", out var mProp) && mProp.ValueKind == JsonValueKind.String
                ? mProp.GetString() ?? ""
                : "";

            if (valid)
            {
                // The expiry is stored only when there is both a connection string and a non-blank
                // date.
                if (!string.IsNullOrWhiteSpace(connectionString) && !string.IsNullOrWhiteSpace(until))
                    MicroinvestConfiguration.WriteEikValidUntil(connectionString!, until);

                return new LicenseCheckResult
                {
                    Reachable = true,
                    Valid = true,
                    Message = string.IsNullOrWhiteSpace(message) ? "Лицензът е валиден." : message,
                    ValidUntil = until,
                    Log = $"License: валиден ЕИК {eik} до {until ?? "(няма дата)"}.",
                };
            }

            // A refusal shows the fixed no-subscription text to the user and keeps the platform's
            // own message for the log.
            return new LicenseCheckResult
            {
                Reachable = true,
                Valid = false,
                Message = NoSubscriptionMessage,
                ValidUntil = until,
                Log = $"License: отказ за ЕИК {eik} — {message}",
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or a parse error, becomes an unreachable result
            // that carries the exception message.
            return new LicenseCheckResult
            {
                Reachable = false,
                Valid = false,
                Message = $"Не може да се провери лицензът: {ex.Message}",
                Log = $"License: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Example: with max 200, a 250-character body keeps its first 200 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s[..max] + "…";
}
