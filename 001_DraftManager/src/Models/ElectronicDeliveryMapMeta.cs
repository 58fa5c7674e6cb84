using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DraftManager.Models
{
    /// <summary>
    /// Локален мапинг за електронна доставка до Micro* чернова.
    /// Записва се до черновата като <c>{basename}.ggmap.json</c>.
    /// </summary>
    public sealed class ElectronicDeliveryMapMeta
    {
        /// <summary>Служебна стока за непрепознати редове.</summary>
        public const int ServiceGoodId = 1;
        public const string ServiceGoodName = "Служебна стока";

        public string? SellerName { get; set; }
        public string? SellerBulstat { get; set; }
        public string? SellerTenantKey { get; set; }
        public int SellerDocumentNumber { get; set; }
        public int SellerOperationType { get; set; }
        public bool IsElectronicDelivery { get; set; }

        /// <summary>Има редове без съпоставена стока от каталога.</summary>
        public bool RequiresMapping { get; set; }

        /// <summary>Публичен идентификатор на офертата в платформата.</summary>
        public string? PublicId { get; set; } = "";

        [JsonIgnore]
        public bool IsOrderDocument => SellerOperationType == 12;

        /// <summary>Всички редове са разрешени — може да се активира.</summary>
        public bool ReadyForActive { get; set; }

        /// <summary>Доставката е към доставчик на оператора — трябва избор на наш контрагент.</summary>
        public bool PartnerSelectionRequired { get; set; }

        /// <summary>Наш контрагент (купувач) — избира се от оператора при споделена доставка.</summary>
        public int PartnerId { get; set; }
        public int ObjectId { get; set; }
        public int OperatorId { get; set; }

        /// <summary>Отстъпка от наш контрагент (%) — попълва се върху редовете при одобрение на поръчка.</summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public double PartnerDiscountPercent { get; set; }

        /// <summary>Копира процента в полето <c>Discount</c> на всеки ред (поръчка към доставчик).</summary>
        public void ApplyPartnerDiscountToLines()
        {
            // Only order documents (operation type 12) take the partner discount; for others this
            // overwrites nothing.
            if (!IsOrderDocument)
                return;
            foreach (var line in Lines)
                line.Discount = PartnerDiscountPercent;
        }

        public List<ElectronicDeliveryMapLine> Lines { get; set; } = new();

        /// <summary>
        /// For "a.xml" the mapping file is "a.ggmap.json", since ChangeExtension replaces the last
        /// extension.
        /// </summary>
        public static string MetaPathFor(string xmlPath) =>
            Path.ChangeExtension(xmlPath, ".ggmap.json");

        /// <summary>Трие метаданните до .xml чернова при изтриване на черновата.</summary>
        public static void TryDeleteBeside(string xmlPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(xmlPath))
                    return;
                var metaPath = MetaPathFor(xmlPath);
                if (File.Exists(metaPath))
                    File.Delete(metaPath);
            }
            catch
            {
                /* игнорирай */
            }
        }

        /// <summary>
        /// Returns null when the file is missing or the JSON cannot be read, which callers treat as
        /// an ordinary draft.
        /// </summary>
        public static ElectronicDeliveryMapMeta? TryLoad(string xmlPath)
        {
            try
            {
                var metaPath = MetaPathFor(xmlPath);
                if (!File.Exists(metaPath))
                    return null;
                var json = File.ReadAllText(metaPath);
                return JsonConvert.DeserializeObject<ElectronicDeliveryMapMeta>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites any existing mapping file; IO errors propagate to the caller.
        /// </summary>
        public void SaveBeside(string xmlPath)
        {
            var metaPath = MetaPathFor(xmlPath);
            File.WriteAllText(metaPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>Задава служебна стока (код 1 — «Служебна стока») на непрепознатите редове.</summary>
        public void AssignServiceGoodsToUnresolved()
        {
            foreach (var line in Lines)
            {
                // A line keeps its own choice only if it points to a real good other than the
                // service good, has no measure mismatch and is mapped or confirmed.
                var hasSelection = line.SelectedBuyerGoodId is > 0 and not ServiceGoodId &&
                    !line.MeasureMismatch &&
                    (line.Mapped || line.ConfirmedLocally);
                if (hasSelection)
                {
                    line.UsedServiceGood = false;
                    continue;
                }

                // Every other line is forced onto the service good with the seller's measure and
                // its mapped and confirmed flags cleared.
                line.SelectedBuyerGoodId = ServiceGoodId;
                line.SelectedBuyerName = ServiceGoodName;
                line.SelectedBuyerMeasure = line.SellerMeasure;
                line.UsedServiceGood = true;
                line.ConfirmedLocally = false;
                line.Mapped = false;
            }

            // After this pass every line has a positive good, so ReadyForActive is true; an empty
            // list also counts as ready here.
            ReadyForActive = Lines.Count == 0 || Lines.All(l => l.SelectedBuyerGoodId is > 0);
            // RequiresMapping stays true while any line uses the service good, even though the
            // draft is ready.
            RequiresMapping = Lines.Any(l => l.UsedServiceGood || (!l.Mapped && !l.ConfirmedLocally));
        }

        public void RecalcFlags()
        {
            RequiresMapping = Lines.Any(l => !l.IsResolvedForDraft);
            // Unlike AssignServiceGoodsToUnresolved, an empty line list is not ready here.
            ReadyForActive = Lines.Count > 0 && Lines.All(l => l.IsResolvedForDraft);
        }
    }

    public sealed class ElectronicDeliveryMapLine
    {
        public int RowNumber { get; set; }

        public int SellerGoodId { get; set; }
        public int? SellerProductId { get; set; }
        public string? Code { get; set; }
        public string? Barcode1 { get; set; }
        public string? Catalog1 { get; set; }
        public string? SellerMeasure { get; set; }

        public double Quantity { get; set; }
        public double PriceIn { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public double PriceOut { get; set; }
        public double Discount { get; set; }
        public double VatValue { get; set; } = 0.20;
        public int VatFlag { get; set; } = 1;
        public string Name { get; set; } = "";

        public int LotId { get; set; } = 1;
        public string? LotName { get; set; }
        public string? SerialNo { get; set; }
        public string? EndDate { get; set; }
        public string? ProductionDate { get; set; }

        /// <summary>Редът е съпоставен чрез платформения мапинг.</summary>
        public bool Mapped { get; set; }

        /// <summary>Има адекватен ред с различна мерна единица — изисква ръчно потвърждение.</summary>
        public bool MeasureMismatch { get; set; }

        /// <summary>Стока на купувача, предложена от платформата.</summary>
        public int? PlatformBuyerGoodId { get; set; }
        public string? PlatformBuyerName { get; set; }
        public string? PlatformBuyerMeasure { get; set; }

        /// <summary>Стока за активиране в Micro* (избрана от оператора).</summary>
        public int? SelectedBuyerGoodId { get; set; }
        public string? SelectedBuyerName { get; set; }
        public string? SelectedBuyerMeasure { get; set; }
        public string? SelectedBuyerCode { get; set; }
        public string? SelectedBuyerBarcode1 { get; set; }
        public string? SelectedBuyerBarcode2 { get; set; }
        public string? SelectedBuyerCatalog2 { get; set; }
        public string? SelectedBuyerCatalog3 { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public double SelectedBuyerItemRatio { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public string? PriceChangeArrow { get; set; }

        /// <summary>Пусната е «Служебна стока» (код 1) за непрепознат ред.</summary>
        public bool UsedServiceGood { get; set; }

        /// <summary>
        /// Съпоставката е потвърдена локално от оператора.
        /// </summary>
        public bool ConfirmedLocally { get; set; }

        /// <summary>
        /// A service-good line counts as resolved regardless of measure or confirmation; any other
        /// good needs matching measures and either platform mapping or local confirmation.
        /// </summary>
        [JsonIgnore]
        public bool IsResolvedForDraft =>
            SelectedBuyerGoodId is > 0 &&
            (SelectedBuyerGoodId == ElectronicDeliveryMapMeta.ServiceGoodId || (!MeasureMismatch && (Mapped || ConfirmedLocally)));
    }
}
