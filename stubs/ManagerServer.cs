using System.Net;
using System.Text.Json.Nodes;
using MySqlConnector;

namespace Stubs;

/// <summary>
/// Stand-in for the Manager service that DraftManager calls, over the stand-in ERP database:
/// registration, the EIK token, the reference lists, goods, partner lookup, new goods and partner
/// bridges. Every request must carry the API token given at start.
/// </summary>
public sealed class ManagerServer(string connectionString, string apiToken) : StubServer
{
    private const string EikTokenKey = "NorteTra.EDI.EikToken";
    private const string EikValidUntilKey = "NorteTra.EDI.EikValidUntil";

    protected override (int Status, object? Body) Handle(HttpListenerRequest request, string body)
    {
        if (request.Headers["Authorization"] != "Bearer " + apiToken)
            return Error(401, "невалиден API ключ");

        using var conn = new MySqlConnection(connectionString);
        conn.Open();
        string route = request.HttpMethod + " " + request.Url!.AbsolutePath.TrimEnd('/');
        JsonNode? input = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
        switch (route)
        {
            case "GET /api/registration":
                var reg = Rows(conn, "SELECT Company AS company, Bulstat AS eik FROM Registration ORDER BY ID LIMIT 1");
                return reg.Count == 0 ? Error(404, "няма Registration") : (200, reg[0]);
            case "GET /api/eik-token":
                return (200, new { token = Config(conn, EikTokenKey), validUntil = Config(conn, EikValidUntilKey) });
            case "POST /api/eik-token/valid-until":
                Execute(conn, "INSERT INTO Configuration (`Key`, `Value`) VALUES (@p0, @p1) ON DUPLICATE KEY UPDATE `Value` = @p1",
                    EikValidUntilKey, (string?)input?["validUntil"] ?? "");
                return (200, new { ok = true });
            case "GET /api/objects":
                return (200, Rows(conn, "SELECT ID AS id, Code AS code, Name AS name FROM Objects ORDER BY ID"));
            case "GET /api/partners":
                return (200, Partners(conn));
            case "GET /api/users":
                return (200, Rows(conn, "SELECT ID AS id, Name AS name, Code AS code, Deleted <> 0 AS deleted FROM Users ORDER BY ID"));
            case "GET /api/partners/by-bulstat":
                return (200, new { matches = FindPartners(conn, request.QueryString["bulstat"] ?? "", request.QueryString["name"] ?? "") });
            case "GET /api/goods":
                return (200, new { goods = Goods(conn, null), groups = Rows(conn, "SELECT ID AS id, Name AS name FROM GoodsGroups ORDER BY ID") });
            case "POST /api/goods":
                return CreateGood(conn, input ?? throw new FormatException("празна заявка"));
            case "GET /api/partner-bridges":
                return (200, Rows(conn, "SELECT ID AS id, SellerName AS sellerName, SellerBulstat AS sellerBulstat, " +
                                         "SellerTenantKey AS sellerTenantKey, SellerLocalPartnerId AS sellerLocalPartnerId FROM PartnerBridges ORDER BY ID"));
            case "POST /api/partner-bridges/unlink":
                return Unlink(conn, input?["ids"]?.AsArray().Select(n => (int)n!).ToList() ?? new List<int>());
            default:
                return Error(404, "непознат адрес");
        }
    }

