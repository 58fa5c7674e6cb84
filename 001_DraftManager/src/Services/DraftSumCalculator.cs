using System.Globalization;
using System.Xml.Linq;
using DraftManager.Models;

namespace DraftManager.Services;

public static class DraftSumCalculator
{
    /// <summary>
    /// Σ Qtty × price × (1 − Discount %) over the DataTable rows. Sales sell at PriceOut; every other
    /// kind is valued at PriceIn. A missing or unreadable value counts as 0.
    /// </summary>
    public static double CalculateDocumentSum(IEnumerable<XElement> rows, DraftKind kind)
    {
        var priceName = kind == DraftKind.Sale ? "PriceOut" : "PriceIn";
        double total = 0;
        foreach (var row in rows)
        {
            var qty = Value(row, "Qtty");
            var price = Value(row, priceName);
            var discount = Value(row, "Discount");
            total += qty * price * (1.0 - discount / 100.0);
        }

        return Math.Round(total, 2);
    }

    private static double Value(XElement row, string name)
    {
        var el = row.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        return double.TryParse(el?.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
