using System.Text;
using MySqlConnector;

namespace EOrder;

/// <summary>
/// Reads one document of the ERP with its lines, partner, object and our own company from
/// Registration.
/// </summary>
internal static class SaleDocumentReader
{
    /// <summary>
    /// The document is matched by Acct and, when given, OperType; without an OperType the lowest
    /// type that has this Acct wins. Null when nothing matches.
    /// </summary>
    public static SaleDocument? Load(string connectionString, long acct, int? operType, out string log)
    {
        // Every path out of Load assigns log, including the exception path.
        var sb = new StringBuilder();
        try
        {
            using var conn = new MySqlConnection(connectionString);
            conn.Open();

            int? type = operType;
            string matchedBy = $"Acct={acct}, OperType={operType}";
            if (type is null)
            {
                // MIN over no rows gives NULL, so type stays null when the Acct is unknown.
                type = Scalar<int?>(conn, "SELECT MIN(OperType) FROM Operations WHERE Acct = @acct", ("@acct", acct));
                matchedBy = $"Acct={acct} (OperType {type} от базата)";
            }

            sb.AppendLine($"SQL: търсене на документ {matchedBy}.");
            if (type is null)
            {
                log = sb.ToString();
                return null;
            }

            SaleDocument? sale = null;
            // Ordering by o.ID keeps the lines in entry order. The LEFT JOINs still yield a line
            // when the good or lot is missing; those columns are then read through Text, Date or
            // the VAT default.
            using (var cmd = new MySqlCommand(
                @"SELECT o.Date, o.PartnerID, o.ObjectID, o.Note, o.GoodID, o.Qtty, o.PriceIn, o.PriceOut, o.Discount,
                         o.LotID, o.Lot, g.Name, g.Code, g.BarCode1, g.BarCode2, g.Catalog1, g.Catalog2, g.Catalog3,
                         g.Measure1, g.VATRate, l.SerialNo, l.EndDate, l.ProductionDate
                  FROM Operations o
                  LEFT JOIN Goods g ON g.ID = o.GoodID
                  LEFT JOIN Lots l ON l.ID = o.LotID
                  WHERE o.Acct = @acct AND o.OperType = @type
                  ORDER BY o.ID", conn))
            {
                cmd.Parameters.AddWithValue("@acct", acct);
                cmd.Parameters.AddWithValue("@type", type.Value);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The header is taken from the first row only. All rows of the document are
                    // assumed to share it.
                    sale ??= new SaleDocument
                    {
                        DocumentNumber = acct,
                        OperType = type.Value,
                        OperTypeLabel = new PrintCenterLaunch { OperType = type }.OperTypeLabel,
                        MatchedBy = matchedBy,
                        Date = r.GetDateTime(0),
                        PartnerId = r.GetInt32(1),
                        ObjectId = r.GetInt32(2),
                        Note = r.GetString(3),
                    };
                    sale.Lines.Add(new SaleLine
                    {
                        GoodId = r.GetInt32(4),
                        Quantity = r.GetDouble(5),
                        PriceIn = r.GetDouble(6),
                        PriceOut = r.GetDouble(7),
                        Discount = r.GetDouble(8),
                        LotId = r.GetInt32(9),
                        Lot = r.GetString(10),
                        Name = Text(r, 11),
                        Code = Text(r, 12),
                        Barcode1 = Text(r, 13),
                        Barcode2 = Text(r, 14),
                        Catalog1 = Text(r, 15),
                        Catalog2 = Text(r, 16),
                        Catalog3 = Text(r, 17),
                        Measure = Text(r, 18),
                        VatRate = r.IsDBNull(19) ? 0 : r.GetDouble(19),
                        SerialNo = Text(r, 20),
                        EndDate = Date(r, 21),
                        ProductionDate = Date(r, 22),
                    });
                }
            }

            // A type that exists but has no rows for this Acct and OperType also ends in null.
            if (sale is null)
            {
                log = sb.ToString();
                return null;
            }

            using (var cmd = new MySqlCommand(
                "SELECT Code, Company, Bulstat, eMail, City, Address FROM Partners WHERE ID = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", sale.PartnerId);
                using var r = cmd.ExecuteReader();
                // With no partner row, the partner fields keep their defaults.
                if (r.Read())
                {
                    sale.PartnerCode = r.GetString(0);
                    sale.PartnerName = r.GetString(1);
                    sale.PartnerBulstat = r.GetString(2);
                    sale.PartnerEmail = r.GetString(3);
                    sale.PartnerCity = r.GetString(4);
                    sale.PartnerAddress = r.GetString(5);
                }
            }

            sale.ObjectName = Scalar<string>(conn, "SELECT Name FROM Objects WHERE ID = @id", ("@id", sale.ObjectId)) ?? "";

            // The company with the lowest ID in Registration is taken as our own company.
            using (var cmd = new MySqlCommand("SELECT Company, Bulstat FROM Registration ORDER BY ID LIMIT 1", conn))
            using (var r = cmd.ExecuteReader())
            {
                if (r.Read())
                {
                    sale.SellerCompany = r.GetString(0);
                    sale.SellerBulstat = r.GetString(1);
                }
            }

            sb.AppendLine($"SQL: намерени {sale.Lines.Count} реда.");
            log = sb.ToString();
            return sale;
        }
        catch (Exception ex)
        {
            sb.AppendLine("SQL грешка: " + ex.Message);
            log = sb.ToString();
            return null;
        }
    }

    /// <summary>
    /// This converts to the type underneath a nullable, e.g. T = int? converts to int. NULL, DBNull
    /// or no row give default, which is null for int? and string.
    /// </summary>
    private static T? Scalar<T>(MySqlConnection conn, string sql, (string Name, object Value) p)
    {
        using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue(p.Name, p.Value);
        object? v = cmd.ExecuteScalar();
        return v is null or DBNull ? default : (T)Convert.ChangeType(v, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
    }

    private static string Text(MySqlDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);

    /// <summary>
    /// The time of day is dropped, and NULL becomes "".
    /// </summary>
    private static string Date(MySqlDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetDateTime(i).ToString("yyyy-MM-dd");
}
