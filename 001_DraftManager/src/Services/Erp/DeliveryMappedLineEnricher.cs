using DraftManager.Models;

namespace DraftManager.Services.Erp;

/// <summary>
/// Fills each mapped line's buyer good from the Manager's catalog, so the draft carries what the ERP
/// knows of it: code, barcodes, catalogs, measure, ratio and sale price.
/// </summary>
public static class DeliveryMappedLineEnricher
{
    public static async Task EnrichAsync(
        AppSettings settings,
        ManagerApiClient managerApi,
        ElectronicDeliveryMapMeta meta,
        CancellationToken cancellationToken = default)
    {
        var (ok, _, goods, _) = await managerApi.FetchGoodsCatalogAsync(settings, cancellationToken).ConfigureAwait(false);
        if (!ok)
            return;

        var byId = goods.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var line in meta.Lines)
        {
            // The service good has nothing to add, and an id the catalog lacks keeps the line as it is.
            if (line.SelectedBuyerGoodId is not > 0 || line.SelectedBuyerGoodId == ElectronicDeliveryMapMeta.ServiceGoodId
                || !byId.TryGetValue(line.SelectedBuyerGoodId.Value, out var good))
                continue;

            line.SelectedBuyerName = good.Name;
            line.SelectedBuyerCode = good.Code;
            line.SelectedBuyerBarcode1 = good.Barcode1;
            line.SelectedBuyerBarcode2 = good.Barcode2;
            line.SelectedBuyerCatalog2 = good.Catalog2;
            line.SelectedBuyerCatalog3 = good.Catalog3;
            if (!string.IsNullOrWhiteSpace(good.Measure))
                line.SelectedBuyerMeasure = good.Measure;
            line.SelectedBuyerItemRatio = good.Ratio > 0 ? good.Ratio : 1;
            if (good.PriceOut1 > 0)
                line.PriceOut = good.PriceOut1;
        }
    }
}
