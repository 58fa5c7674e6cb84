/*
 * Holds one sale document read from SQL: header fields for the document, partner, object and
 * seller, plus its SaleLine rows. Totals are computed on demand from the lines rather than stored.
 * SummaryLine formats them for display in bg-BG number style, while FormatLog writes a fixed-width
 * text block with invariant formatting for log files.
 */
using System.Globalization;
using System.Text;

namespace EOrder;

internal sealed class SaleDocument
{
    public long DocumentNumber { get; set; }
    public int OperType { get; set; }
    public string OperTypeLabel { get; set; } = "";
    public DateTime? Date { get; set; }
    public int PartnerId { get; set; }
    public string PartnerName { get; set; } = "";
    public string PartnerCode { get; set; } = "";
    public string PartnerBulstat { get; set; } = "";
    public string PartnerEmail { get; set; } = "";
    public string PartnerCity { get; set; } = "";
    public string PartnerAddress { get; set; } = "";
    public int ObjectId { get; set; }
    public string ObjectName { get; set; } = "";
    public string SellerCompany { get; set; } = "";
    public string SellerBulstat { get; set; } = "";
    public string Note { get; set; } = "";
    public string MatchedBy { get; set; } = "";
    public List<SaleLine> Lines { get; } = new();

    /// <summary>
    /// Adds up each line's discounted total, so an empty list gives 0.
    /// </summary>
    public double TotalOut => Lines.Sum(l => l.LineTotal);

    public string SummaryLine
    {
        get
        {
            // Falls back to the partner id when the name is blank, and the tax-id segment is left
            // out when that field is blank.
            string partner = string.IsNullOrWhiteSpace(PartnerName) ? $"партньор #{PartnerId}" : PartnerName;
            string bs = string.IsNullOrWhiteSpace(PartnerBulstat) ? "" : $"  ЕИК {PartnerBulstat}";
            return $"{OperTypeLabel} № {DocumentNumber}  ·  {partner}{bs}  ·  {Lines.Count} реда  ·  " +
                $"{TotalOut.ToString("N2", CultureInfo.GetCultureInfo("bg-BG"))} лв.";
        }
    }

    public string FormatLog()
    {
        var sb = new StringBuilder();
        sb.AppendLine("--- sale from SQL ---");
        sb.AppendLine($"Matched by     : {MatchedBy}");
        sb.AppendLine($"Document       : {OperTypeLabel} № {DocumentNumber}  (OperType {OperType})");
        sb.AppendLine($"Date           : {(Date?.ToString("yyyy-MM-dd HH:mm") ?? "(none)")}");
        sb.AppendLine($"Object         : {ObjectName} (ID {ObjectId})");
        sb.AppendLine($"Seller         : {SellerCompany}  ЕИК {SellerBulstat}");
        sb.AppendLine($"Partner        : {PartnerName}  код {PartnerCode}  ID {PartnerId}");
        sb.AppendLine($"Partner ЕИК    : {PartnerBulstat}");
        sb.AppendLine($"Partner email  : {PartnerEmail}");
        sb.AppendLine($"Partner city   : {PartnerCity}");
        sb.AppendLine($"Note           : {Note}");
        sb.AppendLine($"Lines          : {Lines.Count}");
        // The invariant "0.00" format keeps the log the same on any machine culture, e.g. 1234.5
        // gives "1234.50".
        sb.AppendLine($"Total (out)    : {TotalOut.ToString("0.00", CultureInfo.InvariantCulture)}");
        sb.AppendLine("  GoodID  Qty        PriceOut   Disc   Code            Name");
        foreach (SaleLine l in Lines)
        {
            sb.AppendLine(
                $"  {l.GoodId,6}  " +
                $"{l.Quantity,9:0.###}  " +
                $"{l.PriceOut,9:0.00}  " +
                $"{l.Discount,5:0.##}  " +
                $"{(l.Code ?? "").PadRight(14).Substring(0, 14)}  " +
                $"{l.Name}");
        }

        return sb.ToString().TrimEnd();
    }
}

internal sealed class SaleLine
{
    public int GoodId { get; set; }
    public double Quantity { get; set; }
    public double PriceIn { get; set; }
    public double PriceOut { get; set; }
    public double Discount { get; set; }
    public double VatRate { get; set; }
    public int LotId { get; set; }
    public string SerialNo { get; set; }
    public string EndDate { get; set; }
    public string ProductionDate { get; set; }
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Barcode1 { get; set; } = "";
    public string Barcode2 { get; set; } = "";
    public string Catalog1 { get; set; } = "";
    public string Catalog2 { get; set; } = "";
    public string Catalog3 { get; set; } = "";
    public string Measure { get; set; } = "";
    public string Lot { get; set; } = "";

    public double LineTotal
    {
        get
        {
            // Discount is a percentage taken off PriceOut. For example, Quantity 3, PriceOut 10
            // and Discount 15 give a unit price of 8.5 and a line total of 25.5.
            double unit = PriceOut * (1.0 - (Discount / 100.0));
            return Quantity * unit;
        }
    }
}
