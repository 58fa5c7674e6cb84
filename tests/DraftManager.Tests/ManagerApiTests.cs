using DraftManager.Services;
using Xunit;

namespace DraftManager.Tests;

public class ManagerApiTests
{
    [Fact]
    public async Task Partner_bridges_are_listed_and_unlinked_with_their_waiting_deliveries()
    {
        TestEnv.Sql("DELETE FROM PartnerBridges");
        TestEnv.Sql("INSERT INTO PartnerBridges (ID, SellerName, SellerBulstat, SellerTenantKey, SellerLocalPartnerId, PendingDeliveries) " +
                    "VALUES (1, 'Доставчик Алфа ООД', '112233445', 'tenant-alfa', 2, 2), (2, 'Гама Трейд ООД', '556677889', 'tenant-gama', 5, 0)");
        var (manager, settings) = TestEnv.StartManager();
        try
        {
            var api = new ManagerApiClient();
            var (ok, _, bridges) = await api.FetchPartnerBridgesAsync(settings);
            Assert.True(ok);
            Assert.Equal(("tenant-alfa", 2), (bridges[0].SellerTenantKey, bridges[0].SellerLocalPartnerId));

            // Of ids 1 and 99 only 1 exists, so one bridge is expected to be unlinked; the 2
            // matches bridge 1's PendingDeliveries.
            Assert.Equal((true, null, 1, 2), await api.UnlinkPartnerBridgesAsync(settings, new[] { 1, 99 }));
            Assert.Single((await api.FetchPartnerBridgesAsync(settings)).Bridges);

            settings.ManagerApiToken = "wrong";
            Assert.Equal((false, "Мениджър: HTTP 401 невалиден API ключ"), ((await api.FetchRegistrationAsync(settings)).Ok, (await api.FetchRegistrationAsync(settings)).Error));
            settings.ManagerApiToken = "";
            // An empty token is expected to give an empty objects list rather than an error.
            Assert.Empty(await api.FetchObjectsReferenceAsync(settings));
        }
        finally
        {
            manager.Kill();
        }
    }
}
