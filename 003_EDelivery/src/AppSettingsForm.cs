using System.Drawing;

namespace EDelivery;

/// <summary>
/// e-delivery's settings dialog: the platform's address, saved on OK.
/// </summary>
internal sealed class AppSettingsForm : Form
{
    private readonly AppSettings _settings;
    private readonly TextBox _platformUrl = new() { Width = 360 };

    public AppSettingsForm(AppSettings settings)
    {
        _settings = settings;
        Text = "e-delivery — настройки";
        Icon = AppIcons.Clone();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 9F);

        _platformUrl.Text = settings.PlatformBaseUrl;

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
        grid.Controls.Add(new Label { Text = "Адрес на платформата", AutoSize = true, Anchor = AnchorStyles.Left });
        grid.Controls.Add(_platformUrl);

        var ok = new Button { Text = "Запиши", AutoSize = true };
        ok.Click += (_, _) => SaveAndClose();
        var cancel = new Button { Text = "Отказ", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        grid.Controls.Add(buttons);
        grid.SetColumnSpan(buttons, 2);

        Controls.Add(grid);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private void SaveAndClose()
    {
        string url = _platformUrl.Text.Trim();
        _settings.PlatformBaseUrl = url.Length > 0 ? url : AppSettings.DefaultPlatformBaseUrl;
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Настройките не са записани: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult = DialogResult.OK;
    }
}
