/*
 * Shows the program version, the partner key, the firm's registration and license status, and a
 * button to install a newer release. When the window loads it first fills in the license lines and
 * then checks for an update. The license lines come from a chain of calls: registration lookup,
 * EIK normalisation and plausibility check, shared token fetch, license check, then local and
 * remote caching. Clicking the update button downloads the installer and writes a JSON config and
 * a PowerShell script to the temp folder. It starts that script hidden and then ends this process,
 * because the script waits for this process id to disappear before it runs the installer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using DraftManager.Models;
using DraftManager.Services;

namespace DraftManager.Views;

public partial class AboutWindow : Window
{
    private readonly ManagerApiClient _api = new();
    private readonly AppSettings _settings;
    private readonly FastEdiUpdateService _updateService = new();
    /// <summary>
    /// Set only by RefreshUpdateButtonAsync; null means no newer version is known, and the button
    /// is then collapsed.
    /// </summary>
    private FastEdiUpdateInfo? _availableUpdate;

    public AboutWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        TxtVersion.Text = ProductBranding.AboutVersionLine;
        // A null key is treated as empty, so the label shows a dash instead of failing.
        var pk = (settings.PlatformPartnerKey ?? "").Trim();
        TxtDraftManagerId.Text = string.IsNullOrEmpty(pk)
            ? "ID на DraftManager: —"
            : "ID на DraftManager: " + pk;

        // The two loads run one after another, and ConfigureAwait(true) keeps each continuation on
        // the UI thread, which both methods need because they write to controls.
        Loaded += async (_, _) =>
        {
            await LoadLicenseInfoAsync().ConfigureAwait(true);
            await RefreshUpdateButtonAsync().ConfigureAwait(true);
        };
    }

    private async Task LoadLicenseInfoAsync()
    {
        try
        {
            // Without a manager token no server call is made and every line shows a placeholder.
            if (string.IsNullOrWhiteSpace(_settings.ManagerApiToken))
            {
                TxtCompany.Text = "Фирма: — (свържете Мениджъра)";
                TxtEik.Text = "ЕИК: —";
                TxtLicense.Text = "Лиценз: —";
                return;
            }

            var (reg, company, eik, regErr) = await _api
                .FetchRegistrationAsync(_settings)
                .ConfigureAwait(true);
            // A failed registration lookup shows the returned error text, or a generic word when
            // there is none.
            if (!reg)
            {
                TxtCompany.Text = "Фирма: —";
                TxtEik.Text = "ЕИК: —";
                TxtLicense.Text = "Лиценз: " + (regErr ?? "грешка");
                return;
            }

            TxtCompany.Text = "Фирма: " + (string.IsNullOrWhiteSpace(company) ? "—" : company.Trim());
            var normEik = EikLicenseClient.NormalizeEik(eik);
            // An implausible EIK stops here, so neither the token fetch nor the license check
            // runs.
            if (!EikLicenseClient.IsPlausibleEik(normEik))
            {
                TxtEik.Text = "ЕИК: —";
                TxtLicense.Text = "Лиценз: —";
                return;
            }

            TxtEik.Text = "ЕИК: " + normEik;
            // Only the shared token from the returned tuple is used; the other three values are
            // discarded.
            var (_, _, sharedToken, _) = await _api.FetchEikTokenAsync(_settings).ConfigureAwait(true);
            var check = await EikLicenseClient
                .CheckAsync(normEik, sharedToken)
                .ConfigureAwait(true);
            // A valid result also needs a non-empty expiry date; a valid result without one falls
            // through to the message below.
            if (check.Valid && !string.IsNullOrWhiteSpace(check.ValidUntil))
            {
                DraftLicenseResolver.WriteLocalCache(_settings, normEik, check.ValidUntil!);
                // A failed save is swallowed so the license line is still shown.
                try
                {
                    _settings.Save();
                }
                catch
                {
                    /* ignore */
                }

                // The remote cache write is not awaited, so its outcome does not delay or change
                // what is displayed.
                _ = _api.PersistEikLicenseCacheAsync(_settings, check.ValidUntil!);
                LicenseValidityUi.SetLicenseLine(TxtLicense, "Лиценз: валиден до ", check.ValidUntil);
                return;
            }

            // Reachable tells a refusal from the server (invalid) apart from a check that could
            // not be made (unchecked).
            TxtLicense.Text = check.Reachable
                ? "Лиценз: невалиден" + (string.IsNullOrWhiteSpace(check.Message) ? "" : " (" + check.Message + ")")
                : "Лиценз: непроверен (" + check.Message + ")";
        }
        catch (Exception ex)
        {
            // Any exception from the chain ends up as the license line text.
            TxtLicense.Text = "Лиценз: " + ex.Message;
        }
    }

    private async Task RefreshUpdateButtonAsync()
    {
        try
        {
            var info = await _updateService.CheckForUpdateAsync().ConfigureAwait(true);
            // The pattern keeps info only when it is non-null and its IsNewerThanCurrent is true.
            _availableUpdate = info is { IsNewerThanCurrent: true } ? info : null;
            if (_availableUpdate != null)
            {
                BtnAppUpdate.Content = $"⬆ Обнови Fast-EDI ({_availableUpdate.VersionName})";
                BtnAppUpdate.Visibility = Visibility.Visible;
            }
            else
            {
                BtnAppUpdate.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            // A failed update check just hides the button; no error is shown.
            BtnAppUpdate.Visibility = Visibility.Collapsed;
        }
    }

    private async void BtnAppUpdate_Click(object sender, RoutedEventArgs e)
    {
        // If nothing is cached, one fresh check runs before an information message ends the click.
        if (_availableUpdate == null)
        {
            await RefreshUpdateButtonAsync().ConfigureAwait(true);
            if (_availableUpdate == null)
            {
                MessageBox.Show(this, "Няма налична по-нова версия на Fast-EDI.", "Обновяване", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        var update = _availableUpdate;
        var ask = MessageBox.Show(
            this,
            $"Налична е по-нова версия на Fast-EDI: {update.VersionName}.\n\n" +
            $"Ще се обновят e-delivery, e-order и DraftManager с предишните избрани роли.\n\n" +
            "Да изтеглим и стартираме инсталатора сега?",
            "Обновяване на Fast-EDI",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (ask != MessageBoxResult.Yes)
            return;

        // The button is disabled while downloading so a second click cannot start another
        // download; the finally block restores it when the download or launch fails.
        BtnAppUpdate.IsEnabled = false;
        var oldText = BtnAppUpdate.Content;
        BtnAppUpdate.Content = "⬇ Изтегляне...";
        try
        {
            var path = await _updateService.DownloadInstallerAsync(update).ConfigureAwait(true);
            // The launcher has to start before this process exits, since the script polls for this
            // process id and runs the installer only after it is gone.
            WriteUpdateLauncherAndExit(path, update.VersionCode);
            // Prefers the window's Owner, then the application's main window; if neither is a
            // MainWindow, the process ends at once with exit code 0.
            var owner = Owner as MainWindow ?? System.Windows.Application.Current?.MainWindow as MainWindow;
            if (owner != null)
                owner.ExitForUpdate();
            else
                System.Environment.Exit(0);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Неуспешно обновяване: " + ex.Message, "Обновяване", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnAppUpdate.IsEnabled = true;
            BtnAppUpdate.Content = oldText;
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the link with its default handler.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Writes the config and script and starts PowerShell, then returns; it does not end the
    /// process itself, and the caller does that right afterwards.
    /// </summary>
    private static void WriteUpdateLauncherAndExit(string installerPath, int expectCode)
    {
        var installDir = FastEdiUpdateService.ResolveFastEdiInstallDir();
        var draftExe = Path.Combine(installDir, "DraftManager", "DraftManager.exe");
        var versionFile = Path.Combine(installDir, "fast-edi.version.json");
        var logPath = Path.Combine(Path.GetTempPath(), "fast-edi-update.log");
        var resultPath = Path.Combine(Path.GetTempPath(), "fast-edi-update-result.txt");
        // The random token makes the config and script names unique for each run, while the log
        // and result files keep fixed names and are overwritten each time.
        var token = Guid.NewGuid().ToString("N");
        var configPath = Path.Combine(Path.GetTempPath(), $"fast-edi-update-{token}.json");
        var scriptPath = Path.Combine(Path.GetTempPath(), $"fast-edi-update-{token}.ps1");
        MainWindow.BeginUpdateExitMode();

        // The anonymous object's property names become the JSON keys that the script reads through
        // $c.
        var config = System.Text.Json.JsonSerializer.Serialize(new
        {
            targetPid = Process.GetCurrentProcess().Id,
            installer = installerPath,
            installDir,
            versionFile,
            draftExe,
            logPath,
            resultPath,
            expectCode
        });
        // UTF8Encoding(true) writes a byte order mark; the script reads this file with -Encoding
        // UTF8.
        File.WriteAllText(configPath, config, new System.Text.UTF8Encoding(true));
        // The script polls once a second until the target process ends, runs the installer
        // elevated and silently, and waits for it. It then checks for exact text in the version
        // file: for expectCode 42 the needle is "versionCode":42 with no space after the colon.
        // Finally it restarts DraftManager when no process of that name is running. On any error
        // it writes FAILED to the result file and shows a message box. In every case it deletes
        // the config and itself.
        File.WriteAllText(scriptPath, """
            param([Parameter(Mandatory=$true)][string]$ConfigPath)
            $ErrorActionPreference = 'Stop'
            $c = Get-Content -LiteralPath $ConfigPath -Raw -Encoding UTF8 | ConvertFrom-Json
            function Log([string]$m) { Set-Content -LiteralPath $c.resultPath -Value $m -Encoding UTF8 }
            try {
              Log ('waiting-exit pid=' + $c.targetPid + ' dir=' + $c.installDir)
              while (Get-Process -Id $c.targetPid -ErrorAction SilentlyContinue) { Start-Sleep -Seconds 1 }
              if (-not (Test-Path -LiteralPath $c.installer)) { throw ('Missing installer: ' + $c.installer) }
              if (Test-Path -LiteralPath $c.logPath) { Remove-Item -LiteralPath $c.logPath -Force -ErrorAction SilentlyContinue }
              $argList = @(
                ('/DIR={0}' -f $c.installDir),
                '/SILENT',
                '/CLOSEAPPLICATIONS',
                '/NORESTARTAPPLICATIONS',
                '/NORESTART',
                ('/LOG={0}' -f $c.logPath)
              )
              Log ('starting-runas ' + $c.installer + ' ' + ($argList -join ' '))
              $p = Start-Process -FilePath $c.installer -ArgumentList $argList -Verb RunAs -Wait -PassThru
              $exitCode = if ($null -eq $p) { -1 } else { $p.ExitCode }
              Log ('setup-exit=' + $exitCode)
              $ok = $false
              if (Test-Path -LiteralPath $c.versionFile) {
                $txt = Get-Content -LiteralPath $c.versionFile -Raw -ErrorAction SilentlyContinue
                $needle = '"versionCode":' + $c.expectCode
                if ($txt -and $txt.Contains($needle)) { $ok = $true }
              }
              if (-not $ok) { throw ('Update did not reach versionCode ' + $c.expectCode + ' (exit=' + $exitCode + '). See ' + $c.logPath) }
              Log ('ok versionCode=' + $c.expectCode)
              Start-Sleep -Seconds 1
              if (-not (Get-Process -Name 'DraftManager' -ErrorAction SilentlyContinue)) {
                if (Test-Path -LiteralPath $c.draftExe) { Start-Process -FilePath $c.draftExe }
              }
              exit 0
            } catch {
              $msg = $_.Exception.Message
              try { Log ('FAILED: ' + $msg) } catch {}
              Add-Type -AssemblyName System.Windows.Forms
              $details = $msg
              if ($c -and $c.resultPath) { $details = $msg + [Environment]::NewLine + [Environment]::NewLine + 'Details: ' + $c.resultPath }
              [void][System.Windows.Forms.MessageBox]::Show($details, 'Fast-EDI update')
              exit 1
            } finally {
              Remove-Item -LiteralPath $ConfigPath -Force -ErrorAction SilentlyContinue
              Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
            }

            """, new System.Text.UTF8Encoding(true));

        // ExecutionPolicy Bypass lets the temp script run whatever the machine's policy is, and
        // the quoted paths survive spaces in the temp folder name.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath +
                        "\" -ConfigPath \"" + configPath + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // The process is not waited on, so this method returns straight away.
        Process.Start(psi);
    }
}
