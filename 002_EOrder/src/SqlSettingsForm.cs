namespace EOrder;

/// <summary>
/// Edits the saved SQL connection. OK saves it and answers OK only once the file is written.
/// </summary>
internal sealed class SqlSettingsForm : SettingsDialog
{
    private readonly SqlSettings _settings;
    private readonly TextBox _server = new() { Width = 260 };
    /// <summary>
    /// The range 1–65535 is what makes the uint cast in TrySave valid.
    /// </summary>
    private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Width = 100 };
    private readonly TextBox _database = new() { Width = 260 };
    private readonly TextBox _user = new() { Width = 260 };
    private readonly TextBox _password = new() { Width = 260, UseSystemPasswordChar = true };

    public SqlSettingsForm(SqlSettings settings)
        : base("SQL настройки", FormStartPosition.CenterParent)
    {
        _settings = settings;
        _server.Text = settings.Server;
        // The value is clamped because NumericUpDown throws when given a value outside its range,
        // e.g. 0 becomes 1 and 70000 becomes 65535.
        _port.Value = Math.Max(1, Math.Min(65535, settings.Port));
        _database.Text = settings.Database;
        _user.Text = settings.UserId;
        _password.Text = settings.Password;

        AddRow("Сървър", _server);
        AddRow("Порт", _port);
        AddRow("База данни", _database);
        AddRow("Потребител", _user);
        AddRow("Парола", _password);
        AddButtons();
    }

    protected override bool TrySave()
    {
        // The fields are written into the shared settings object before saving, so a failed save
        // still leaves them changed in memory.
        _settings.Server = _server.Text.Trim();
        _settings.Port = (uint)_port.Value;
        _settings.Database = _database.Text.Trim();
        _settings.UserId = _user.Text.Trim();
        // The password is not trimmed; leading and trailing spaces are kept.
        _settings.Password = _password.Text;
        return SaveOrWarn(_settings.Save, "SQL настройките не са записани: ");
    }
}
