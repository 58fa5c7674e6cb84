/*
 * Shows a window with a read-only log, a header describing the loaded sale document, and buttons
 * to copy or open logs, edit SQL settings, reload the sale and send it. The fields _sale,
 * _sending, _sendOk and _sendStatus hold the state. After every change, ApplySaleHeader rebuilds
 * the headline, sub-line, window title and send-button state from those fields. Reload and send
 * hand their work to Program, add the returned log text through AppendLog, which also rewrites the
 * log file, and then refresh the header. Sending is offered only for documents whose OperType is
 * 12.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EOrder;

internal sealed class MainForm : Form
{
    private readonly TextBox _logBox;
    private readonly string _logFilePath;
    private readonly PrintCenterLaunch? _launch;
    private readonly Label _headline;
    private readonly Label _sub;
    private readonly Button _sendBtn;
    /// <summary>
    /// Null until a document is loaded; a reload replaces it and may set it back to null.
    /// </summary>
    private SaleDocument? _sale;
    /// <summary>
    /// Null before any send and while one is running, then true or false; only false turns the
    /// headline red.
    /// </summary>
    private bool? _sendOk;
    /// <summary>
    /// Set for the length of a send; it blocks a second send and makes the headline grey.
    /// </summary>
    private bool _sending;
    private string _sendStatus = "";

    private static readonly Color ColorOk = Color.FromArgb(20, 90, 50);
    private static readonly Color ColorErr = Color.FromArgb(160, 30, 30);
    private static readonly Color ColorBusy = Color.FromArgb(90, 90, 90);

    public MainForm(string title, string logText, string logFilePath, PrintCenterLaunch? launch = null, SaleDocument? sale = null)
    {
        _logFilePath = logFilePath;
        _launch = launch;
        _sale = sale;

        Text = title;
        Icon = AppIcons.Clone();
        Width = 980;
        Height = 720;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(640, 400);
        Font = new Font("Segoe UI", 9F);

        _logBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9.5F),
            Text = logText,
            BackColor = Color.White,
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
        };

        var copyBtn = new Button { Text = "Копирай лога", AutoSize = true, Padding = new Padding(12, 4, 12, 4) };
        copyBtn.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(_logBox.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "e-order", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };

        var openLogsBtn = new Button { Text = "Отвори папката с логове", AutoSize = true, Padding = new Padding(12, 4, 12, 4) };
        openLogsBtn.Click += (_, _) =>
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogsDir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = AppPaths.LogsDir,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "e-order", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };

        var openFileBtn = new Button { Text = "Отвори лог файла", AutoSize = true, Padding = new Padding(12, 4, 12, 4) };
        openFileBtn.Click += (_, _) =>
        {
            try
            {
                if (!File.Exists(_logFilePath))
                {
                    MessageBox.Show(this, "Лог файлът още не е записан.", "e-order", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _logFilePath,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "e-order", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };

        var closeBtn = new Button { Text = "Затвори", AutoSize = true, Padding = new Padding(12, 4, 12, 4) };
        closeBtn.Click += (_, _) => Close();

        var sqlBtn = new Button { Text = "SQL настройки", AutoSize = true, Padding = new Padding(12, 4, 12, 4) };
        sqlBtn.Click += (_, _) => EditSqlSettings();

        var reloadBtn = new Button { Text = "Зареди заявката", AutoSize = true, Padding = new Padding(12, 4, 12, 4) };
        reloadBtn.Click += async (_, _) => await ReloadSaleAsync();

        _sendBtn = new Button { Text = "Изпрати към доставчика", AutoSize = true, Padding = new Padding(12, 4, 12, 4) };
        // The button always asks for a result dialog; showDialog false suppresses the message
        // boxes but not the header and log updates.
        _sendBtn.Click += async (_, _) => await SendSaleAsync(showDialog: true);

        buttons.Controls.Add(copyBtn);
        buttons.Controls.Add(openLogsBtn);
        buttons.Controls.Add(openFileBtn);
        buttons.Controls.Add(sqlBtn);
        buttons.Controls.Add(reloadBtn);
        buttons.Controls.Add(_sendBtn);
        buttons.Controls.Add(closeBtn);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 108,
            Padding = new Padding(12, 8, 12, 8),
        };

        _headline = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            AutoSize = false,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            ForeColor = ColorOk,
        };

        _sub = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
        };

        // Runs only after _sendBtn and both labels exist, because it writes to all three.
        ApplySaleHeader();

        // Docked controls are laid out from the last added backwards, so _headline takes the top
        // strip and _sub fills what remains.
        header.Controls.Add(_sub);
        header.Controls.Add(_headline);

        Controls.Add(_logBox);
        Controls.Add(header);
        Controls.Add(buttons);
        // The Fill log box must be at child index 0 so it is laid out after the header and buttons
        // and takes only the space they leave.
        Controls.SetChildIndex(_logBox, 0);

        // Enter closes the form.
        AcceptButton = closeBtn;
    }

    private void ApplySaleHeader()
    {
        // With no sale, the null-conditional yields null, which is not 12, so the button stays
        // disabled.
        _sendBtn.Enabled = !_sending && _sale?.OperType == 12;

        if (_sale is not null)
        {
            _headline.Text = $"{_sale.OperTypeLabel} № {_sale.DocumentNumber}";
            // Red after a failed send, grey while sending, green otherwise.
            _headline.ForeColor = _sendOk == false ? ColorErr : (_sending ? ColorBusy : ColorOk);
            // The send status gets its own line only when it is not blank.
            var sendLine = string.IsNullOrWhiteSpace(_sendStatus) ? "" : Environment.NewLine + _sendStatus;
            _sub.Text = _sale.SummaryLine + Environment.NewLine
                              + "Фирма: " + _sale.SellerCompany + "  ЕИК " + _sale.SellerBulstat + sendLine;
            Text = $"e-order — {_sale.OperTypeLabel} № {_sale.DocumentNumber}";
            return;
        }

        _headline.ForeColor = ColorOk;

        // Without a sale, the header falls back to the launch information if the arguments named a
        // document, and otherwise to the log file path.
        if (_launch?.HasDocument == true)
        {
            _headline.Text = _launch.Headline;
            _sub.Text = _launch.DetailLine + Environment.NewLine
                              + "Няма редове от SQL. Проверете връзката (бутон „SQL настройки“) и „Зареди заявката“.";
            return;
        }

        _headline.Text = "e-order";
        // An empty path means the log lives only in the window; AppendLog then skips writing.
        _sub.Text = string.IsNullOrEmpty(_logFilePath)
            ? "Запис на получения вход (без файл)."
            : "Лог файл: " + _logFilePath;
    }

    private void EditSqlSettings()
    {
        // The sale is reloaded only when the dialog returns OK, and that reload is started without
        // being awaited.
        using var form = new SqlSettingsForm(SqlSettings.LoadOrNew());
        if (form.ShowDialog(this) == DialogResult.OK)
            _ = ReloadSaleAsync();
    }

    private async Task ReloadSaleAsync()
    {
        // A reload needs a document number from the launch arguments.
        if (_launch is null || !_launch.HasDocument)
        {
            MessageBox.Show(this, "Няма номер на документ в аргументите.", "e-order", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // forceSqlRefresh is passed as true. The send status is cleared so that a result for the
        // previous document is not shown with the new one.
        var (sale, logExtra) = Program.TryLoadSale(_launch, forceSqlRefresh: true);
        _sale = sale;
        _sendStatus = "";
        _sendOk = null;
        AppendLog(logExtra);
        ApplySaleHeader();

        // A failed load leaves _sale null, which also disables sending, and shows the load text as
        // a warning.
        if (sale is null)
        {
            MessageBox.Show(this, logExtra.Trim(), "e-order", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task SendSaleAsync(bool showDialog)
    {
        // No overlapping sends, no sale and a non-12 OperType all return silently; the button's
        // enabled state mirrors these checks.
        if (_sending || _sale is null)
            return;

        if (_sale.OperType != 12)
            return;

        // The busy state is shown before the await, so the button is disabled and the headline
        // grey during the request.
        _sending = true;
        _sendOk = null;
        _sendStatus = "Изпращане към платформата…";
        ApplySaleHeader();

        try
        {
            var outcome = await Program.TrySendSaleAsync(_sale);
            _sendOk = outcome.Ok;
            _sendStatus = outcome.UserMessage;
            // The outcome log goes on a new line, with trailing whitespace trimmed.
            AppendLog(Environment.NewLine + outcome.Log.TrimEnd());
            ApplySaleHeader();

            if (showDialog)
            {
                MessageBox.Show(this, outcome.UserMessage, "e-order",
                    MessageBoxButtons.OK,
                    outcome.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            // A thrown exception is recorded as a failed send, and its full text, including the
            // stack trace, goes to the log.
            _sendOk = false;
            _sendStatus = ex.Message;
            AppendLog("GG: " + ex);
            ApplySaleHeader();

            if (showDialog)
            {
                MessageBox.Show(this, ex.Message, "e-order", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // Clears _sending on every path and refreshes again; the earlier refreshes ran while
            // _sending was still true, so the button was still disabled.
            _sending = false;
            ApplySaleHeader();
        }
    }

    private void AppendLog(string extra)
    {
        if (string.IsNullOrWhiteSpace(extra))
            return;

        // The box text is extended, and then the file is rewritten with the whole box content
        // rather than appended to.
        _logBox.Text += extra;
        if (!string.IsNullOrEmpty(_logFilePath))
        {
            // Write failures are swallowed, so logging cannot interrupt the UI.
            try
            {
                File.WriteAllText(_logFilePath, _logBox.Text);
            }
            catch
            {
                // best effort
            }
        }
    }
}