    private static string Digits(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    private static List<JsonObject> Partners(MySqlConnection conn) =>
        Rows(conn, "SELECT ID AS id, Code AS code, Company AS name, Bulstat AS bulstat, TaxNo AS taxNo, Discount AS discount FROM Partners ORDER BY ID");

    /// <summary>By the EIK's digits in Bulstat or TaxNo; by the exact name when no digits are given.</summary>
    private static List<JsonObject> FindPartners(MySqlConnection conn, string bulstat, string name)
    {
        string want = Digits(bulstat);
        return Partners(conn)
            .Where(p => want.Length > 0
                ? Digits((string?)p["bulstat"]) == want || Digits((string?)p["taxNo"]) == want
                : name.Length > 0 && string.Equals((string?)p["name"], name.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .Select(p => new JsonObject { ["id"] = (int)p["id"]!, ["name"] = (string?)p["name"], ["bulstat"] = (string?)p["bulstat"], ["discount"] = (double)p["discount"]! })
            .ToList();
    }

    private static List<JsonObject> Goods(MySqlConnection conn, int? id) =>
        Rows(conn, "SELECT ID AS id, Name AS name, Code AS code, BarCode1 AS barcode1, BarCode2 AS barcode2, BarCode3 AS barcode3, " +
                   "Catalog1 AS catalog1, Catalog2 AS catalog2, Catalog3 AS catalog3, Measure1 AS measure, Ratio AS ratio, PriceOut1 AS priceOut1 " +
                   "FROM Goods WHERE @p0 IS NULL OR ID = @p0 ORDER BY ID", id);

    private static (int, object?) CreateGood(MySqlConnection conn, JsonNode input)
    {
        string barcode = (string?)input["barcode"] ?? "";
        string name = (string?)input["name"] ?? "";
        if (barcode.Length == 0 || name.Length == 0)
            return Error(400, "стоката иска баркод и име");
        if (Goods(conn, null).Any(g => (string?)g["barcode1"] == barcode))
            return Error(409, "стока с този баркод вече има");

        string catalog = (string?)input["catalog"] ?? "";
        Execute(conn, "INSERT INTO Goods (GroupID, Code, Name, BarCode1, Catalog1, Measure1) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
            (int?)input["groupId"] ?? 0, catalog.Length > 0 ? catalog : barcode, name, barcode, catalog, (string?)input["measure"] ?? "");
        int id = Convert.ToInt32(Scalar(conn, "SELECT LAST_INSERT_ID()"));
        return (201, Goods(conn, id)[0]);
    }

    private static (int, object?) Unlink(MySqlConnection conn, List<int> ids)
    {
        int unlinked = 0, pending = 0;
        foreach (int id in ids.Distinct())
        {
            pending += Convert.ToInt32(Scalar(conn, "SELECT COALESCE(SUM(PendingDeliveries), 0) FROM PartnerBridges WHERE ID = @p0", id));
            unlinked += Execute(conn, "DELETE FROM PartnerBridges WHERE ID = @p0", id);
        }

        return (200, new { unlinked, pending });
    }

    private static string Config(MySqlConnection conn, string key) =>
        Scalar(conn, "SELECT `Value` FROM Configuration WHERE `Key` = @p0", key) as string ?? "";

    private static MySqlCommand Command(MySqlConnection conn, string sql, object?[] values)
    {
        var cmd = new MySqlCommand(sql, conn);
        for (int i = 0; i < values.Length; i++)
            cmd.Parameters.AddWithValue("@p" + i, values[i]);
        return cmd;
    }

    private static object? Scalar(MySqlConnection conn, string sql, params object?[] values)
    {
        using var cmd = Command(conn, sql, values);
        return cmd.ExecuteScalar();
    }

    private static int Execute(MySqlConnection conn, string sql, params object?[] values)
    {
        using var cmd = Command(conn, sql, values);
        return cmd.ExecuteNonQuery();
    }

    private static List<JsonObject> Rows(MySqlConnection conn, string sql, params object?[] values)
    {
        using var cmd = Command(conn, sql, values);
        using var r = cmd.ExecuteReader();
        var rows = new List<JsonObject>();
        while (r.Read())
        {
            var row = new JsonObject();
            for (int i = 0; i < r.FieldCount; i++)
                row[r.GetName(i)] = r.IsDBNull(i) ? null : JsonValue.Create(r.GetValue(i));
            rows.Add(row);
        }

        return rows;
    }
}
