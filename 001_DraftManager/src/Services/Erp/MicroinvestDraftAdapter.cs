/*
 * Prepares an incoming delivery mapping for the target ERP. It picks an object for the signed-in
 * operator, resolves the seller to a partner and applies the local object and operator choices. It
 * then enriches mapped lines when needed, saves the mapping beside the XML and rewrites the XML
 * from it. Partner resolution first asks ManagerApiClient to search by normalized BULSTAT digits
 * and seller name, then falls back to matching the partner reference list locally. When several
 * partners match, it uses a remembered choice from EikPartnerMapStore or reports that the user
 * must pick. Results travel in PartnerResolveResult, and a missing partner falls back to
 * ServicePartnerId.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraftManager.Models;

namespace DraftManager.Services.Erp;

/// <summary>
/// Carries the outcome of a partner lookup. None (Id 0, NeedsSelection false) means nothing
/// matched. NeedsSelection true means two or more partners matched with no remembered choice, and
/// Candidates lists them.
/// </summary>
public readonly struct PartnerResolveResult
{
    public static PartnerResolveResult None => new(0, 0, false, Array.Empty<PartnerBulstatMatch>());

    public PartnerResolveResult(int id, double discount, bool needsSelection,
        System.Collections.Generic.IReadOnlyList<PartnerBulstatMatch> candidates)
    {
        Id = id;
        Discount = discount;
        NeedsSelection = needsSelection;
        // Null candidates become an empty array, so Candidates can always be enumerated without a
        // null check.
        Candidates = candidates ?? Array.Empty<PartnerBulstatMatch>();
    }

    public int Id { get; }
    public double Discount { get; }
    public bool NeedsSelection { get; }
    public System.Collections.Generic.IReadOnlyList<PartnerBulstatMatch> Candidates { get; }
}

public sealed class MicroinvestDraftAdapter : IErpDraftAdapter
{
    public const int ServicePartnerId = 1;

    /// <summary>
    /// Maps a missing partner to the service partner: 0 or -3 give 1, while 42 stays 42.
    /// </summary>
    public static int PartnerOrService(int partnerId) => partnerId > 0 ? partnerId : ServicePartnerId;

    public string SoftwareId => ErpDraftAdapterFactory.Microinvest;

    /// <summary>
    /// The steps run in a fixed order. The object is ensured first, partner resolution runs before
    /// ApplyLocalObjectOperator, and the mapping is saved beside the XML before the XML is
    /// rewritten from it.
    /// </summary>
    public async Task ApplyIncomingDeliveryHeadersAsync(
        AppSettings settings,
        string xmlPath,
        ElectronicDeliveryMapMeta meta,
        ManagerApiClient? managerApi,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(meta);
        // A blank path ends the method before any API call, settings change or file write.
        if (string.IsNullOrWhiteSpace(xmlPath)) return;

        await EnsureObjectOperatorAsync(settings, managerApi, cancellationToken).ConfigureAwait(false);

        var resolved = await ResolvePartnerDetailedAsync(
            settings,
            managerApi,
            meta.SellerBulstat,
            cancellationToken,
            sellerName: meta.SellerName,
            sellerTenantKey: meta.SellerTenantKey).ConfigureAwait(false);
        ApplyPartnerResolve(meta, resolved);

        // Runs after partner resolution, so the configured object and operator replace the values
        // in the mapping. SelectedObjectId may just have been filled in by
        // EnsureObjectOperatorAsync.
        ApplyLocalObjectOperator(settings, meta);

        // Enrichment runs only when some line maps to a real good other than the service good;
        // lines mapped only to the service good skip the API round trip.
        if (managerApi != null && meta.Lines is { Count: > 0 }
            && meta.Lines.Exists(l => l.SelectedBuyerGoodId is > 0 and not ElectronicDeliveryMapMeta.ServiceGoodId))
        {
            await DeliveryMappedLineEnricher.EnrichAsync(settings, managerApi, meta, cancellationToken).ConfigureAwait(false);
            // For orders, the partner discount is applied again once enrichment has run, before
            // the mapping is saved.
            if (meta.IsOrderDocument)
                meta.ApplyPartnerDiscountToLines();
        }

        meta.SaveBeside(xmlPath);

        // Unlike the enrichment check, any positive good id counts here, the service good
        // included. Without one, only the partner, object and operator ids in the header are set.
        if (meta.Lines is { Count: > 0 } && meta.Lines.Exists(l => l.SelectedBuyerGoodId is > 0))
            DeliveryMapXmlRewriter.Rewrite(xmlPath, meta);
        else
            DeliveryMapXmlRewriter.SetHeaderIds(xmlPath, meta.PartnerId, meta.ObjectId, meta.OperatorId);
    }

    /// <summary>Применява локалния избор от настройките (обект / оператор) върху мапинга.</summary>
    public static void ApplyLocalObjectOperator(AppSettings settings, ElectronicDeliveryMapMeta meta)
    {
        // Each setting replaces the mapping's value only when positive. The operator is applied
        // only to electronic deliveries, so other documents keep their OperatorId.
        if (settings.SelectedObjectId > 0)
            meta.ObjectId = settings.SelectedObjectId;

        if (meta.IsElectronicDelivery && settings.SelectedUserId > 0)
            meta.OperatorId = settings.SelectedUserId;
    }

    /// <summary>При налична сесия на оператор, ако обект не е избран — избира първия наличен.</summary>
    public static async Task EnsureObjectOperatorAsync(AppSettings settings, ManagerApiClient? managerApi,
        CancellationToken cancellationToken = default)
    {
        // This runs only when an operator is signed in, no object is chosen yet and the API is
        // available. A single object is taken even with a non-positive id, but the check below
        // then rejects it.
        if (settings.SelectedUserId <= 0) return;
        if (settings.SelectedObjectId > 0 || managerApi is null) return;

        // The catch-all also swallows cancellation and API failures. Document processing then goes
        // on with no object chosen.
        try
        {
            var objects = await managerApi.FetchObjectsReferenceAsync(settings, cancellationToken).ConfigureAwait(false);
            if (objects.Count == 0) return;

            MicroinvestRefRow? chosen = null;
            // A single object is taken as is. Among several, the first with a positive id wins:
            // ids 0, 7, 3 choose 7.
            if (objects.Count == 1)
                chosen = objects[0];
            else
            {
                foreach (var o in objects)
                {
                    if (o.Id > 0)
                    {
                        chosen = o;
                        break;
                    }
                }
            }

            if (chosen is null || chosen.Id <= 0) return;

            settings.SelectedObjectId = chosen.Id;
            settings.SelectedObjectName = chosen.Name ?? "";
            // Changes the caller's settings object and persists it, so later calls return early
            // because an object is already chosen. A failing save leaves the choice in memory
            // only.
            try { settings.Save(); } catch { /* best-effort */ }
        }
        catch
        {
            /* не блокира обработката на документа */
        }
    }

    public static void ApplyPartnerResolve(ElectronicDeliveryMapMeta meta, PartnerResolveResult resolved)
    {
        // An ambiguous seller clears the partner instead of falling back to the service partner,
        // and flags the mapping for the user to pick.
        if (resolved.NeedsSelection)
        {
            meta.PartnerId = 0;
            meta.PartnerSelectionRequired = true;
            return;
        }

        meta.PartnerSelectionRequired = false;
        meta.PartnerId = PartnerOrService(resolved.Id);
        // The discount is taken only for a real partner on an order. A service-partner fallback
        // (resolved.Id 0 becoming PartnerId 1) leaves the discount untouched.
        if (meta.IsOrderDocument && resolved.Id > 0)
        {
            meta.PartnerDiscountPercent = resolved.Discount;
            meta.ApplyPartnerDiscountToLines();
        }
    }

    /// <summary>(Id, Discount) на партньор по БУЛСТАТ — при няколко важи запомненият избор.</summary>
    public static async Task<(int Id, double Discount)> ResolvePartnerByBulstatAsync(
        AppSettings settings,
        ManagerApiClient? managerApi,
        string? sellerBulstat,
        CancellationToken cancellationToken = default,
        System.Collections.Generic.IReadOnlyList<MicroinvestRefRow>? partnersCache = null,
        string? sellerName = null,
        string? sellerTenantKey = null)
    {
        var d = await ResolvePartnerDetailedAsync(settings, managerApi, sellerBulstat, cancellationToken, partnersCache, sellerName, sellerTenantKey)
            .ConfigureAwait(false);
        // An ambiguous result is reported as Id 0, the same as no match. Only
        // ResolvePartnerDetailedAsync tells the two apart.
        return (d.NeedsSelection ? 0 : d.Id, d.Discount);
    }

    /// <summary>Id на партньор по БУЛСТАТ (back-compat).</summary>
    public static async Task<int> ResolvePartnerIdByBulstatAsync(
        AppSettings settings,
        ManagerApiClient? managerApi,
        string? sellerBulstat,
        CancellationToken cancellationToken = default,
        System.Collections.Generic.IReadOnlyList<MicroinvestRefRow>? partnersCache = null,
        string? sellerName = null,
        string? sellerTenantKey = null)
    {
        var r = await ResolvePartnerByBulstatAsync(settings, managerApi, sellerBulstat, cancellationToken, partnersCache, sellerName, sellerTenantKey)
            .ConfigureAwait(false);
        return r.Id;
    }

    public static async Task<PartnerResolveResult> ResolvePartnerDetailedAsync(
        AppSettings settings,
        ManagerApiClient? managerApi,
        string? sellerBulstat,
        CancellationToken cancellationToken = default,
        System.Collections.Generic.IReadOnlyList<MicroinvestRefRow>? partnersCache = null,
        string? sellerName = null,
        string? sellerTenantKey = null)
    {
        var want = NormalizeBulstat(sellerBulstat);
        // Returns None without any request when there is no API client, or when the seller has
        // neither digits in its BULSTAT nor a name.
        if ((want.Length == 0 && string.IsNullOrWhiteSpace(sellerName)) || managerApi is null)
            return PartnerResolveResult.None;

        // The server search runs with the normalized digits, which may be empty when only the name
        // is known.
        var matches = (await managerApi.FindPartnersByBulstatAsync(settings, want, cancellationToken, sellerName)
            .ConfigureAwait(false)).Matches.ToList();

        // The local fallback runs only when there are digits, because CollectLocalMatches compares
        // numbers. Passing partnersCache avoids fetching the reference list for every call.
        // Matches built locally set no Discount.
        if (matches.Count == 0 && want.Length > 0)
        {
            var partners = partnersCache ?? await managerApi.FetchPartnersReferenceAsync(settings, cancellationToken).ConfigureAwait(false);
            matches = CollectLocalMatches(partners, want);
        }

        if (matches.Count == 0)
            return PartnerResolveResult.None;
        if (matches.Count == 1)
            return new PartnerResolveResult(matches[0].Id, matches[0].Discount, false, matches);

        // With several matches, a stored choice for this BULSTAT and tenant key is used only if it
        // is still among the candidates. Otherwise the result asks for a selection.
        var mapped = EikPartnerMapStore.TryGet(want, sellerTenantKey);
        if (mapped > 0 && matches.Exists(m => m.Id == mapped))
        {
            var hit = matches.First(m => m.Id == mapped);
            return new PartnerResolveResult(hit.Id, hit.Discount, false, matches);
        }

        return new PartnerResolveResult(0, 0, true, matches);
    }

    private static System.Collections.Generic.List<PartnerBulstatMatch> CollectLocalMatches(
        System.Collections.Generic.IReadOnlyList<MicroinvestRefRow> partners,
        string want)
    {
        var list = new System.Collections.Generic.List<PartnerBulstatMatch>();
        foreach (var p in partners)
        {
            var pb = NormalizeBulstat(p.Bulstat);
            var pt = NormalizeBulstat(p.TaxNo);
            // A partner matches when its Bulstat or TaxNo digits equal want, or when its TaxNo
            // ends with want and has at most four extra leading digits. For want 123456789, TaxNo
            // BG0123456789 normalizes to 0123456789 (10 digits) and matches. A TaxNo with five
            // extra digits does not.
            var hit = (pb.Length > 0 && string.Equals(pb, want, StringComparison.Ordinal))
                      || (pt.Length > 0 && string.Equals(pt, want, StringComparison.Ordinal))
                      || (pt.Length > 0 && pt.EndsWith(want, StringComparison.Ordinal) && pt.Length <= want.Length + 4);
            if (!hit) continue;
            list.Add(new PartnerBulstatMatch
            {
                Id = p.Id,
                Name = p.Name ?? "",
                Bulstat = pb.Length > 0 ? pb : pt
            });
        }
        return list;
    }

    public static string NormalizeBulstat(string? raw)
    {
        // Keeps only characters that char.IsDigit accepts, which include non-ASCII decimal digits,
        // so letters, spaces and dashes drop out: "BG 123-456" becomes "123456". Null or blank
        // input gives an empty string.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            if (char.IsDigit(c))
                sb.Append(c);
        }
        return sb.ToString();
    }
}
