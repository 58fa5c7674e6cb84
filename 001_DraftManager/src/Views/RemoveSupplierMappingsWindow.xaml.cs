/*
 * Loads partner bridges from the manager API into a list sorted by seller name, shows a
 * search-filtered subset in a grid, and sends the ticked rows' ids to be unlinked. _allRows holds
 * every loaded row, and _rows is the grid's visible subset. ApplyPartnerFilter rebuilds _rows
 * after each load and each search edit. Ticks are stored on the row objects, so they survive
 * filtering but are lost on reload, because LoadAsync recreates every row. _busy blocks refresh
 * and removal while an unlink request and its follow-up reload run.
 */
using System.Collections.ObjectModel;
using System.Windows;
using DraftManager.Models;
using DraftManager.Services;

namespace DraftManager.Views;

public partial class RemoveSupplierMappingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly ManagerApiClient _api;
    /// <summary>
    /// Master list that filtering, selection counting and removal all read from, so a ticked row
    /// hidden by the search is still counted and unlinked.
    /// </summary>
    private readonly List<SelectableBridgeRow> _allRows = [];
    /// <summary>
    /// Bound to the grid once, then cleared and refilled in place so the binding never has to be
    /// reset.
    /// </summary>
    private readonly ObservableCollection<SelectableBridgeRow> _rows = [];
    private bool _busy;

    public RemoveSupplierMappingsWindow(AppSettings settings, ManagerApiClient api)
    {
        InitializeComponent();
        _settings = settings;
        _api = api;
        BridgesGrid.ItemsSource = _rows;
        // The first fetch waits until the window is loaded, because it writes to StatusText and
        // shows dialogs owned by this window.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = "Зареждане…";
        // ConfigureAwait(true) resumes on the UI thread, which the collection and control updates
        // below require.
        var (ok, err, bridges) = await _api.FetchPartnerBridgesAsync(_settings).ConfigureAwait(true);
        // Cleared before checking the result, so a failed reload empties the grid, and the error
        // text then replaces the empty-list status.
        _allRows.Clear();
        if (!ok)
        {
            ApplyPartnerFilter();
            StatusText.Text = err ?? "Грешка.";
            MessageBox.Show(this, err ?? "Неуспешно зареждане.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        foreach (var b in bridges.OrderBy(x => x.SellerName, StringComparer.CurrentCultureIgnoreCase))
            _allRows.Add(new SelectableBridgeRow(b));

        ApplyPartnerFilter();
    }

    private void PartnerSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
        ApplyPartnerFilter();

    private void ApplyPartnerFilter()
    {
        var tokens = CatalogTextSearch.Tokens(PartnerSearchBox.Text?.Trim() ?? "");
        IEnumerable<SelectableBridgeRow> query = _allRows;
        if (tokens.Count > 0)
        {
            query = _allRows.Where(r =>
            {
                // The local partner id is searchable only when positive; otherwise it adds an
                // empty field.
                var fields = new[]
                {
                    r.SellerName,
                    r.SellerBulstat,
                    r.SellerTenantKey,
                    r.SellerLocalPartnerId > 0 ? r.SellerLocalPartnerId.ToString() : ""
                };
                // A row is kept only if every token is found by AnyContains in at least one of its
                // four fields.
                return tokens.All(t => CatalogTextSearch.AnyContains(fields, t));
            });
        }

        var filtered = query.ToList();
        _rows.Clear();
        foreach (var r in filtered)
            _rows.Add(r);

        // Counts ticks across all rows, including those the filter hides.
        var selected = _allRows.Count(r => r.IsSelected);
        // Tested on the full list, so a search that hides everything still reports "0 of N" rather
        // than the empty-list message.
        if (_allRows.Count == 0)
        {
            StatusText.Text = "Няма мапнати партньори за този DraftManager.";
            return;
        }

        StatusText.Text = tokens.Count == 0
            ? $"Мапнати партньори: {_allRows.Count}.{(selected > 0 ? $" Маркирани: {selected}." : "")}"
            : $"Показани: {_rows.Count} от {_allRows.Count}.{(selected > 0 ? $" Маркирани: {selected}." : "")}";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        await LoadAsync();
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Distinct keeps an id from being sent twice if two loaded rows share it.
        var ids = _allRows.Where(r => r.IsSelected)
            .Select(r => r.Id)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
        {
            MessageBox.Show(this, "Маркирайте поне един партньор.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"Да се премахне ли мапването за {ids.Count} партньор(а)?\n\n" +
            "Неприети доставки към този магазин ще се върнат за избор при всички копия със същия ЕИК.",
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
            return;

        // Set only after confirmation, so a cancelled dialog never leaves the window locked.
        _busy = true;
        StatusText.Text = "Премахване…";
        try
        {
            var (ok, err, unlinked, pending) = await _api.UnlinkPartnerBridgesAsync(_settings, ids).ConfigureAwait(true);
            if (!ok)
            {
                MessageBox.Show(this, err ?? "Неуспешно премахване.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = err ?? "Грешка.";
                return;
            }

            MessageBox.Show(
                this,
                $"Готово. Премахнати връзки: {unlinked}. Върнати за избор доставки: {pending}.",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Reloads inside the try, so _busy stays set until fresh rows replace the removed
            // ones.
            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private sealed class SelectableBridgeRow : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;

        public SelectableBridgeRow(PartnerBridgeRow b)
        {
            Id = b.Id;
            // A blank seller name falls back to the tenant key, so sorting and searching by name
            // still have text.
            SellerName = string.IsNullOrWhiteSpace(b.SellerName) ? b.SellerTenantKey : b.SellerName;
            SellerBulstat = b.SellerBulstat;
            SellerTenantKey = b.SellerTenantKey;
            SellerLocalPartnerId = b.SellerLocalPartnerId;
        }

        public int Id { get; }

        public string SellerName { get; }

        public string SellerBulstat { get; }

        public string SellerTenantKey { get; }

        public int SellerLocalPartnerId { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises PropertyChanged only on a real change, which avoids redundant grid
                // updates.
                if (_isSelected == value)
                    return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
