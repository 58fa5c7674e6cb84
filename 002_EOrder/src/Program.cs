/*
 * Picks one run mode from the arguments and returns the process exit code, 0 on success and 1 on
 * failure for the setup modes. Register, unregister, config probe, bind and unbind each call a
 * helper that returns an ok flag and a log. Each shows that log in a message box unless quiet was
 * requested, and some also write it to the logs folder. The default intake mode parses the launch,
 * captures an intake report and tries to load the matching sale from SQL. It then saves the report
 * as a new log file and runs either the tray host or the main form. TrySendSaleAsync resolves SQL,
 * checks the license for the seller's tax id and then sends the sale.
 */
using System.Text;

namespace EOrder;

internal static class Program
{
    /// <summary>
    /// Set only by ParseMode and read by Notify, so ParseMode has to run before any mode that shows
    /// a message.
    /// </summary>
    private static bool Quiet;

    [STAThread]
    private static int Main(string[] args)
    {
        // Runs before ParseMode and any form or message box, so the application-wide UI settings
        // are in place for all of them.
        ApplicationConfiguration.Initialize();
        RunMode mode = ParseMode(args);
        switch (mode)
        {
            case RunMode.Register: return RunRegister();
            case RunMode.Unregister: return RunUnregister();
            case RunMode.ProbeConfig: return RunProbeConfig();
            case RunMode.BindPrintCenter: return RunBindPrintCenter();
            case RunMode.UnbindPrintCenter: return RunUnbindPrintCenter();
            default: return RunIntake(args);
        }
    }

    private enum RunMode
    {
        Intake,
        Register,
        Unregister,
        ProbeConfig,
        BindPrintCenter,
        UnbindPrintCenter,
    }

    private static RunMode ParseMode(string[] args)
    {
        // Starts as Intake and is overwritten by each mode switch found, so the last switch in the
        // arguments wins. The quiet switches can appear anywhere and do not change the mode.
        RunMode mode = RunMode.Intake;
        foreach (string raw in args)
        {
            string flag = raw.Trim().TrimStart('/', '-').ToLowerInvariant();
            if (flag is "quiet" or "silent" or "q")
                Quiet = true;
            else if (flag is "register" or "regserver")
                mode = RunMode.Register;
            else if (flag is "unregister" or "unregserver")
                mode = RunMode.Unregister;
            else if (flag is "probe-config" or "probeconfig")
                mode = RunMode.ProbeConfig;
            else if (flag is "bind-print-center" or "bindprintcenter")
                mode = RunMode.BindPrintCenter;
            else if (flag is "unbind-print-center" or "unbindprintcenter")
                mode = RunMode.UnbindPrintCenter;
        }

        return mode;
    }

    private static void Notify(string text, string title, MessageBoxIcon icon)
    {
        // In quiet mode no dialog is shown, so an unattended run does not block waiting for OK.
        if (Quiet)
            return;

        MessageBox.Show(text, title, MessageBoxButtons.OK, icon);
    }

