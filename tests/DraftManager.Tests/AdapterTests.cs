using System.Xml.Linq;
using DraftManager.Models;
using DraftManager.Services;
using DraftManager.Services.Erp;
using EdiSuite.Tests;
using Xunit;

namespace DraftManager.Tests;

/// <summary>The ERP adapter on a draft, against the Manager stand-in.</summary>
public class AdapterTests : IDisposable
{
    private readonly System.Diagnostics.Process _manager;
    private readonly AppSettings _settings;
    private readonly string _map = Path.Combine(AppContext.BaseDirectory, "eik-partner-map.json");

    public AdapterTests()
    {
        (_manager, _settings) = TestEnv.StartManager();
        File.Delete(_map);
    }

    public void Dispose()
    {
        _manager.Kill();
        File.Delete(_map);
    }

    /// <summary>
    /// Each call writes into a fresh temp folder; the empty DataTable shows whether the adapter
    /// adds rows from the meta's lines.
    /// </summary>
    private static string Stub()
    {
        var path = Path.Combine(TestSupport.TempDir(), "Operation_Delivery_e.xml");
        File.WriteAllText(path, "<Operation><PartnerID>0</PartnerID><ObjectID>0</ObjectID><OperatorID>0</OperatorID><DataTable /></Operation>");
        return path;
    }

    /// <summary>
    /// One mapped line pointing at buyer good 2; operationType becomes SellerOperationType, and the
    /// first test passes 12 and expects the partner's discount on the line.
    /// </summary>
    private static ElectronicDeliveryMapMeta Meta(string bulstat, int operationType = 2) => new()
    {
        IsElectronicDelivery = true,
        SellerBulstat = bulstat,
        SellerName = "Продавач",
        SellerOperationType = operationType,
        Lines = { new ElectronicDeliveryMapLine { Name = "Вода", Quantity = 4, PriceIn = 0.8, SelectedBuyerGoodId = 2, Mapped = true } },
    };

    private Task Apply(string xml, ElectronicDeliveryMapMeta meta) =>
        new MicroinvestDraftAdapter().ApplyIncomingDeliveryHeadersAsync(_settings, xml, meta, new ManagerApiClient());

    [Fact]
    public async Task A_single_partner_is_taken_and_the_draft_rewritten_with_the_catalogs_good()
    {
        var xml = Stub();
        // The EIK carries a "BG " prefix, yet the test expects partner 2 to be found, so the
        // prefix must not get in the way of the lookup.
        var meta = Meta("BG 112233445", operationType: 12);
        await Apply(xml, meta);

        Assert.Equal((2, false), (meta.PartnerId, meta.PartnerSelectionRequired));
        Assert.Equal(5, meta.Lines[0].Discount); // an order takes the partner's discount
        Assert.Equal(("G002", "3800123456789", 1.20), (meta.Lines[0].SelectedBuyerCode, meta.Lines[0].SelectedBuyerBarcode1, meta.Lines[0].PriceOut));
        var card = DraftCard.TryParse(xml, DraftKind.Delivery)!;
        // Object 1 and operator 2 come from the adapter, not from the draft, which had zeros;
        // RowsCount 1 means the meta's single line was written as a row.
        Assert.Equal((2, 1, 2, 1), (card.PartnerId, card.ObjectId, card.OperatorId, card.RowsCount));
        Assert.Equal("2", XDocument.Load(xml).Descendants("GoodID").Single().Value);
        Assert.Equal(2, ElectronicDeliveryMapMeta.TryLoad(xml)!.PartnerId);
    }

    [Fact]
    public async Task Several_partners_ask_for_a_choice_unless_one_is_remembered()
    {
        var xml = Stub();
        var meta = Meta("556677889");
        // With no lines, only the partner choice is exercised.
        meta.Lines.Clear();
        await Apply(xml, meta);

        Assert.Equal((0, true), (meta.PartnerId, meta.PartnerSelectionRequired));
        Assert.Equal("0", XDocument.Load(xml).Root!.Element("PartnerID")!.Value);
        // A draft that still waits for a partner choice can't be activated.
        Assert.False(DraftCard.TryParse(xml, DraftKind.Delivery)!.CanActivateElectronic);

        // The remembered choice is keyed by EIK and tenant key, so SellerTenantKey is set to the
        // same key before applying again.
        EikPartnerMapStore.Remember("556677889", "tenant-gama", 6);
        meta.SellerTenantKey = "tenant-gama";
        await Apply(xml, meta);
        Assert.Equal((6, false), (meta.PartnerId, meta.PartnerSelectionRequired));
        Assert.Equal("6", XDocument.Load(xml).Root!.Element("PartnerID")!.Value);

        // The choice belongs to that seller only.
        meta.SellerTenantKey = "tenant-other";
        await Apply(xml, meta);
        Assert.True(meta.PartnerSelectionRequired);
    }

    [Fact]
    public async Task An_unknown_seller_falls_back_to_the_service_partner()
    {
        var xml = Stub();
        var meta = Meta("000111222");
        await Apply(xml, meta);
        // The test expects an EIK with no partner to get the fixed service partner rather than a
        // required choice.
        Assert.Equal(MicroinvestDraftAdapter.ServicePartnerId, meta.PartnerId);
    }
}
