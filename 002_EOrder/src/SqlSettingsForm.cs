using System.Drawing;

namespace EOrder;

/// <summary>
/// Edits the saved SQL connection. OK saves it and answers OK only once the file is written.
/// </summary>
internal sealed class SqlSettingsForm : Form
{
    private readonly SqlSettings _settings;
    private readonly TextBox _server = new() { Width = 260 };
    private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Width = 100 };
    private readonly TextBox _database = new() { Width = 260 };
    private readonly TextBox _user = new() { Width = 260 };
    private readonly TextBox _password = new() { Width = 260, UseSystemPasswordChar = true };

    public SqlSettingsForm(SqlSettings settings)
    {
        _settings = settings;
        Text = "SQL настройки";
        Icon = AppIcons.Clone();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 9F);

        _server.Text = settings.Server;
        _port.Value = Math.Max(1, Math.Min(65535, settings.Port));
        _database.Text = settings.Database;
        _user.Text = settings.UserId;
        _password.Text = settings.Password;

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
        AddRow(grid, "Сървър", _server);
        AddRow(grid, "Порт", _port);
        AddRow(grid, "База данни", _database);
        AddRow(grid, "Потребител", _user);
        AddRow(grid, "Парола", _password);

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

    private static void AddRow(TableLayoutPanel grid, string label, Control editor)
    {
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        grid.Controls.Add(editor);
    }

    private void SaveAndClose()
    {
        _settings.Server = _server.Text.Trim();
        _settings.Port = (uint)_port.Value;
        _settings.Database = _database.Text.Trim();
        _settings.UserId = _user.Text.Trim();
        _settings.Password = _password.Text;
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "SQL настройките не са записани: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult = DialogResult.OK;
    }
}
