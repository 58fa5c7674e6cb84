/*
 * Checks whether an EIK holds a licence for this product. The EIK is reduced to its digits, and
 * its length and the token are checked locally before any request is made. Only then is it posted
 * with the token in a header, and the answer's status and JSON become an EikLicenseCheckResult.
 * Reachable is false only for a non-403 HTTP error or an exception; every other outcome reports it
 * as true.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraftManager.Services;

public sealed class EikLicenseCheckResult
{
    /// <summary>False only when the licence server could not be asked.</summary>
    public bool Reachable { get; init; }
    public bool Valid { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? ValidUntil { get; init; }
}

/// <summary>
/// The EIK licence check, as e-order and e-delivery make it, with the token handed in (the About
/// window takes it from the Manager). Never throws.
/// </summary>
public static class EikLicenseClient
{
    public const string ProductCode = "fast-edi";
    public const string BaseUrl = "https://licensing.example/lic-internal";
    public const string NoSubscriptionMessage = "Нямате активен абонамент на Вашето ЕИК за EDI.";

    /// <summary>
    /// Shared by every check, with a 20-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>" bg 123-456-789 " gives "123456789".</summary>
    public static string NormalizeEik(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;
        var s = raw.Trim().ToUpperInvariant();
        // Uppercased first, so a leading "bg" is dropped too.
        if (s.StartsWith("BG", StringComparison.Ordinal))
            s = s[2..];
        return new string(s.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// 9 to 13 digits inclusive.
    /// </summary>
    public static bool IsPlausibleEik(string digits) => digits.Length is >= 9 and <= 13;

    public static async Task<EikLicenseCheckResult> CheckAsync(string eik, string? token, CancellationToken cancellationToken = default)
    {
        var norm = NormalizeEik(eik);
        if (!IsPlausibleEik(norm))
            return new EikLicenseCheckResult { Reachable = true, Message = "Невалиден ЕИК." };
        if (string.IsNullOrWhiteSpace(token))
            return new EikLicenseCheckResult { Reachable = true, Message = NoSubscriptionMessage };

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/api/eik/check.php");
            req.Headers.TryAddWithoutValidation("X-Eik-Token", token.Trim());
            req.Content = new StringContent(JsonConvert.SerializeObject(new { product = ProductCode, bulstat = norm }), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // A 403 is still an answer, so Reachable stays true.
            if (resp.StatusCode == HttpStatusCode.Forbidden)
                return new EikLicenseCheckResult { Reachable = true, Message = "Лицензната платформа отказа достъп." };
            if (!resp.IsSuccessStatusCode)
                return new EikLicenseCheckResult { Message = $"Не може да се провери лицензът (HTTP {(int)resp.StatusCode})." };

            // An empty body reads as "{}", which is not valid.
            var root = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            // Only a JSON true counts as valid.
            var valid = root["valid"]?.Type == JTokenType.Boolean && (bool)root["valid"]!;
            var until = root["valid_until"]?.Type == JTokenType.String ? (string?)root["valid_until"] : null;
            var message = root["message"]?.Type == JTokenType.String ? (string?)root["message"] ?? "" : "";
            return valid
                ? new EikLicenseCheckResult { Reachable = true, Valid = true, ValidUntil = until, Message = message.Length > 0 ? message : "Лицензът е валиден." }
                : new EikLicenseCheckResult { Reachable = true, ValidUntil = until, Message = NoSubscriptionMessage };
        }
        catch (Exception ex)
        {
            // Timeouts, cancellation and a body that isn't a JSON object all end here, with
            // Reachable false.
            return new EikLicenseCheckResult { Message = "Не може да се провери лицензът: " + ex.Message };
        }
    }
}
