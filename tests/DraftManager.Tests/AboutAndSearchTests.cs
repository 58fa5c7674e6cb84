using DraftManager.Services;
using Xunit;

namespace DraftManager.Tests;

/// <summary>The About window's licence check and the supplier mappings window's search.</summary>
public class AboutAndSearchTests
{
    [Fact]
    public async Task The_licence_check_refuses_here_and_rejects_an_implausible_eik_without_asking()
    {
        // The licence address doesn't resolve here: the server can't be asked, and nothing is valid.
        var here = await EikLicenseClient.CheckAsync("BG 203-040-506", "some-token");
        Assert.False(here.Valid);
        Assert.False(here.Reachable);
        Assert.StartsWith("Не може да се провери лицензът", here.Message);

        // A five-digit EIK is refused locally, so Reachable stays true even though the licence
        // address doesn't resolve here.
        var implausible = await EikLicenseClient.CheckAsync("12345", "some-token");
        Assert.Equal((false, true, "Невалиден ЕИК."), (implausible.Valid, implausible.Reachable, implausible.Message));

        // A blank token is also refused without asking, giving the no-subscription message.
        var noToken = await EikLicenseClient.CheckAsync("203040506", " ");
        Assert.Equal((false, true, EikLicenseClient.NoSubscriptionMessage), (noToken.Valid, noToken.Reachable, noToken.Message));
    }

    [Fact]
    public void A_row_is_kept_only_when_every_token_is_in_one_of_its_fields()
    {
        string[] row = { "Доставчик Алфа ООД", "112233445", "tenant-alfa", "2" };
        bool Keeps(string text) => CatalogTextSearch.Tokens(text).All(t => CatalogTextSearch.AnyContains(row, t));

        // Runs of spaces separate tokens and empty tokens are dropped.
        Assert.Equal(new[] { "алфа", "1122" }, CatalogTextSearch.Tokens("  алфа   1122 "));
        Assert.True(Keeps("алфа 1122"));
        // "TENANT" matches "tenant-alfa", so matching ignores case.
        Assert.True(Keeps("TENANT"));
        Assert.False(Keeps("алфа 999"));
        // "алфа1122" is one token that no single field contains, so the row is dropped although
        // both parts are present.
        Assert.False(Keeps("алфа1122"));
        Assert.Empty(CatalogTextSearch.Tokens("   "));
    }
}
