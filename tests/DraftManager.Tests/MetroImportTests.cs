using System.Xml.Linq;
using DraftManager.Models;
using DraftManager.Services;
using DraftManager.Services.Metro;
using EdiSuite.Tests;
using Xunit;

namespace DraftManager.Tests;

/// <summary>METRO import against the Manager and METRO stand-ins.</summary>
public class MetroImportTests : IDisposable
{
    /// <summary>
    /// Barcode of the article the catalog doesn't know; the import is expected to create a good for
    /// it.
    /// </summary>
    private const string NewGoodBarcode = "5900000000018";
    private readonly System.Diagnostics.Process _manager;
    private readonly System.Diagnostics.Process _metro;
    private readonly AppSettings _settings;
    private readonly string _waiting = TestSupport.TempDir();
    private readonly string _processedStore = Path.Combine(AppContext.BaseDirectory, "metro-processed-transactions.json");

    public MetroImportTests()
    {
        TestEnv.Sql("DELETE FROM Goods WHERE BarCode1 = @p0", NewGoodBarcode);
        File.Delete(_processedStore);
        (_manager, _settings) = TestEnv.StartManager();
        var port = TestSupport.FreePort();
        _metro = TestSupport.StartStub("metro", port, Path.Combine(TestSupport.Root, "stubs", "metro-data.json"));
        Environment.SetEnvironmentVariable(MetroEInvoiceClient.BaseUrlEnvVar, $"http://127.0.0.1:{port}");
        _settings.MetroImportEnabled = true;
        _settings.MetroEmail = "buyer@shop.test";
        _settings.MetroPassword = "metro-pass";
    }

    public void Dispose()
    {
        _manager.Kill();
        _metro.Kill();
        File.Delete(_processedStore);
    }

    [Fact]
    public async Task A_new_tax_invoice_becomes_a_mapped_draft_once()
    {
        // In the stub an invoice's date is today minus its daysAgo, at 09:00 UTC, so the data file
        // holds no fixed dates and the same invoices come back on any day.
        var (created, error) = await new MetroInboxService().IngestAsync(_settings, _waiting, new ManagerApiClient());

        Assert.Equal(1, created);
        Assert.Null(error);
        // The draft is named after the METRO transaction id, and its map meta lies beside it with
        // the .ggmap.json extension.
        var xml = Path.Combine(_waiting, "Operation_Delivery_metro_TX-1001.xml");
        Assert.Equal(new[] { xml, Path.ChangeExtension(xml, ".ggmap.json") }.OrderBy(x => x), Directory.GetFiles(_waiting).OrderBy(x => x));

        var meta = ElectronicDeliveryMapMeta.TryLoad(xml)!;
        Assert.Equal(4, meta.PartnerId); // METRO's EIK in the partners
        Assert.Equal((1, 2), (meta.ObjectId, meta.OperatorId));
        Assert.Equal(2, meta.Lines[0].SelectedBuyerGoodId); // by barcode
        Assert.Equal(1.20, meta.Lines[0].PriceOut);
        var newGood = meta.Lines[1];
        Assert.True(newGood.SelectedBuyerGoodId > 4, "a good is created for the unknown barcode");
        Assert.Equal(NewGoodBarcode, newGood.SelectedBuyerBarcode1);
        Assert.True(meta.ReadyForActive);

        var card = DraftCard.TryParse(xml, DraftKind.Delivery)!;
        Assert.Equal((4, 1, 2, 2), (card.PartnerId, card.ObjectId, card.OperatorId, card.RowsCount));
        // 12 × 0.75 + 5 × 1.8 = 9 + 9 = 18,00 in Bulgarian number format.
        Assert.Equal((12 * 0.75 + 5 * 1.8).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("bg-BG")), card.DocumentSumDisplay);
        Assert.All(XDocument.Load(xml).Descendants("Note"), n => Assert.StartsWith("0100012345 | ", n.Value));

