/*
 * Writes mapping results into an ERP draft XML in place. SetHeaderIds sets PartnerID, ObjectID and
 * OperatorID under the root. Rewrite calls it, reloads the file and rebuilds DataTable from the
 * meta's lines.
 */
using System.Globalization;
using System.Xml.Linq;
using DraftManager.Models;

namespace DraftManager.Services.Erp;

/// <summary>
/// Writes the mapping into the ERP's draft XML: the header ids, and one DataTable Row per line in
/// the buyer's goods and measure.
/// </summary>
public static class DeliveryMapXmlRewriter
{
    public static void SetHeaderIds(string xmlPath, int partnerId, int objectId, int operatorId)
    {
        var doc = XDocument.Load(xmlPath, LoadOptions.PreserveWhitespace);
        // A file with no root element throws before anything is written.
        var root = doc.Root ?? throw new InvalidDataException("празна чернова: " + xmlPath);
        // Names are matched case-insensitively; a missing element is appended at the end of the
        // root.
        SetChild(root, "PartnerID", partnerId);
        SetChild(root, "ObjectID", objectId);
        SetChild(root, "OperatorID", operatorId);
        doc.Save(xmlPath);
    }

    /// <summary>
    /// Replaces the rows. A line's quantity is turned into the buyer's measure by its ratio and the
    /// price the other way, so a row's value stays the seller's.
    /// </summary>
    public static void Rewrite(string xmlPath, ElectronicDeliveryMapMeta meta)
    {
        SetHeaderIds(xmlPath, meta.PartnerId, meta.ObjectId, meta.OperatorId);
        // Reloaded after SetHeaderIds has saved, this time without PreserveWhitespace.
        var doc = XDocument.Load(xmlPath);
        var root = doc.Root!;
        var table = Child(root, "DataTable");
        if (table == null)
        {
            table = new XElement("DataTable");
            root.Add(table);
        }

        // Every existing row goes; afterwards the table holds only the meta's lines.
        table.RemoveNodes();
        foreach (var line in meta.Lines)
        {
            // A ratio of 0 or less counts as 1. E.g. 2 boxes of 12 at PriceIn 24 become Qtty 24 at
            // PriceIn 2, still 48 in all; PriceOut isn't divided.
            var ratio = line.SelectedBuyerItemRatio > 0 ? line.SelectedBuyerItemRatio : 1;
            // Unmapped fields fall back to the service good id, the seller's line name and
            // measure, or an empty string.
            table.Add(new XElement("Row",
                new XElement("GoodID", line.SelectedBuyerGoodId ?? ElectronicDeliveryMapMeta.ServiceGoodId),
                new XElement("Code", line.SelectedBuyerCode ?? ""),
                new XElement("Name", line.SelectedBuyerName ?? line.Name),
                new XElement("Barcode1", line.SelectedBuyerBarcode1 ?? ""),
                new XElement("Measure", line.SelectedBuyerMeasure ?? line.SellerMeasure ?? ""),
                new XElement("Qtty", Num(line.Quantity * ratio)),
                new XElement("PriceIn", Num(line.PriceIn / ratio)),
                new XElement("PriceOut", Num(line.PriceOut)),
                new XElement("Discount", Num(line.Discount)),
                new XElement("VATRate", Num(line.VatValue)),
                new XElement("LotID", line.LotId),
                new XElement("Lot", line.LotName ?? ""),
                new XElement("SerialNo", line.SerialNo ?? ""),
                new XElement("EndDate", line.EndDate ?? ""),
                new XElement("ProductionDate", line.ProductionDate ?? "")));
        }

        doc.Save(xmlPath);
    }

    private static XElement? Child(XElement parent, string name) =>
        parent.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));

    private static void SetChild(XElement root, string name, int value)
    {
        var el = Child(root, name);
        if (el == null)
            root.Add(new XElement(name, value));
        else
            el.Value = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Up to six decimals in the invariant culture, with no trailing zeros: 2.50 gives "2.5", 1/3
    /// gives "0.333333".
    /// </summary>
    private static string Num(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
}
