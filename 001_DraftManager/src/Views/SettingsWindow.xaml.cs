/*
 * A dialog that loads AppSettings into its controls and writes the values back into the same
 * instance it was given, then saves that instance on confirmation. The Manager host, port and
 * token are copied in before the operator and object lists are fetched, because the fetch calls
 * take Settings. Those three values therefore stay changed in the instance even when the dialog is
 * later cancelled. Edits to the target fields refresh the folder preview at once. Save checks the
 * port and both intervals, copies every field, applies the folder settings and writes the file. It
 * closes the window with DialogResult true only after the write succeeds.
 */
using System.Globalization;
using System.Windows;
using DraftManager.Models;
using DraftManager.Services;

namespace DraftManager.Views;

/// <summary>
/// Edits a copy of the settings; „Запиши“ applies the ERP folder to every kind and saves the file.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly ManagerApiClient _api;

    public AppSettings Settings { get; }

    public SettingsWindow(AppSettings settings, ManagerApiClient api)
    {
        InitializeComponent();
        Settings = settings;
        _api = api;

        ManagerHostBox.Text = settings.ManagerHost;
        ManagerPortBox.Text = settings.ManagerPort.ToString(CultureInfo.InvariantCulture);
        ManagerTokenBox.Password = settings.ManagerApiToken;
        SerializationRootBox.Text = settings.SerializationRoot;
        DatabaseNameBox.Text = settings.DatabaseName;
        ManagerDraftsRootBox.Text = settings.ManagerDraftsRoot;
        PollIntervalBox.Text = settings.PollIntervalMs.ToString(CultureInfo.InvariantCulture);
        PlatformPollIntervalBox.Text = settings.PlatformPollIntervalMs.ToString(CultureInfo.InvariantCulture);
        TrayNotifyBox.IsChecked = settings.TrayNotifyNewDrafts;
        ShowDeliveryBox.IsChecked = settings.ShowDeliveryPanel;
        ShowSaleBox.IsChecked = settings.ShowSalePanel;
        ShowRevisionBox.IsChecked = settings.ShowRevisionPanel;
        ShowOrderBox.IsChecked = settings.ShowOrderPanel;
        ShowWriteOutBox.IsChecked = settings.ShowWriteOutPanel;
        MetroEnabledBox.IsChecked = settings.MetroImportEnabled;
        MetroEmailBox.Text = settings.MetroEmail;
        MetroPasswordBox.Password = settings.MetroPassword;
        TargetDirectoryText.Text = settings.TargetDirectoryDisplay();

        // The lists are fetched after the window is shown, so the constructor does not wait on the
        // network.
        Loaded += async (_, _) => await LoadReferencesAsync();
    }

    private async void LoadReferences_Click(object sender, RoutedEventArgs e) => await LoadReferencesAsync();

    /// <summary>The operators and objects from the Manager that the fields above name.</summary>
    private async Task LoadReferencesAsync()
    {
        // An invalid port shows a warning and nothing is fetched.
        if (!ReadManagerFields())
            return;

        // Deleted operators are dropped. The saved operator and object are preselected by id, and
        // an id that is not in the list, such as 0, leaves nothing selected.
        var users = (await _api.FetchUsersAsync(Settings)).Where(u => !u.Deleted).ToList();
        var objects = await _api.FetchObjectsReferenceAsync(Settings);
        OperatorBox.ItemsSource = users;
        OperatorBox.SelectedItem = users.FirstOrDefault(u => u.Id == Settings.SelectedUserId);
        ObjectBox.ItemsSource = objects;
        ObjectBox.SelectedItem = objects.FirstOrDefault(o => o.Id == Settings.SelectedObjectId);
        // Only an empty operator list warns; an empty object list passes without a message.
        if (users.Count == 0)
            MessageBox.Show(this, "Мениджърът не върна оператори. Проверете адреса и API ключа.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private bool ReadManagerFields()
    {
        // The port must parse as an integer above 0. Host and token are stored trimmed, with no
        // further checks.
        if (!int.TryParse(ManagerPortBox.Text.Trim(), out var port) || port <= 0)
        {
            MessageBox.Show(this, "Невалиден порт на Мениджъра.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        Settings.ManagerHost = ManagerHostBox.Text.Trim();
        Settings.ManagerPort = port;
        Settings.ManagerApiToken = ManagerTokenBox.Password.Trim();
        return true;
    }

    private void ReadTargetFields()
    {
        Settings.SerializationRoot = SerializationRootBox.Text.Trim();
        Settings.DatabaseName = DatabaseNameBox.Text.Trim();
        // An operator is copied only while one is selected, so an empty selection keeps the
        // previous id, code and name.
        if (OperatorBox.SelectedItem is MicroinvestUserRow user)
        {
            Settings.SelectedUserId = user.Id;
            Settings.SelectedUserCode = user.Code;
            Settings.SelectedUserName = user.Name;
        }
    }

    private void Target_Changed(object sender, RoutedEventArgs e)
    {
        // Settings is assigned only after InitializeComponent, so a change event raised while the
        // controls are built is ignored.
        if (Settings == null)
            return;
        ReadTargetFields();
        // The preview reflects the values just read, before anything is saved.
        TargetDirectoryText.Text = Settings.TargetDirectoryDisplay();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!ReadManagerFields())
            return;
        // Both intervals are milliseconds and must parse as integers above 0. If either fails,
        // nothing beyond the Manager fields has been changed.
        if (!int.TryParse(PollIntervalBox.Text.Trim(), out var poll) || poll <= 0
            || !int.TryParse(PlatformPollIntervalBox.Text.Trim(), out var platformPoll) || platformPoll <= 0)
        {
            MessageBox.Show(this, "Интервалите са в милисекунди, по-големи от 0.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ReadTargetFields();
        // As with the operator, an empty object selection keeps the previous object id and name.
        if (ObjectBox.SelectedItem is MicroinvestRefRow obj)
        {
            Settings.SelectedObjectId = obj.Id;
            Settings.SelectedObjectName = obj.Name;
        }

        Settings.ManagerDraftsRoot = ManagerDraftsRootBox.Text.Trim();
        Settings.PollIntervalMs = poll;
        Settings.PlatformPollIntervalMs = platformPoll;
        Settings.TrayNotifyNewDrafts = TrayNotifyBox.IsChecked == true;
        Settings.ShowDeliveryPanel = ShowDeliveryBox.IsChecked == true;
        Settings.ShowSalePanel = ShowSaleBox.IsChecked == true;
        Settings.ShowRevisionPanel = ShowRevisionBox.IsChecked == true;
        Settings.ShowOrderPanel = ShowOrderBox.IsChecked == true;
        Settings.ShowWriteOutPanel = ShowWriteOutBox.IsChecked == true;
        Settings.MetroImportEnabled = MetroEnabledBox.IsChecked == true;
        Settings.MetroEmail = MetroEmailBox.Text.Trim();
        // The password is stored exactly as typed, spaces included, unlike the trimmed email.
        Settings.MetroPassword = MetroPasswordBox.Password;
        // Runs after ReadTargetFields has stored the root, database and operator, so it works from
        // the values just entered.
        Settings.ApplySerializationFolders();

        // A failed write shows the reason and keeps the dialog open for another try. Setting
        // DialogResult afterwards closes a window opened with ShowDialog.
        try
        {
            Settings.Save();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Настройките не са записани: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