    /// <summary>
    /// Overwrites the named file on each run, with a timestamp and ok header. Any failure is
    /// swallowed because the file is diagnostic only.
    /// </summary>
    private static void WriteModeLog(string fileName, string text, bool ok)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogsDir);
            string header = $"[{DateTime.Now:O}] ok={ok}{Environment.NewLine}";
            File.WriteAllText(Path.Combine(AppPaths.LogsDir, fileName), header + text);
        }
        catch
        {
            // diagnostic only
        }
    }

    private static int RunProbeConfig()
    {
        // Both refresh flags are set, unlike the other callers. The resulting log is written to
        // probe-config.log and shown, and the exit code follows resolved.Ok.
        SqlResolveResult resolved = SqlConnectionResolver.Resolve(forcePrintCenterRefresh: true, forceEnvRefresh: true);
        string text = resolved.Log.Trim();
        if (resolved.Ok && resolved.Settings is not null)
            text += Environment.NewLine + "OK: " + resolved.Settings.Describe();

        try
        {
            Directory.CreateDirectory(AppPaths.LogsDir);
            File.WriteAllText(Path.Combine(AppPaths.LogsDir, "probe-config.log"), text);
        }
        catch
        {
            // diagnostic only
        }

        Notify(text,
            resolved.Ok ? "e-order — App.config разчетен" : "e-order — App.config не се разчифрова",
            resolved.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return resolved.Ok ? 0 : 1;
    }

    /// <summary>
    /// Falls back to e-order.exe in the base directory when the process path is unknown. The token
    /// step runs whether or not registration succeeded. Its result or exception is only appended to
    /// the message, so the exit code depends on registration alone.
    /// </summary>
    private static int RunRegister()
    {
        (bool ok, string log) = MicroinvestRegistry.Register(Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "e-order.exe"));

        var extra = new StringBuilder(log);
        try
        {
            SqlResolveResult configResolved = SqlConnectionResolver.Resolve(forcePrintCenterRefresh: false, forceEnvRefresh: false);
            if (configResolved.Ok && configResolved.Settings is not null)
            {
                // The token step runs only when the SQL settings resolved; otherwise a skip note
                // is added instead.
                extra.AppendLine(MicroinvestConfiguration.EnsureEikToken(configResolved.Settings.ConnectionString).Message);
            }
            else
            {
                extra.AppendLine("Configuration: пропускане на EikToken (няма SQL връзка при регистрация).");
            }
        }
        catch (Exception ex)
        {
            extra.AppendLine("Configuration: EikToken — " + ex.Message);
        }

        Notify(extra.ToString(),
            ok ? "e-order — регистрация" : "e-order — грешка при регистрация",
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        return ok ? 0 : 1;
    }

    private static int RunUnregister()
    {
        (bool ok, string log) = MicroinvestRegistry.Unregister();
        Notify(log, ok ? "e-order — премахната регистрация" : "e-order — грешка при премахване",
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Uses the same executable-path fallback as RunRegister. The log is saved to
    /// bind-print-center.log as well as shown.
    /// </summary>
    private static int RunBindPrintCenter()
    {
        (bool ok, string log) = PrintCenterConfigBinder.Bind(Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "e-order.exe"));
        WriteModeLog("bind-print-center.log", log, ok);
        Notify(log, ok ? "e-order — Диспечер на печата" : "e-order — Диспечер на печата (грешка)",
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Unlike binding, unbinding writes no log file and only reports through Notify.
    /// </summary>
    private static int RunUnbindPrintCenter()
    {
        (bool ok, string log) = PrintCenterConfigBinder.Unbind();
        Notify(log, ok ? "e-order — премахнат от Диспечера" : "e-order — грешка при премахване от Диспечера",
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return ok ? 0 : 1;
    }

    private static int RunIntake(string[] args)
    {
        var launch = PrintCenterLaunch.Parse(args);
        string report;
        // A capture failure does not stop intake, because the exception text becomes the report
        // that is saved and shown.
        try
        {
            report = IntakeCapture.CaptureAll(args);
        }
        catch (Exception ex)
        {
            report = $"Failed to capture intake:{Environment.NewLine}{ex}";
        }

        (SaleDocument? sale, string saleLog) = TryLoadSale(launch, forceSqlRefresh: true);
        if (!string.IsNullOrWhiteSpace(saleLog))
            report += Environment.NewLine + saleLog;

        // Stays empty if the log file cannot be written, and the empty path is still handed to the
        // forms.
        string logPath = "";
        try
        {
            logPath = AppPaths.NewLogFilePath();
            File.WriteAllText(logPath, report);
            report += $"{Environment.NewLine}{Environment.NewLine}=== saved to ==={Environment.NewLine}{logPath}";
        }
        catch (Exception ex)
        {
            report += $"{Environment.NewLine}{Environment.NewLine}=== log file write failed ==={Environment.NewLine}{ex.Message}";
        }

        // Prefers the label of the loaded sale, then the launch headline, then a generic text.
        string statusLine = sale is not null
            ? $"e-order — {sale.OperTypeLabel} № {sale.DocumentNumber}"
            : launch.HasDocument
                ? $"e-order — {launch.Headline}"
                : "e-order — получен вход";

        // Application.Run blocks until the form closes, and intake returns 0 whatever happened
        // before.
        if (launch.HasDocument)
            Application.Run(new TrayHostForm(sale, logPath));
        else
            Application.Run(new MainForm(statusLine, report, logPath, launch, sale));
        return 0;
    }

    /// <summary>
    /// Resolves SQL before checking for a document so the resolver log is included either way. The
    /// sale is null when there is no document, no SQL settings, or no matching row.
    /// </summary>
    internal static (SaleDocument? Sale, string Log) TryLoadSale(
        PrintCenterLaunch launch,
        bool forceSqlRefresh = false)
    {
        var log = new StringBuilder();
        log.AppendLine();
        SqlResolveResult resolved = SqlConnectionResolver.Resolve(
            forcePrintCenterRefresh: forceSqlRefresh,
            forceEnvRefresh: false);
        log.Append(resolved.Log);

        if (!launch.HasDocument)
            return (null, log.ToString());

        if (!resolved.Ok || resolved.Settings is null)
        {
            log.AppendLine("Заявката за доставка не може да се прочете: няма SQL връзка.");
            return (null, log.ToString());
        }

        // The "!" holds because HasDocument returned true above, which requires a positive number.
        SaleDocument? sale = SaleDocumentReader.Load(
            resolved.Settings.ConnectionString,
            launch.DocumentNumber!.Value,
            launch.OperType,
            out string loadLog);
        log.AppendLine(loadLog.TrimEnd());

        if (sale is not null)
            log.AppendLine(sale.FormatLog());
        else
            log.AppendLine("Заявката за доставка не е намерена в базата (Acct и ID).");

        return (sale, log.ToString());
    }

    /// <summary>
    /// The steps run in order (SQL settings, plausible seller tax id, license, send), and each
    /// failure returns early with its own message. ConfigureAwait(true) resumes on the caller's
    /// context, so a form can update controls after awaiting.
    /// </summary>
    internal static async Task<SendOutcome> TrySendSaleAsync(
        SaleDocument sale,
        CancellationToken ct = default)
    {
        SqlResolveResult resolved = SqlConnectionResolver.Resolve(
            forcePrintCenterRefresh: false,
            forceEnvRefresh: false);
        if (!resolved.Ok || resolved.Settings is null)
            return SendOutcome.Fail("Няма SQL връзка за ключа към платформата.", null);

        string eik = LicenseClient.NormalizeEik(sale.SellerBulstat);
        if (!LicenseClient.IsPlausibleEik(eik))
            return SendOutcome.Fail("Липсва Булстат на доставчика в базата.", null);

        LicenseCheckResult license = await LicenseClient
            .CheckAsync(eik, resolved.Settings.ConnectionString, ct)
            .ConfigureAwait(true);
        if (!license.Valid)
            return SendOutcome.Fail(license.Message, license.Log);

        SendOutcome send = await GlobalGoodsSender
            .SendAsync(resolved.Settings.ConnectionString, sale, ct)
            .ConfigureAwait(true);
        // Trim drops the separator when one of the two logs is empty.
        string combinedLog = (license.Log + Environment.NewLine + send.Log).Trim();
        return send.Ok
            ? SendOutcome.Success(send.UserMessage, combinedLog)
            : SendOutcome.Fail(send.UserMessage, combinedLog);
    }
}
