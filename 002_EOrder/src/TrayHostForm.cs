namespace EOrder;

/// <summary>
/// The host of a launch from the Print Center: no window, only a tray icon. It sends the loaded
/// document, shows the outcome in a balloon, adds the send log to the intake log, and closes by
/// itself once the balloon has been seen.
/// </summary>
internal sealed class TrayHostForm : Form
{
    /// <summary>
    /// The same 10 s is both the balloon timeout and the delay before the host closes itself.
    /// </summary>
    private const int ExitAfterMs = 10_000;

    private readonly SaleDocument? _sale;
    private readonly string _logPath;
    private readonly NotifyIcon _tray;
    private readonly System.Windows.Forms.Timer _exitTimer = new() { Interval = ExitAfterMs };

    public TrayHostForm(SaleDocument? sale, string logPath)
    {
        _sale = sale;
        _logPath = logPath;

        Text = AppPaths.ProgramName;
        // The window is made invisible; it exists only to run the message loop behind the tray
        // icon.
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        WindowState = FormWindowState.Minimized;
        Opacity = 0;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Отвори лога", null, (_, _) => OpenLog());
        menu.Items.Add("Изход", null, (_, _) => Close());
        _tray = new NotifyIcon
        {
            Icon = AppIcons.Clone(),
            Text = AppPaths.ProgramName,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => OpenLog();
        _exitTimer.Tick += (_, _) => Close();
    }

    /// <summary>
    /// The timer starts only after sending has finished, so the 10 s count from the last balloon.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Hide();
        await SendAsync();
        _exitTimer.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The icon is hidden and disposed so it does not stay behind in the notification area
        // after exit.
        _exitTimer.Stop();
        _tray.Visible = false;
        _tray.Dispose();
        base.OnFormClosed(e);
    }

    private async Task SendAsync()
    {
        string title = AppPaths.ProgramName;
        // A missing document is logged and warned about. The timer still starts afterwards, so the
        // host closes anyway.
        if (_sale is null)
        {
            const string notFound = "Документът не е намерен в базата. Нищо не е изпратено.";
            AppendLog(notFound);
            _tray.ShowBalloonTip(ExitAfterMs, title, notFound, ToolTipIcon.Warning);
            return;
        }

        _tray.ShowBalloonTip(ExitAfterMs, title, $"{_sale.OperTypeLabel} № {_sale.DocumentNumber}: изпращане…", ToolTipIcon.Info);
        SendOutcome outcome;
        try
        {
            outcome = await Program.TrySendSaleAsync(_sale);
        }
        catch (Exception ex)
        {
            // Any exception from the send becomes a failed outcome, and the full exception text
            // goes into the log.
            outcome = SendOutcome.Fail(ex.Message, "GG: " + ex);
        }

        AppendLog("Изпращане: " + outcome.UserMessage + Environment.NewLine + outcome.Log.TrimEnd());
        _tray.ShowBalloonTip(ExitAfterMs, title, outcome.UserMessage, outcome.Ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    private void AppendLog(string text)
    {
        // With an empty log path, nothing is written.
        if (string.IsNullOrEmpty(_logPath))
            return;

        try
        {
            // Each send is appended as its own block, separated by a blank line and a header.
            File.AppendAllText(_logPath, Environment.NewLine + Environment.NewLine + "=== send ===" + Environment.NewLine + text + Environment.NewLine);
        }
        catch
        {
            // best effort
        }
    }

    private void OpenLog()
    {
        try
        {
            if (File.Exists(_logPath))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _logPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure to open the log is shown in a balloon instead of being thrown.
            _tray.ShowBalloonTip(5000, AppPaths.ProgramName, ex.Message, ToolTipIcon.Warning);
        }
    }
}
