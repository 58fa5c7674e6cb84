/*
 * Builds one JSON document from a SaleDocument and posts it to the platform's documents endpoint.
 * The request authenticates with a token read from the ERP database through the given connection
 * string. The platform address is loaded from settings again on each call, so an edit in the
 * settings form applies to the next send. Each step appends to a text log, and that log is
 * returned with every outcome. Exceptions are caught into a failed SendOutcome.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EOrder;

/// <summary>
/// Sends a loaded document, with its lines, our company and the partner, to the platform. The
/// request carries the EIK token from the ERP's Configuration.
/// </summary>
internal static class GlobalGoodsSender
{
    /// <summary>
    /// Shared by all sends; a platform that does not answer within 30 seconds ends in an exception
    /// caught below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Never throws: every failure becomes a SendOutcome with a message for the user.</summary>
    public static async Task<SendOutcome> SendAsync(string connectionString, SaleDocument sale, CancellationToken ct = default)
    {
        // The trailing '/' is trimmed so the joined path has no double slash.
        string url = AppSettings.LoadOrNew().PlatformBaseUrl.Trim().TrimEnd('/') + "/api/documents";
        var log = new StringBuilder();
        log.AppendLine($"GG: POST {url} ({sale.OperTypeLabel} № {sale.DocumentNumber}, {sale.Lines.Count} реда)");
        try
        {
            // The token is read inside the try, so a database failure ends in the general catch
            // below, reported with the same text as an unreachable platform.
            string token = MicroinvestConfiguration.ReadEikToken(connectionString).Trim();
            if (token.Length == 0)
                return SendOutcome.Fail("Липсва ключ към платформата (" + MicroinvestConfiguration.EikTokenKey + ").",
                    log.AppendLine("GG: няма токен.").ToString());

            // Property names go out exactly as written here. The date is local time without an
            // offset, and it is null when the document has no date.
            string json = JsonSerializer.Serialize(new
            {
                documentNumber = sale.DocumentNumber,
                operType = sale.OperType,
                date = sale.Date?.ToString("yyyy-MM-ddTHH:mm:ss"),
                note = sale.Note,
                objectName = sale.ObjectName,
                seller = new { company = sale.SellerCompany, bulstat = sale.SellerBulstat },
                partner = new
                {
                    code = sale.PartnerCode,
                    name = sale.PartnerName,
                    bulstat = sale.PartnerBulstat,
                    email = sale.PartnerEmail,
                    city = sale.PartnerCity,
                    address = sale.PartnerAddress,
                },
                lines = sale.Lines.Select(l => new
                {
                    goodId = l.GoodId,
                    code = l.Code,
                    name = l.Name,
                    barcode1 = l.Barcode1,
                    barcode2 = l.Barcode2,
                    catalog1 = l.Catalog1,
                    measure = l.Measure,
                    quantity = l.Quantity,
                    priceOut = l.PriceOut,
                    discount = l.Discount,
                    vatRate = l.VatRate,
                    lot = l.Lot,
                    serialNo = l.SerialNo,
                    endDate = l.EndDate,
                    productionDate = l.ProductionDate,
                }),
            });

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // TryAddWithoutValidation sends the token as it is, without header-format parsing.
            req.Headers.TryAddWithoutValidation("X-Eik-Token", token);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            log.AppendLine($"GG: HTTP {(int)resp.StatusCode} {body}");

            // A body that is not JSON, or one without these properties, leaves both null. The id
            // is read with ToString, so a number and a string both count.
            string? id = null, error = null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("id", out var idProp))
                    id = idProp.ToString();
                if (doc.RootElement.TryGetProperty("error", out var errProp))
                    error = errProp.GetString();
            }
            catch (JsonException)
            {
                // a body that is no JSON is reported by its status below
            }

            // Success needs both a 2xx status and a non-blank id; a 2xx reply without an id falls
            // through to the generic failure.
            if (resp.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(id))
                return SendOutcome.Success($"Документът е изпратен към платформата (№ {id}).", log.ToString());

            // 401 and 403 get their own message, using the server's error text when it gave one.
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return SendOutcome.Fail("Платформата отказа достъп: " + (error ?? "невалиден ключ."), log.ToString());

            return SendOutcome.Fail($"Платформата не прие документа (HTTP {(int)resp.StatusCode}): {error ?? "непознат отговор."}",
                log.ToString());
        }
        catch (Exception ex)
        {
            // This catch also covers timeouts and cancellation through ct; the message goes into
            // both the log and the outcome.
            log.AppendLine("GG: " + ex.Message);
            return SendOutcome.Fail("Платформата не е достъпна: " + ex.Message, log.ToString());
        }
    }
}
