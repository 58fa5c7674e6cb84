/*
 * Program is the entry point: it turns the command-line switches into one run mode, runs that mode
 * and returns its result as the process exit code (0 for success, 1 for failure). Service modes
 * handle registry registration, a configuration probe, and binding to or unbinding from the Print
 * Center. The default intake mode logs the launch arguments, loads the sale through the SQL
 * resolver, and opens either a tray host or a settings dialog followed by the main window. The
 * static Quiet flag is set while parsing and read by Notify, so parsing must finish before
 * anything is shown.
 */
using System.Text;

namespace EDelivery;

internal static class Program
{
    /// <summary>
    /// true — без MessageBox: само код на изхода, тиха регистрация.
    /// </summary>
    private static bool Quiet;

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Parsing runs before any mode so that Quiet is already set when the first Notify call
        // happens.
        var mode = ParseMode(args);

        return mode switch
        {
            RunMode.Register => RunRegister(),
            RunMode.Unregister => RunUnregister(),
            RunMode.ProbeConfig => RunProbeConfig(),
            RunMode.BindPrintCenter => RunBindPrintCenter(),
            RunMode.UnbindPrintCenter => RunUnbindPrintCenter(),
            _ => RunIntake(args),
        };
    }

    /// <summary>
    /// Unknown arguments are ignored, so launch arguments such as document data leave the mode as
    /// Intake.
    /// </summary>
    private static RunMode ParseMode(string[] args)
    {
        var mode = RunMode.Intake;
        foreach (var a in args)
        {
            // Each argument is trimmed, then all leading slashes and dashes are removed, then it
            // is lower-cased, so "/Register", "--register" and "REGSERVER" all match. When several
            // mode switches are given, the last one wins: "/register /unregister" gives
            // Unregister. The quiet switch works in any position.
            var key = a.Trim().TrimStart('/', '-').ToLowerInvariant();
            if (key is "quiet" or "silent" or "q")
            {
                Quiet = true;
            }
            else if (key is "register" or "regserver")
            {
                mode = RunMode.Register;
            }
            else if (key is "unregister" or "unregserver")
            {
                mode = RunMode.Unregister;
            }
            else if (key is "probe-config" or "probeconfig")
            {
                mode = RunMode.ProbeConfig;
            }
            else if (key is "bind-print-center" or "bindprintcenter")
            {
                mode = RunMode.BindPrintCenter;
            }
            else if (key is "unbind-print-center" or "unbindprintcenter")
            {
                mode = RunMode.UnbindPrintCenter;
            }
        }

        return mode;
    }

    /// <summary>
    /// In quiet mode nothing is shown, so the exit code is the only result the caller gets.
    /// </summary>
    private static void Notify(string text, string title, MessageBoxIcon icon)
    {
        if (Quiet)
        {
            return;
        }
        MessageBox.Show(text, title, MessageBoxButtons.OK, icon);
    }

    /// <summary>
    /// Each call overwrites the named file with a round-trip ("O") timestamp header followed by the
    /// text. Any failure is swallowed so that logging can never change a mode's exit code.
    /// </summary>
    private static void WriteModeLog(string fileName, string text, bool ok)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogsDir);
            string hdr = $"[{DateTime.Now:O}] ok={ok}{Environment.NewLine}";
            File.WriteAllText(Path.Combine(AppPaths.LogsDir, fileName), hdr + text);
        }
        catch
        {
        }
    }

    /// <summary>Диагностика: чете App.config и пробва SQL връзката.</summary>
    private static int RunProbeConfig()
    {
        // This diagnostic re-reads both the Print Center's config and the environment, unlike the
        // resolves used elsewhere.
        var r = SqlConnectionResolver.Resolve(forcePrintCenterRefresh: true, forceEnvRefresh: true);
        // Trimming removes the resolver log's surrounding blank lines before the success
        // description is appended.
        string log = r.Log.Trim();
        if (r.Ok && r.Settings != null)
        {
            log += Environment.NewLine + "OK: " + r.Settings.Describe();
        }

        try
        {
            Directory.CreateDirectory(AppPaths.LogsDir);
            // probe-config.log is overwritten on every probe, and a failed write does not stop the
            // message or the exit code.
            File.WriteAllText(Path.Combine(AppPaths.LogsDir, "probe-config.log"), log);
        }
        catch
        {
        }

        Notify(log, r.Ok ? "e-delivery — App.config разчетен" : "e-delivery — App.config не се разшифрова", r.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return r.Ok ? 0 : 1;
    }

    private static int RunRegister()
    {
        // When the process path is unavailable, the executable name in the base directory is used
        // as a fallback.
        var (exeOk, exeMsg) = MicroinvestRegistry.Register(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "e-delivery.exe"));
        var msg = new StringBuilder(exeMsg);

        try
        {
            // The EikToken step runs even if the registry registration failed, and its result or
            // exception text is only added to the message.
            var r = SqlConnectionResolver.Resolve(false, false);
            if (r.Ok && r.Settings != null)
            {
                var (_, _, cfgMsg) = MicroinvestConfiguration.EnsureEikToken(r.Settings.ConnectionString);
                msg.AppendLine(cfgMsg);
            }
            else
            {
                msg.AppendLine("Configuration: пропускане на EikToken (няма SQL връзка при регистрация).");
            }
        }
        catch (Exception ex)
        {
            msg.AppendLine("Configuration: EikToken — " + ex.Message);
        }

        Notify(
            msg.ToString(),
            exeOk ? "e-delivery — регистрация" : "e-delivery — грешка при регистрация",
            exeOk ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        // The exit code depends only on the registry result, not on the EikToken step.
        return exeOk ? 0 : 1;
    }

    private static int RunUnregister()
    {
        var (ok, msg) = MicroinvestRegistry.Unregister();
        Notify(
            msg,
            ok ? "e-delivery — премахната регистрация" : "e-delivery — грешка при премахване",
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        return ok ? 0 : 1;
    }

    private static int RunBindPrintCenter()
    {
        var (ok, msg) = PrintCenterConfigBinder.Bind(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "e-delivery.exe"));
        // Only binding writes a mode log; unbinding reports through Notify and the exit code
        // alone.
        WriteModeLog("bind-print-center.log", msg, ok);
        Notify(
            msg,
            ok ? "e-delivery — Диспечер на печата" : "e-delivery — Диспечер на печата (грешка)",
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return ok ? 0 : 1;
    }

    private static int RunUnbindPrintCenter()
    {
        var (ok, msg) = PrintCenterConfigBinder.Unbind();
        Notify(
            msg,
            ok ? "e-delivery — премахнат от Диспечера" : "e-delivery — грешка при премахване от Диспечера",
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return ok ? 0 : 1;
    }

    // ================== Запис + view ==================
    private static int RunIntake(string[] args)
    {
        var launch = PrintCenterLaunch.Parse(args);
        string capture;
        try
        {
            // A capture failure becomes the logged text instead of ending the intake.
            capture = IntakeCapture.CaptureAll(args);
        }
        catch (Exception ex)
        {
            capture = $"Failed to capture intake:{Environment.NewLine}{ex}";
        }

        var (sale, saleLog) = TryLoadSale(launch, forceSqlRefresh: true);
        if (!string.IsNullOrWhiteSpace(saleLog))
        {
            capture += Environment.NewLine + saleLog;
        }

        string logPath = "";
        try
        {
            // If the path cannot be created or the file cannot be written, logPath is an empty
            // string or an unwritten path, and the forms still receive it.
            logPath = AppPaths.NewLogFilePath();
            File.WriteAllText(logPath, capture);
            capture += $"{Environment.NewLine}{Environment.NewLine}=== saved to ==={Environment.NewLine}{logPath}";
        }
        catch (Exception ex)
        {
            capture += $"{Environment.NewLine}{Environment.NewLine}=== log file write failed ==={Environment.NewLine}{ex.Message}";
        }

        // The title prefers the loaded sale, e.g. its operation label and document number. If
        // there is no sale it uses the launch headline when a document was passed, and otherwise a
        // generic text.
        var headline = sale != null
            ? $"e-delivery — {sale.OperTypeLabel} № {sale.DocumentNumber}"
            : launch.HasDocument ? "e-delivery — " + launch.Headline : "e-delivery — получен вход";
        // A launch carrying a document goes straight to the tray host. Without one, the settings
        // dialog is shown modally and disposed before the main window's message loop starts.
        if (launch.HasDocument)
        {
            Application.Run(new TrayHostForm(sale, logPath));
        }
        else
        {
            using (var setup = new AppSettingsForm(AppSettings.LoadOrNew()))
            {
                setup.ShowDialog();
            }

            Application.Run(new MainForm(headline, capture, logPath, launch, sale));
        }

        // Intake always reports success; failures only appear in the log text shown to the user.
        return 0;
    }

    /// <summary>Чете продажбата за Acct + ID от аргументите.</summary>
    internal static (SaleDocument? Sale, string Log) TryLoadSale(PrintCenterLaunch launch, bool forceSqlRefresh = false)
    {
        var sb = new StringBuilder();
        // The leading blank line separates this text from the capture it is appended to.
        sb.AppendLine();
        var r = SqlConnectionResolver.Resolve(forceSqlRefresh, false);
        sb.Append(r.Log);

        // Even with no document, the resolver log is returned so that intake still records the
        // connection attempt.
        if (!launch.HasDocument)
        {
            return (null, sb.ToString());
        }
        if (!r.Ok || r.Settings == null)
        {
            sb.AppendLine("Продажбата не може да се прочете: няма SQL връзка.");
            return (null, sb.ToString());
        }

        // This relies on HasDocument meaning DocumentNumber has a value; if it has none, .Value
        // throws InvalidOperationException.
        var sale = SaleDocumentReader.Load(r.Settings.ConnectionString, launch.DocumentNumber!.Value, launch.OperType, out var saleLog);
        sb.AppendLine(saleLog.TrimEnd());
        if (sale != null)
        {
            sb.AppendLine(sale.FormatLog());
        }
        else
        {
            sb.AppendLine("Продажбата не е намерена в базата (Acct и ID).");
        }

        return (sale, sb.ToString());
    }

    /// <summary>Проверява лиценза и изпраща продажбата. Връзката — само от базата.</summary>
    internal static async Task<SendOutcome> TrySendSaleAsync(SaleDocument sale, CancellationToken ct = default)
    {
        // The connection comes from the sources already read, so a send does not re-read the
        // configuration.
        var resolved = SqlConnectionResolver.Resolve(forcePrintCenterRefresh: false, forceEnvRefresh: false);
        // The steps run in a fixed order (connection, seller EIK, license check, send), and the
        // first failure returns at once.
        if (!resolved.Ok || resolved.Settings == null)
        {
            return SendOutcome.Fail("Няма SQL връзка за ключа към платформата.", null);
        }

        var eik = LicenseClient.NormalizeEik(sale.SellerBulstat);
        // An implausible EIK fails before any network call, so it has no log.
        if (!LicenseClient.IsPlausibleEik(eik))
        {
            return SendOutcome.Fail("Липсва Булстат на доставчика в базата.", null);
        }

        // ConfigureAwait(true) resumes on the captured context, e.g. the UI thread of the form
        // that started the send.
        var license = await LicenseClient.CheckAsync(eik, resolved.Settings.ConnectionString, ct).ConfigureAwait(true);
        if (!license.Valid)
        {
            return SendOutcome.Fail(license.Message, license.Log);
        }

        var outcome = await GlobalGoodsSender.SendAsync(resolved.Settings.ConnectionString, sale, ct).ConfigureAwait(true);
        // The license and send logs are joined and trimmed so that success and failure carry the
        // same combined trace.
        var log = (license.Log + Environment.NewLine + outcome.Log).Trim();
        return outcome.Ok
            ? SendOutcome.Success(outcome.UserMessage, log)
            : SendOutcome.Fail(outcome.UserMessage, log);
    }

    private enum RunMode
    {
        /// <summary>
        /// Intake is the default when no mode switch is given.
        /// </summary>
        Intake,
        Register,
        Unregister,
        ProbeConfig,
        BindPrintCenter,
        UnbindPrintCenter,
    }
}