        // The pro forma is remembered; the other company's invoice is tried again and reported.
        var (again, againError) = await new MetroInboxService().IngestAsync(_settings, _waiting, new ManagerApiClient());
        Assert.Equal(0, again);
        Assert.Equal("МЕТРО фактура 0100012346: ЕИК на получателя 999888777 не съвпада с Registration ЕИК 203040506 " +
                     "(Тестова Търговия ЕООД). Черновата не е създадена.", againError);
        // No file is added on the second run.
        Assert.Equal(2, Directory.GetFiles(_waiting).Length);
        // Only TX-1001 and TX-1003 are stored, so the invoice whose buyer EIK differs from the
        // registration's is fetched and refused again on every run.
        Assert.Equal(new[] { "TX-1001", "TX-1003" }, MetroProcessedStore.Load().OrderBy(x => x));
    }

    [Fact]
    public async Task A_processed_list_that_cannot_be_read_stops_the_import_and_is_kept()
    {
        // A truncated JSON array; the import must stop and leave this text as it is, so the
        // entries in it aren't lost by a rewrite.
        const string damaged = "[\"TX-1001\",";
        File.WriteAllText(_processedStore, damaged);
        var (created, error) = await new MetroInboxService().IngestAsync(_settings, _waiting, new ManagerApiClient());

        Assert.Equal(0, created);
        Assert.StartsWith("МЕТРО: не може да се прочете списъкът с обработените фактури — ", error);
        Assert.Empty(Directory.GetFiles(_waiting));
        Assert.Equal(damaged, File.ReadAllText(_processedStore));
    }

    [Fact]
    public async Task Wrong_credentials_give_the_login_error()
    {
        _settings.MetroPassword = "wrong";
        var (created, error) = await new MetroInboxService().IngestAsync(_settings, _waiting, new ManagerApiClient());

        Assert.Equal(0, created);
        // The text after the dash is the stub's own 401 message, passed through from the login
        // response.
        Assert.Equal("МЕТРО: неуспешен вход — HTTP 401 грешен имейл или парола", error);
        Assert.Empty(Directory.GetFiles(_waiting));
    }

    [Fact]
    public void The_buyers_eik_is_read_past_the_articles_gtins()
    {
        // The stub's PDF has the title, the seller, the buyer, one line per article starting with
        // its GTIN, and the buyer's EIK on the last line.
        var pdf = MetroPdf("TX-1001");
        Assert.True(MetroEInvoiceClient.PdfLooksLikeTaxInvoice(pdf));
        // With the articles' GTINs excluded, the buyer's EIK is the number left; a GTIN given with
        // a leading zero still counts as excluded, which fits BarcodesMatch below.
        Assert.Equal("203040506", MetroEInvoiceClient.TryExtractBuyerEikFromPdf(pdf, new[] { "3800123456789", "05900000000018" }));
        // With nothing excluded, the first article's GTIN is returned instead, which is why the
        // articles must be passed in.
        Assert.Equal("3800123456789", MetroEInvoiceClient.TryExtractBuyerEikFromPdf(pdf, Array.Empty<string>()));
        // TX-1003, which is kept in the processed list without a draft, is not taken for a tax
        // invoice.
        Assert.False(MetroEInvoiceClient.PdfLooksLikeTaxInvoice(MetroPdf("TX-1003")));
        Assert.True(MetroEInvoiceClient.BarcodesMatch("03800123456789", "3800123456789"));
        // Values with nothing but zeros, or nothing at all, don't count as a match.
        Assert.False(MetroEInvoiceClient.BarcodesMatch("", "000"));
    }

    private byte[] MetroPdf(string transactionId)
    {
        var client = new MetroEInvoiceClient();
        // Blocks on the async calls. The token is the third element of LoginAsync's result, and
        // the stub answers 404 for any account id other than the data file's cdmAccountId.
        var (_, _, token, _, _) = client.LoginAsync(_settings.MetroEmail, _settings.MetroPassword).GetAwaiter().GetResult();
        return client.FetchInvoicePdfAsync(token, "CDM-100200", transactionId).GetAwaiter().GetResult().Pdf;
    }
}
