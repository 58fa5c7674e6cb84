using System.Net;
using System.Text.Json.Nodes;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Stubs;

/// <summary>
/// Stand-in for METRO's e-invoice service that DraftManager's MetroEInvoiceClient calls: login,
/// the customer account, invoices in a date range, their articles and each invoice's PDF, all over
/// the data file given at start. An invoice's date is "daysAgo" days before today.
/// </summary>
public sealed class MetroServer(string dataFile) : StubServer
{
    private const string FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
    private readonly JsonNode _data = JsonNode.Parse(File.ReadAllText(dataFile))!;
    private readonly Dictionary<string, DateTime> _tokens = new();

    protected override (int Status, object? Body) Handle(HttpListenerRequest request, string body)
    {
        string path = request.Url!.AbsolutePath.TrimEnd('/');
        JsonNode account = _data["account"]!;
        if (request.HttpMethod == "POST" && path == "/auth/login")
        {
            JsonNode login = JsonNode.Parse(body)!;
            if ((string?)login["email"] != (string?)account["email"] || (string?)login["password"] != (string?)account["password"])
                return Error(401, "грешен имейл или парола");
            string token = Guid.NewGuid().ToString("N");
            lock (_tokens)
                _tokens[token] = DateTime.UtcNow.AddHours(1);
            return (200, new { access_token = token, id_token = "id-" + token, expires_in = 3600 });
        }

        string bearer = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
        lock (_tokens)
        {
            if (!_tokens.TryGetValue(bearer, out DateTime expires) || expires < DateTime.UtcNow)
                return Error(401, "невалиден токен");
        }

        if (path == "/accounts/me")
            return (200, new { cdmAccountId = (string?)account["cdmAccountId"] });

        string[] parts = path.Trim('/').Split('/');
        if (parts.Length < 3 || parts[0] != "accounts" || parts[1] != (string?)account["cdmAccountId"] || parts[2] != "invoices")
            return Error(404, "непознат адрес");

        var invoices = _data["invoices"]!.AsArray().Select(i => i!).ToList();
        if (parts.Length == 3)
        {
            DateTime from = DateTime.Parse(request.QueryString["from"]!), to = DateTime.Parse(request.QueryString["to"]!);
            return (200, invoices
                .Where(i => Date(i) >= from && Date(i) < to.AddDays(1))
                .Select(i => new
                {
                    transactionId = (string?)i["transactionId"],
                    invoiceNumber = (string?)i["invoiceNumber"],
                    invoiceType = (string?)i["invoiceType"],
                    voided = (bool?)i["voided"] ?? false,
                    invoiceDateUtc = Date(i),
                }).ToList());
        }

        JsonNode? invoice = invoices.FirstOrDefault(i => (string?)i["transactionId"] == parts[3]);
        if (invoice is null || parts.Length != 5)
            return Error(404, "няма такава фактура");
        return parts[4] switch
        {
            "articles" => (200, invoice["articles"]),
            "pdf" => (200, Pdf(invoice)),
            _ => Error(404, "непознат адрес"),
        };
    }

    private static DateTime Date(JsonNode invoice) => DateTime.UtcNow.Date.AddDays(-(int)invoice["daysAgo"]!).AddHours(9);

    /// <summary>The invoice as METRO prints it: title, seller, buyer, the articles, then the buyer's EIK.</summary>
    private static byte[] Pdf(JsonNode invoice)
    {
        var lines = new List<string>
        {
            $"{(string?)invoice["title"]} № {(string?)invoice["invoiceNumber"]} / {Date(invoice):dd.MM.yyyy}",
            "Доставчик: МЕТРО БЪЛГАРИЯ ЕООД, ЕИК 121644736",
            $"Получател: {(string?)invoice["buyerName"]}",
        };
        foreach (JsonNode? a in invoice["articles"]!.AsArray())
            lines.Add($"{(string?)a!["gtin"]}  {(string?)a["description"]}  {(double)a["quantity"]!} {(string?)a["measure"]} x {(double)a["unitNetPrice"]!:0.00}");
        lines.Add($"ЕИК на получателя: {(string?)invoice["buyerEik"]}");

        var builder = new PdfDocumentBuilder();
        PdfDocumentBuilder.AddedFont font = builder.AddTrueTypeFont(File.ReadAllBytes(FontFile));
        PdfPageBuilder page = builder.AddPage(PageSize.A4);
        double y = 800;
        foreach (string line in lines)
        {
            page.AddText(line, 10, new PdfPoint(40, y), font);
            y -= 16;
        }

        return builder.Build();
    }
}
