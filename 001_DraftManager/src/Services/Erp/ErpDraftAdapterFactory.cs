/*
 * Chooses the ERP draft adapter from TargetSoftwareId after trimming and lowercasing it; every
 * value, blank or unknown ones included, yields a MicroinvestDraftAdapter.
 */
using DraftManager.Models;

namespace DraftManager.Services.Erp;

public static class ErpDraftAdapterFactory
{
    public const string Microinvest = "microinvest";

    public static IErpDraftAdapter Create(AppSettings settings)
    {
        var id = (settings.TargetSoftwareId ?? "").Trim().ToLowerInvariant();
        return id switch
        {
            Microinvest or "" => new MicroinvestDraftAdapter(),
            _ => new MicroinvestDraftAdapter()
        };
    }
}
