/*
 * Writes draft files with chosen names, rows and write times into a temp folder. It then checks
 * how TargetDraftMonitor lists them and picks the active one, and how DraftIngestService reserves
 * a free name. The Draft helper always writes partner 3, object 2 and operator 7, adds one Row per
 * tuple, and sets the file's write time, which the expected order follows.
 */
using DraftManager.Models;
using DraftManager.Services;
using EdiSuite.Tests;
using Xunit;

namespace DraftManager.Tests;

/// <summary>The board: pending drafts of a kind in the ERP's folder, and the active target.</summary>
public class BoardTests
{
    private static string Draft(string folder, string name, DateTime writtenUtc, params (double Qtty, double PriceIn, double PriceOut, double Discount)[] rows)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path,
            "<Operation><PartnerID>3</PartnerID><ObjectID>2</ObjectID><OperatorID>7</OperatorID><DataTable>" +
            string.Concat(rows.Select(r => $"<Row><Qtty>{r.Qtty}</Qtty><PriceIn>{r.PriceIn}</PriceIn><PriceOut>{r.PriceOut}</PriceOut><Discount>{r.Discount}</Discount></Row>")) +
            "</DataTable></Operation>");
        File.SetLastWriteTimeUtc(path, writtenUtc);
        return path;
    }

    [Fact]
    public void Pending_drafts_of_the_kind_newest_first_with_rows_sums_and_meta()
    {
        var folder = TestSupport.TempDir();
        var t = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        // Only Operation_Delivery_*.xml files that parse should appear in the delivery list. The
        // sale, the broken XML, the .txt and the Other_ file are all left out, although the Other_
        // file is the newest.
        var older = Draft(folder, "Operation_Delivery_1.xml", t, (2, 10, 15, 0), (1, 4, 6, 50));
        var newer = Draft(folder, "Operation_Delivery_2.xml", t.AddHours(1), (3, 1.5, 2, 0));
        // The meta saved beside the newer draft supplies its display name "Доставка #77 — Алфа"
        // and its ElectronicMeta.
        new ElectronicDeliveryMapMeta { IsElectronicDelivery = true, SellerName = "Алфа", SellerDocumentNumber = 77, ReadyForActive = true }.SaveBeside(newer);
        // A sale row is valued at PriceOut: 2 × 15 less 10% = 27,00.
        var sale = Draft(folder, "Operation_Sale_1.xml", t, (2, 10, 15, 10));
        File.WriteAllText(Path.Combine(folder, "Operation_Delivery_broken.xml"), "<not xml");
        File.WriteAllText(Path.Combine(folder, "Operation_Delivery_3.txt"), "stray");
        Draft(folder, "Other_Delivery_4.xml", t.AddHours(2), (1, 1, 1, 0));

        var list = TargetDraftMonitor.ListPending(folder, DraftKind.Delivery);

        Assert.Equal(new[] { newer, older }, list.Select(c => c.FilePath));
        Assert.Equal("Доставка #77 — Алфа", list[0].FileName);
        // 3 × 1.5 = 4,50, shown with a comma as the decimal separator.
        Assert.Equal("4,50", list[0].DocumentSumDisplay);
        Assert.Equal((2, 3, 2, 7), (list[1].RowsCount, list[1].PartnerId, list[1].ObjectId, list[1].OperatorId));
        // 2 × 10 + 1 × 4 less 50% = 20 + 2 = 22.
        Assert.Equal("22,00", list[1].DocumentSumDisplay); // PriceIn, with the row's discount
        Assert.Null(list[1].ElectronicMeta);

        // A sale is valued at its sale price.
        Assert.Equal("27,00", TargetDraftMonitor.ListPending(folder, DraftKind.Sale).Single(c => c.FilePath == sale).DocumentSumDisplay);
        // A folder that doesn't exist gives an empty list rather than an error.
        Assert.Empty(TargetDraftMonitor.ListPending(Path.Combine(folder, "missing"), DraftKind.Delivery));
    }

    [Fact]
    public void The_active_target_stays_while_it_is_there()
    {
        var folder = TestSupport.TempDir();
        var t = DateTime.UtcNow.AddMinutes(-5);
        var first = Draft(folder, "Operation_Order_1.xml", t, (1, 1, 1, 0));
        var second = Draft(folder, "Operation_Order_2.xml", t.AddMinutes(1), (1, 1, 1, 0));
        var list = TargetDraftMonitor.ListPending(folder, DraftKind.Order);

        // The active path is matched without regard to case, so the upper-cased path still picks
        // first.
        Assert.Equal(first, TargetDraftMonitor.PickActiveTarget(list, first.ToUpperInvariant())!.FilePath);
        // When the remembered target is gone, the pick falls to second, which heads the list as
        // the newest draft.
        Assert.Equal(second, TargetDraftMonitor.PickActiveTarget(list, Path.Combine(folder, "gone.xml"))!.FilePath);
        Assert.Null(TargetDraftMonitor.PickActiveTarget(Array.Empty<DraftCard>(), first));
    }

    [Fact]
    public void A_taken_draft_name_reserves_the_next_free_one()
    {
        var folder = TestSupport.TempDir();
        File.WriteAllText(Path.Combine(folder, "Operation_Delivery_metro_X.xml"), "");
        // The reservation creates the file (checked below), so a second call with the same name
        // skips _2 and gets _3.
        var first = DraftIngestService.ReserveUniquePath(folder, "Operation_Delivery_metro_X.xml");
        var second = DraftIngestService.ReserveUniquePath(folder, "Operation_Delivery_metro_X.xml");

        Assert.Equal(Path.Combine(folder, "Operation_Delivery_metro_X_2.xml"), first);
        Assert.Equal(Path.Combine(folder, "Operation_Delivery_metro_X_3.xml"), second);
        Assert.True(File.Exists(first));
    }
}
