namespace EDelivery;

/// <summary>
/// e-delivery's settings dialog: the platform's address, saved on OK.
/// </summary>
internal sealed class AppSettingsForm : SettingsDialog
{
    private readonly AppSettings _settings;
    private readonly TextBox _platformUrl = new() { Width = 360 };

    public AppSettingsForm(AppSettings settings)
        : base("e-delivery — настройки", FormStartPosition.CenterScreen)
    {
        _settings = settings;
        _platformUrl.Text = settings.PlatformBaseUrl;
        AddRow("Адрес на платформата", _platformUrl);
        AddButtons();
    }

    protected override bool TrySave()
    {
        string url = _platformUrl.Text.Trim();
        // A blank or all-space address falls back to the default, so the setting is never saved
        // empty.
        _settings.PlatformBaseUrl = url.Length > 0 ? url : AppSettings.DefaultPlatformBaseUrl;
        return SaveOrWarn(_settings.Save, "Настройките не са записани: ");
    }
}
