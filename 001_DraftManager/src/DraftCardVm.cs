/*
 * Wraps a DraftCard for a WPF card view. It turns the card's kind, claim-offer flag and
 * electronic-delivery data into display strings, visibilities and brushes. Partner, object and
 * operator names come from the optional DraftReferenceCache. When the cache is absent or returns
 * null, they fall back to DraftDisplayFormatter.FallbackId. Only IsSelectedForMerge is writable
 * and raises PropertyChanged. Every other property is recomputed from Card on each read, so
 * bindings see new values only when they re-read.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DraftManager.Models;
using DraftManager.Services;

namespace DraftManager;

public class DraftCardVm : INotifyPropertyChanged
{
    /// <summary>
    /// May be null. Then every name lookup goes straight to the id fallback.
    /// </summary>
    private readonly DraftReferenceCache? _cache;
    private bool _isSelectedForMerge;

    public DraftCard Card { get; }

    public DraftCardVm(DraftCard card, DraftReferenceCache? cache = null)
    {
        Card = card;
        _cache = cache;
    }

    public bool IsSelectedForMerge
    {
        get => _isSelectedForMerge;
        set
        {
            // Returning early on an unchanged value keeps PropertyChanged from firing for no-op
            // assignments.
            if (_isSelectedForMerge == value)
                return;
            _isSelectedForMerge = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelectedForMerge)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FileName => Card.FileName;

    /// <summary>
    /// Checks run in order: claim offers first, then revisions (always empty), then electronic
    /// cards awaiting partner selection, then unset ids (zero or negative), then the cache lookup.
    /// For example, a non-claim delivery with PartnerId 0 and no selection flag gets
    /// PartnerUnresolvedDisplay.
    /// </summary>
    public string PartnerDisplay =>
        Card.IsClaimOffer ? (Card.ClaimSellerName ?? "—")
        : Card.Kind == DraftKind.Revision ? string.Empty
        : Card.ElectronicMeta?.PartnerSelectionRequired == true ? PartnerNeedsSelectDisplay
        : Card.PartnerId <= 0 ? PartnerUnresolvedDisplay
        : _cache?.PartnerDisplay(Card.PartnerId) ?? DraftDisplayFormatter.FallbackId(Card.PartnerId);

    /// <summary>
    /// Builds the partner-selection prompt from the trimmed seller name and the normalized EIK. A
    /// name without an EIK falls through to the bare prompt, unlike PartnerUnresolvedDisplay, which
    /// still shows the name.
    /// </summary>
    private string PartnerNeedsSelectDisplay
    {
        get
        {
            var name = (Card.ElectronicMeta?.SellerName ?? "").Trim();
            var eik = EikLicenseClient.NormalizeEik(Card.ElectronicMeta?.SellerBulstat);
            if (name.Length > 0 && eik.Length > 0)
                return $"{name} · ЕИК {eik} — изберете партньор";
            if (eik.Length > 0)
                return $"ЕИК {eik} — изберете партньор";
            return "Изберете партньор";
        }
    }

    /// <summary>
    /// Shows whichever of the seller name and EIK are present, marked as missing from the database.
    /// It shows "—" when neither exists.
    /// </summary>
    private string PartnerUnresolvedDisplay
    {
        get
        {
            var name = (Card.ElectronicMeta?.SellerName ?? "").Trim();
            var eik = EikLicenseClient.NormalizeEik(Card.ElectronicMeta?.SellerBulstat);
            if (name.Length > 0 && eik.Length > 0)
                return $"{name} (няма в базата · ЕИК {eik})";
            if (name.Length > 0)
                return $"{name} (няма в базата)";
            if (eik.Length > 0)
                return $"ЕИК {eik} (няма в базата)";
            return "—";
        }
    }

    /// <summary>
    /// Claim offers show the seller's bulstat, or a waiting label while it is blank. Other cards
    /// resolve ObjectId through the cache.
    /// </summary>
    public string ObjectDisplay =>
        Card.IsClaimOffer
            ? (string.IsNullOrWhiteSpace(Card.ClaimSellerBulstat)
                ? "Чака потвърждение"
                : "ЕИК: " + Card.ClaimSellerBulstat)
            : _cache?.ObjectDisplay(Card.ObjectId) ?? DraftDisplayFormatter.FallbackId(Card.ObjectId);

    public string OperatorDisplay =>
        Card.IsClaimOffer
            ? "—"
            : _cache?.OperatorDisplay(Card.OperatorId) ?? DraftDisplayFormatter.FallbackId(Card.OperatorId);

    public string CreatedAtDisplay => Card.CreatedAtDisplay;

    /// <summary>
    /// Sort key priority: the seller name (from the claim, or from the electronic metadata). Next
    /// comes the partner display, unless it is the "—" placeholder. Then the file name, and finally
    /// an empty string.
    /// </summary>
    public string SortSellerName =>
        (Card.IsClaimOffer ? Card.ClaimSellerName : Card.ElectronicMeta?.SellerName)?.Trim() is { Length: > 0 } sell
            ? sell
            : PartnerDisplay?.Trim() is { Length: > 0 } partner && partner != "—"
                ? partner
                : Card.FileName ?? "";

    public DateTime SortCreatedAtUtc => Card.CreatedAtUtc;

    public string DocumentSumDisplay => Card.DocumentSumDisplay;

    /// <summary>
    /// Claim offers and orders show only the row count. Every other kind also shows the document
    /// sum.
    /// </summary>
    public string DocumentSumLine =>
        Card.IsClaimOffer
            ? $"Редове: {Card.RowsCount}"
            : Card.Kind == DraftKind.Order
                ? $"Редове: {Card.RowsCount}"
                : $"Сума: {DocumentSumDisplay} (редове: {Card.RowsCount})";

    public Visibility PartnerVisibility =>
        Card.Kind == DraftKind.Revision ? Visibility.Collapsed : Visibility.Visible;

    public bool IsElectronicDelivery => Card.IsElectronicDelivery;

    /// <summary>
    /// True when goods mapping is required, or when any electronic line used a service good or is
    /// unmapped. It is never true for claim offers.
    /// </summary>
    public bool ShowMapButton =>
        !Card.IsClaimOffer
        && (Card.RequiresGoodsMapping
            || (Card.IsElectronicDelivery
                && Card.ElectronicMeta is { } efMap
                && efMap.Lines.Any(l => l.UsedServiceGood || !l.Mapped)));

    /// <summary>
    /// Adds the kind, electronic and no-pending-selection conditions to ShowMapButton. Because
    /// PartnerSelectVisibility requires the opposite selection flag, the map and partner-select
    /// buttons are never visible together.
    /// </summary>
    public Visibility MapButtonVisibility =>
        (Card.Kind is DraftKind.Delivery or DraftKind.Order)
        && Card.IsElectronicDelivery
        && !Card.IsClaimOffer
        && ShowMapButton
        && Card.ElectronicMeta?.PartnerSelectionRequired != true
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility PartnerSelectVisibility =>
        (Card.Kind is DraftKind.Delivery or DraftKind.Order)
        && Card.IsElectronicDelivery
        && !Card.IsClaimOffer
        && Card.ElectronicMeta?.PartnerSelectionRequired == true
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility ClaimButtonsVisibility =>
        Card.IsClaimOffer ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Precedence: claim offer, then pending partner selection, then activation state. Each of the
    /// last two is worded per order or delivery kind. Non-electronic cards get an empty badge.
    /// </summary>
    public string ElectronicBadge =>
        Card.IsElectronicDelivery
            ? (Card.IsClaimOffer
                ? "Чака потвърждение — За мен / Не е за мен"
                : Card.ElectronicMeta?.PartnerSelectionRequired == true
                    ? (Card.Kind == DraftKind.Order ? "Електронна поръчка — изберете партньор" : "Електронна доставка — изберете партньор")
                    : (Card.Kind == DraftKind.Order
                        ? (Card.CanActivateElectronic ? "Електронна поръчка" : "Електронна поръчка — изисква мапване")
                        : (Card.CanActivateElectronic ? "Електронна доставка" : "Електронна доставка — изисква мапване")))
            : "";

    public Visibility ElectronicBadgeVisibility =>
        Card.IsElectronicDelivery ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Freezing makes the brush immutable, so WPF can share it across threads and skip change
    /// tracking.
    /// </summary>
    private static SolidColorBrush FreezeBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        if (brush.CanFreeze)
            brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Static frozen brushes, so all cards share one instance per color.
    /// </summary>
    private static readonly SolidColorBrush BrushClaimBg = FreezeBrush(227, 242, 253);
    private static readonly SolidColorBrush BrushMapNeededBg = FreezeBrush(255, 232, 224);
    private static readonly SolidColorBrush BrushElectronicBg = FreezeBrush(255, 243, 224);
    private static readonly SolidColorBrush BrushClaimBorder = FreezeBrush(21, 101, 192);
    private static readonly SolidColorBrush BrushNormalBorder = FreezeBrush(200, 200, 200);
    private static readonly SolidColorBrush BrushElectronicBorder = FreezeBrush(230, 81, 0);

    /// <summary>
    /// Claim offers take priority. Non-electronic cards are white. Electronic cards that cannot
    /// activate yet get the map-needed background instead of the electronic one.
    /// </summary>
    public Brush CardBackground =>
        Card.IsClaimOffer
            ? BrushClaimBg
            : !Card.IsElectronicDelivery
                ? Brushes.White
                : !Card.CanActivateElectronic
                    ? BrushMapNeededBg
                    : BrushElectronicBg;

    /// <summary>
    /// Unlike the background, electronic cards get the same border whether or not they can
    /// activate.
    /// </summary>
    public Brush CardBorderBrush =>
        Card.IsClaimOffer
            ? BrushClaimBorder
            : !Card.IsElectronicDelivery
                ? BrushNormalBorder
                : BrushElectronicBorder;
}
