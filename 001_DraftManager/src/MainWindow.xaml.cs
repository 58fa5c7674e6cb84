/*
 * Keeps a tray-resident board of the XML drafts waiting under ManagerDraftsRoot, hands a chosen
 * draft to the ERP by moving it into that kind's ERP folder, and runs the platform inbox import on
 * its own timer. The constructor loads settings and wires the tray callbacks and both timers. On
 * Loaded, ApplySettingsAsync starts the timers and fills the name cache before the first
 * RefreshBoard, and one import follows. Each board tick relists the drafts, announces new ones and
 * calls UpdateActiveTarget, which follows the active draft until it has been absent for three
 * polls in a row. Closing only hides the window unless ExitApp or the update exit mode has run.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DraftManager.Models;
using DraftManager.Services;
using DraftManager.Services.Erp;
using DraftManager.Services.Metro;
using DraftManager.Views;

namespace DraftManager;

/// <summary>
/// The draft board: the drafts waiting in ManagerDraftsRoot, the active draft handed to the ERP,
/// and the METRO import. Closing hides it to the tray; the tray's „Изход“ ends the app.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Polls without the active draft before it counts as taken by the ERP.</summary>
    private const int MissingPollsBeforeTaken = 3;

    /// <summary>
    /// Static, so BeginUpdateExitMode can set it without an instance; OnClosing reads it alongside
    /// _exiting.
    /// </summary>
    private static bool _updateExitMode;

    private readonly ManagerApiClient _api = new();
    private readonly DraftReferenceCache _cache = new();
    private readonly MetroInboxService _metro = new();
    private readonly DispatcherTimer _boardTimer = new();
    private readonly DispatcherTimer _metroTimer = new();
    /// <summary>
    /// Draft paths seen by the last listing, compared case-insensitively; a path not yet in it is a
    /// new draft.
    /// </summary>
    private readonly HashSet<string> _knownDrafts = new(StringComparer.OrdinalIgnoreCase);
    private AppSettings _settings;
    /// <summary>
    /// The one draft last handed to the ERP, or null; a new activation replaces it, so only the
    /// latest is followed.
    /// </summary>
    private ActiveDraftState? _active;
    private bool _exiting;
    /// <summary>
    /// True until the first RefreshBoard has recorded the drafts already present, which get no
    /// balloon.
    /// </summary>
    private bool _firstListing = true;
    /// <summary>
    /// Keeps imports from overlapping: the timer's async handler returns at its first await, so a
    /// tick can come while the previous import is still running.
    /// </summary>
    private bool _metroBusy;

    public MainWindow()
    {
        InitializeComponent();
        _settings = AppSettings.Load();
        TrayNotifier.EnsureInitialized();
        TrayNotifier.ShowRequested = ShowFromTray;
        TrayNotifier.ExitRequested = ExitApp;
        _boardTimer.Tick += (_, _) => RefreshBoard();
        _metroTimer.Tick += async (_, _) => await RunMetroImportAsync();
        // ApplySettingsAsync goes first so the timers run and the name cache is filled before the
        // import refreshes the board.
        Loaded += async (_, _) =>
        {
            await ApplySettingsAsync();
            await RunMetroImportAsync();
        };
    }

    /// <summary>From here on, closing the window ends the app instead of hiding it.</summary>
    public static void BeginUpdateExitMode() => _updateExitMode = true;

    public void ExitForUpdate()
    {
        // Sets the static flag as well as _exiting, so OnClosing lets the window close.
        BeginUpdateExitMode();
        ExitApp();
    }

    private void ExitApp()
    {
        // Set before Shutdown, which closes the window; otherwise OnClosing would cancel the close
        // and hide it.
        _exiting = true;
        TrayNotifier.Dispose();
        Application.Current.Shutdown();
    }

    private void ShowFromTray()
    {
        Show();
        // Restores the window if it was minimized when hidden.
        WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Hidden rather than closed, so the timers keep polling while the app lives in the tray.
        if (!_exiting && !_updateExitMode)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }

    private async Task ApplySettingsAsync()
    {
        // Also runs after the settings dialog, so changed intervals take effect; the values are
        // milliseconds.
        _boardTimer.Interval = TimeSpan.FromMilliseconds(_settings.PollIntervalMs);
        _metroTimer.Interval = TimeSpan.FromMilliseconds(_settings.PlatformPollIntervalMs);
        _boardTimer.Start();
        _metroTimer.Start();
        // Names are loaded before the board is drawn so the first cards can show them.
        await _cache.RefreshAsync(_settings, _api);
        RefreshBoard();
    }

    private void RefreshBoard()
    {
        // One list over every tracked kind, each card wrapped with the shared name cache.
        var cards = Enum.GetValues<DraftKind>()
            .Where(_settings.IsKindTracked)
            .SelectMany(kind => TargetDraftMonitor.ListPending(_settings.ManagerDraftsRoot, kind))
            .Select(card => new DraftCardVm(card, _cache))
            .ToList();

        // Drafts that were there at start are no news; each later one gets a balloon.
        foreach (var vm in cards)
        {
            // Add is true only for a path not seen before. E.g. drafts A and B at start are
            // recorded silently; a later poll listing A, B and C announces only C, and only when
            // the setting allows it.
            if (_knownDrafts.Add(vm.Card.FilePath) && !_firstListing && _settings.TrayNotifyNewDrafts)
                TrayNotifier.ShowInfo("Нова чернова", vm.FileName);
        }

        // Forgets paths that are no longer listed, so the set stays the size of the board and a
        // draft that reappears under the same path is announced again.
        _knownDrafts.IntersectWith(cards.Select(c => c.Card.FilePath));
        _firstListing = false;
        Cards.ItemsSource = cards;
        UpdateActiveTarget();
    }

    /// <summary>
    /// The banner names the draft that the ERP will take; once the active draft has been missing for
    /// a few polls the ERP has taken it, and its meta goes too.
    /// </summary>
    private void UpdateActiveTarget()
    {
        if (_active == null)
        {
            ActiveBanner.Visibility = Visibility.Collapsed;
            return;
        }

        var kind = _active.Vm.Card.Kind;
        // Looks in the ERP folder of the active draft's kind, not in ManagerDraftsRoot.
        var inTarget = TargetDraftMonitor.ListPending(_settings.FolderFor(kind), kind);
        var target = TargetDraftMonitor.PickActiveTarget(inTarget, _active.TargetPath);
        // Counts as present only when the picked card is the very file that was moved there,
        // compared case-insensitively.
        if (target != null && string.Equals(target.FilePath, _active.TargetPath, StringComparison.OrdinalIgnoreCase))
        {
            // Reset on each sighting, so only consecutive misses count.
            _active.MissingTargetPolls = 0;
            ActiveBannerText.Text = $"Активна чернова ({kind.DisplayName()}): {target.FileName}";
            ActiveBanner.Visibility = Visibility.Visible;
            return;
        }

        // Pre-increment: misses one and two return; the third reaches MissingPollsBeforeTaken and
        // the draft is treated as taken.
        if (++_active.MissingTargetPolls < MissingPollsBeforeTaken)
            return;

        // The meta was moved beside the target on activation, so it is looked for there.
        ElectronicDeliveryMapMeta.TryDeleteBeside(_active.TargetPath);
        StatusText.Text = $"ERP прие черновата „{_active.Vm.FileName}“.";
        _active = null;
        ActiveBanner.Visibility = Visibility.Collapsed;
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks that don't come from a card, or that come from a card that can't be
        // activated.
        if ((sender as FrameworkElement)?.DataContext is not DraftCardVm vm || !vm.Card.CanActivateElectronic)
            return;

        var folder = _settings.FolderFor(vm.Card.Kind);
        // No ERP folder for this kind: nothing is moved.
        if (string.IsNullOrWhiteSpace(folder))
        {
            MessageBox.Show(this, "Изберете папката на ERP в настройките.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            Directory.CreateDirectory(folder);
            var waiting = vm.Card.FilePath;
            var target = Path.Combine(folder, vm.Card.PhysicalFileName);
            // When the name is taken, ReserveUniquePath creates an empty placeholder such as
            // "Operation_Delivery_metro_42_2.xml", and the move below writes over it, hence
            // overwrite: true.
            if (File.Exists(target))
                target = DraftIngestService.ReserveUniquePath(folder, vm.Card.PhysicalFileName);
            File.Move(waiting, target, overwrite: true);
            // The meta's path comes from the draft's old path, and it moves under a name matching
            // the new draft path.
            var meta = ElectronicDeliveryMapMeta.MetaPathFor(waiting);
            if (File.Exists(meta))
                File.Move(meta, ElectronicDeliveryMapMeta.MetaPathFor(target), overwrite: true);

            // TargetPath is what UpdateActiveTarget watches from the next poll on.
            _active = new ActiveDraftState { Vm = vm, WaitingPath = waiting, TargetPath = target };
            StatusText.Text = $"Черновата „{vm.FileName}“ е предадена на ERP.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Черновата не е преместена: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Runs on success and failure alike, so the board matches the folder.
        RefreshBoard();
    }

    /// <summary>Offers the partners that share the draft's seller EIK, as a menu on the card's button.</summary>
    private async void ChoosePartner_Click(object sender, RoutedEventArgs e)
    {
        // Only cards with electronic meta offer a partner choice; the meta's seller fields drive
        // the lookup.
        if (sender is not Button button || button.DataContext is not DraftCardVm { Card.ElectronicMeta: { } meta } vm)
            return;

        var resolved = await MicroinvestDraftAdapter.ResolvePartnerDetailedAsync(_settings, _api, meta.SellerBulstat,
            sellerName: meta.SellerName, sellerTenantKey: meta.SellerTenantKey);
        // No candidates covers both an empty answer and a Manager that could not be reached.
        if (resolved.Candidates.Count == 0)
        {
            StatusText.Text = "Няма партньори с ЕИК " + meta.SellerBulstat + " (или Manager не отговаря).";
            return;
        }

        var menu = new ContextMenu { PlacementTarget = button };
        foreach (var match in resolved.Candidates)
        {
            var item = new MenuItem { Header = $"{match.Name} ({match.Id})" };
            // Each item captures its own candidate, together with the draft's path and meta as
            // they were when the menu was built.
            item.Click += (_, _) => ChoosePartner(vm.Card.FilePath, meta, match);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>The chosen partner goes into the meta and the draft's header, and is remembered for that seller.</summary>
    private void ChoosePartner(string xmlPath, ElectronicDeliveryMapMeta meta, PartnerBulstatMatch match)
    {
        try
        {
            // The chosen candidate is wrapped as a one-match result carrying its id and discount.
            MicroinvestDraftAdapter.ApplyPartnerResolve(meta, new PartnerResolveResult(match.Id, match.Discount, false, [match]));
            // Meta first, then the ids in the XML header, then the remembered choice; if a step
            // throws, the earlier ones stay done.
            meta.SaveBeside(xmlPath);
            DeliveryMapXmlRewriter.SetHeaderIds(xmlPath, meta.PartnerId, meta.ObjectId, meta.OperatorId);
            EikPartnerMapStore.Remember(meta.SellerBulstat, meta.SellerTenantKey, match.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Партньорът не е записан: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        RefreshBoard();
    }

    private async Task RunMetroImportAsync()
    {
        // Skipped while an import is running or when the import isn't configured.
        if (_metroBusy || !_metro.IsConfigured(_settings))
            return;
        if (string.IsNullOrWhiteSpace(_settings.ManagerDraftsRoot))
        {
            StatusText.Text = "МЕТРО: изберете папката за чернови в настройките.";
            return;
        }

        // Set before the first await and cleared in finally, so a throwing import doesn't block
        // later ones.
        _metroBusy = true;
        try
        {
            var (created, error) = await _metro.IngestAsync(_settings, _settings.ManagerDraftsRoot, _api);
            // Shows the count when drafts were made; otherwise the import's error, or the
            // no-new-invoices text when there is none.
            StatusText.Text = created > 0
                ? $"МЕТРО: нови чернови {created}."
                : error ?? "МЕТРО: няма нови фактури.";
            RefreshBoard();
        }
        finally
        {
            _metroBusy = false;
        }
    }

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        // A copy goes to the dialog, so cancelling leaves the live settings untouched.
        var window = new SettingsWindow(_settings.Clone(), _api) { Owner = this };
        if (window.ShowDialog() != true)
            return;

        // The dialog's settings replace the live ones; the timers, cache and board are redone and
        // an import runs at once.
        _settings = window.Settings;
        await ApplySettingsAsync();
        await RunMetroImportAsync();
    }

    private void SupplierMappings_Click(object sender, RoutedEventArgs e) =>
        new RemoveSupplierMappingsWindow(_settings, _api) { Owner = this }.ShowDialog();

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow(_settings) { Owner = this }.ShowDialog();
}
