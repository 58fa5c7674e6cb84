using System.Threading;
using System.Threading.Tasks;
using DraftManager.Models;

namespace DraftManager.Services.Erp;

/// <summary>
/// Адаптер към конкретна ERP система при обработка на чернови.
/// </summary>
public interface IErpDraftAdapter
{
    /// <summary>Идентификатор за ERP софтуер или партньор.</summary>
    string SoftwareId { get; }
    /// <summary>
    /// Прилага заглавните данни на входяща доставка към черновата.
    /// </summary>
    Task ApplyIncomingDeliveryHeadersAsync(
    AppSettings settings,
    string xmlPath,
    ElectronicDeliveryMapMeta? meta,
    ManagerApiClient managerApi,
    CancellationToken cancellationToken = default);
}
