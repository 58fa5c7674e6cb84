using DraftManager.Models;

namespace DraftManager.Services;

public static class DraftLicenseResolver
{
    /// <summary>Remembers a licence that the server has just confirmed valid, with its expiry.</summary>
    public static void WriteLocalCache(AppSettings settings, string eik, string validUntil)
    {
        settings.CachedEikBulstat = eik;
        settings.CachedEikValidUntil = validUntil;
        settings.LicenseValid = true;
        settings.LicenseStatusMessage = "Лиценз: валиден до " + validUntil;
    }
}
