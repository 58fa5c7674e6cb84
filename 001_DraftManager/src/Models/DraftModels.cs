/*
 * Builds DraftCard, a read-only summary of one draft for display and for deciding whether the
 * draft can be activated. TryParse reads a draft XML file. It takes the partner, object and
 * operator IDs and the Row elements under DataTable, and gets the document sum from
 * DraftSumCalculator. For Delivery and Order it also loads the .ggmap.json metadata stored beside
 * the XML. FromClaimOffer builds a card for a platform offer that has no local file. The mapping,
 * activation and display-name properties are all derived from IsClaimOffer and ElectronicMeta.
 * DraftKindExtensions supplies the Bulgarian label for each kind.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DraftManager.Services;

namespace DraftManager.Models
{
    /// <summary>
    /// Вид Micro* чернова.
    /// </summary>
    public enum DraftKind
    {
        Delivery,
        Sale,
        Revision,
        /// <summary>Поръчка към доставчици.</summary>
        Order,
        /// <summary>Изписване.</summary>
        WriteOut
    }

    /// <summary>
    /// Init-only snapshot, so a changed draft needs a new card; ContentStamp lets callers detect
    /// such changes.
    /// </summary>
    public sealed class DraftCard
    {
        /// <summary>Пълен път до .xml</summary>
        public required string FilePath { get; init; }

        public required DraftKind Kind { get; init; }
        public int PartnerId { get; init; }
        public int ObjectId { get; init; }
        public int OperatorId { get; init; }

        /// <summary>Брой редове в DataTable.</summary>
        public int RowsCount { get; init; }

        /// <summary>Сума на документа, форматирана за показване.</summary>
        public string DocumentSumDisplay { get; init; } = "0.00";

        public System.DateTime CreatedAtUtc { get; init; }

        /// <summary>Тик на последна промяна (файл + метаданни), за сравнения след редакция.</summary>
        public long ContentStamp { get; init; }

        /// <summary>Метаданни за електронна доставка + мапинг на ред с ред (може да е <c>null</c> за обикновени чернови).</summary>
        public ElectronicDeliveryMapMeta? ElectronicMeta { get; init; }

        /// <summary>Виртуален ред от платформата (<c>claim://public-id</c>) — не чете локален файл.</summary>
        public bool IsClaimOffer { get; init; }

        public string? ClaimPublicId { get; init; }

        public string? ClaimSellerName { get; init; }

        public string? ClaimSellerBulstat { get; init; }

        public bool IsElectronicDelivery
        {
            get
            {
                // A claim offer always counts as electronic; otherwise missing metadata yields
                // false, because a null comparison against true is false.
                if (IsClaimOffer)
                    return true;
                return ElectronicMeta?.IsElectronicDelivery == true;
            }
        }

        /// <summary>Електронна доставка не е готова за пускане в Micro без съпоставяне.</summary>
        public bool RequiresGoodsMapping =>
            !IsClaimOffer &&
            IsElectronicDelivery &&
            ElectronicMeta != null &&
            !ElectronicMeta.ReadyForActive &&
            (ElectronicMeta.RequiresMapping || ElectronicMeta.Lines.Any(l => !l.IsResolvedForDraft));

        /// <summary>Черновата може да се активира: не е оферта, а електронната доставка е готова и не чака избор на контрагент.</summary>
        public bool CanActivateElectronic =>
            !IsClaimOffer &&
            (!IsElectronicDelivery ||
             ElectronicMeta == null ||
             (ElectronicMeta.ReadyForActive && !ElectronicMeta.PartnerSelectionRequired));

        /// <summary>Име на XML-файла в папката (строго като във файловата система; в UI може да се ползва другият ред).</summary>
        public string PhysicalFileName => Path.GetFileName(FilePath);

        /// <summary>
        /// Label for the UI. A claim offer numbered 0 from seller X gives "Доставка — X". An
        /// electronic draft numbered 15 with no seller gives "Доставка #15". Plain drafts, and
        /// electronic ones numbered 0, fall back to the real file name.
        /// </summary>
        public string FileName
        {
            get
            {
                var num = ElectronicMeta?.SellerDocumentNumber ?? 0;
                var seller = (IsClaimOffer ? ClaimSellerName : ElectronicMeta?.SellerName)?.Trim();
                // Every kind except Order gets the delivery label. Cards from TryParse carry
                // metadata only for Delivery and Order, so other kinds reach this label only
                // through a claim offer.
                var kindLabel = Kind == DraftKind.Order ? "Поръчка" : "Доставка";
                if (IsClaimOffer)
                    return num <= 0
                        ? $"{kindLabel} — {seller ?? "—"}"
                        : $"{kindLabel} #{num} — {seller ?? "—"}";
                if (IsElectronicDelivery && num > 0)
                    return string.IsNullOrEmpty(seller)
                        ? $"{kindLabel} #{num}"
                        : $"{kindLabel} #{num} — {seller}";
                return PhysicalFileName;
            }
        }

        public static DraftCard FromClaimOffer(PlatformClaimOffer offer, DraftKind kind = DraftKind.Delivery) =>
            new()
            {
                FilePath = "claim://" + offer.PublicId,
                Kind = kind,
                PartnerId = 0,
                ObjectId = 0,
                OperatorId = 0,
                RowsCount = offer.LineCount,
                DocumentSumDisplay = "—",
                CreatedAtUtc = offer.CreatedAtUtc.Kind == System.DateTimeKind.Utc
                    ? offer.CreatedAtUtc
                    : System.DateTime.SpecifyKind(offer.CreatedAtUtc, System.DateTimeKind.Utc),
                ContentStamp = 0,
                IsClaimOffer = true,
                ClaimPublicId = offer.PublicId,
                ClaimSellerName = offer.SellerName,
                ClaimSellerBulstat = offer.SellerPartnerBulstat,
                ElectronicMeta = new ElectronicDeliveryMapMeta
                {
                    PublicId = offer.PublicId,
                    IsElectronicDelivery = true,
                    SellerName = offer.SellerName,
                    SellerDocumentNumber = offer.SellerDocumentNumber,
                    RequiresMapping = false,
                    ReadyForActive = false
                }
            };

        /// <summary>Локално време, формат не за XML — за UI.</summary>
        public string CreatedAtDisplay => CreatedAtUtc.ToLocalTime().ToString(
            "dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("bg-BG"));

        /// <summary>
        /// Returns null for a missing file, a document without a root, or any exception while
        /// loading or reading, such as malformed XML.
        /// </summary>
        public static DraftCard? TryParse(string path, DraftKind kind)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                var doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
                var root = doc.Root;
                if (root == null)
                    return null;

                // Missing or non-numeric ID elements become 0 rather than failing the parse.
                int partner = ParseInt(FirstChild(root, "PartnerID")?.Value);
                int obj = ParseInt(FirstChild(root, "ObjectID")?.Value);
                int op = ParseInt(FirstChild(root, "OperatorID")?.Value);

                var table = FirstChild(root, "DataTable");
                // Counts only direct Row children, in any letter case, of the first DataTable;
                // with no DataTable the list is empty and the sum is computed over zero rows.
                var rows = table?.Elements().Where(e => string.Equals(e.Name.LocalName, "Row", System.StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<XElement>();

                double total = DraftSumCalculator.CalculateDocumentSum(rows, kind);
                // Only these two kinds look for mapping metadata; for every other kind
                // ElectronicMeta stays null.
                var eMeta = kind is DraftKind.Delivery or DraftKind.Order
                    ? ElectronicDeliveryMapMeta.TryLoad(path)
                    : null;

                var fi = new FileInfo(path);
                // The stamp takes the later of the two write times. With the XML at tick 100 and
                // the metadata at 150 it becomes 150, so editing only the mapping still changes
                // the stamp.
                long stamp = fi.LastWriteTimeUtc.Ticks;
                if (eMeta != null)
                {
                    // An error reading the metadata time is swallowed, so the XML time is kept
                    // instead of dropping the whole card.
                    try
                    {
                        var metaP = ElectronicDeliveryMapMeta.MetaPathFor(path);
                        if (File.Exists(metaP))
                            stamp = System.Math.Max(stamp, File.GetLastWriteTimeUtc(metaP).Ticks);
                    }
                    catch { }
                }

                // CreatedAtUtc is the file's last write time, not its creation time. The sum uses
                // the bg-BG comma separator, so 12.5 shows as "12,50".
                return new DraftCard
                {
                    FilePath = path,
                    Kind = kind,
                    PartnerId = partner,
                    ObjectId = obj,
                    OperatorId = op,
                    RowsCount = rows.Count,
                    DocumentSumDisplay = total.ToString("0.00", CultureInfo.GetCultureInfo("bg-BG")),
                    CreatedAtUtc = fi.LastWriteTimeUtc,
                    ContentStamp = stamp,
                    ElectronicMeta = eMeta,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches direct children only, by local name ignoring namespace and case; with
        /// duplicates, the first one in document order wins.
        /// </summary>
        private static XElement? FirstChild(XElement parent, string localName)
        {
            return parent.Elements().FirstOrDefault(
                e => string.Equals(e.Name.LocalName, localName, System.StringComparison.OrdinalIgnoreCase));
        }

        private static int ParseInt(string? s)
        {
            // Trims the text first; null, empty, decimal text such as "3.5", or values outside the
            // int range all yield 0.
            return int.TryParse(s?.Trim(), System.Globalization.NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var v)
                ? v
                : 0;
        }
    }

    public static class DraftKindExtensions
    {
        /// <summary>
        /// Any enum value without a label falls back to ToString.
        /// </summary>
        public static string DisplayName(this DraftKind k) => k switch
        {
            DraftKind.Delivery => "Доставка",
            DraftKind.Sale => "Продажба",
            DraftKind.Revision => "Ревизия",
            DraftKind.Order => "Поръчка",
            DraftKind.WriteOut => "Изписване",
            _ => k.ToString()
        };
    }
}
