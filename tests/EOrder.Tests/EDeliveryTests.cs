/*
 * Runs the e-delivery exe under Mono from a fresh copy of its build folder, beside a copy of
 * e-order. Both share the per-user Mono registry files and one copy of the Print Center config.
 * Each mode is checked through its exit code and the files it writes. Through the edelivery alias,
 * the last test also loads e-delivery's own types in-process. It first launches the exe without a
 * document and checks that the window stays open. It then saves the platform address through the
 * settings form and makes a real send to a platform stub, which must reach the address just saved.
 */
extern alias edelivery;
using System.Diagnostics;
using System.Windows.Forms;
using EdiSuite.Tests;
using Xunit;
using Delivery = edelivery::EOrder;

namespace EOrder.Tests;

/// <summary>e-delivery, run as its exe, beside e-order on the same registry and Print Center config.</summary>
public class EDeliveryTests
{
    private const string Exe = "e-delivery.exe";
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own copies of both exe
    /// folders and of the config.
    /// </summary>
    private readonly string _dir = TestEnv.CopyOfExe("003_EDelivery");
    private readonly string _orderDir = TestEnv.CopyOfExe("002_EOrder");
    private readonly string _config = TestEnv.PrintCenterConfigCopy();

    [Fact]
    public void Registry_and_print_center_entries_stand_beside_e_orders()
    {
        // e-order is set up first, so the checks at the end can show that removing e-delivery
        // leaves e-order's registry entry and config element in place.
        Assert.Equal(0, TestEnv.Run(_orderDir, "e-order.exe", _config, null, "/register", "/bind-print-center", "/quiet"));
        Assert.Equal(0, TestEnv.Run(_orderDir, "e-order.exe", _config, null, "/register", "/quiet"));
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/register", "/quiet"));
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/bind-print-center", "/quiet"));
        // Entry reads the registry file that the exe left, because this process's Mono registry
        // view is cached.
        Assert.Contains(Path.Combine(_dir, Exe), ModeTests.Entry("e-delivery"));
        Assert.Contains("name=\"e-delivery\"", File.ReadAllText(_config));
        // Binding writes its own log under logs beside the exe.
        Assert.Contains("ok=True", File.ReadAllText(Path.Combine(_dir, "logs", "bind-print-center.log")));

        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/unbind-print-center", "/quiet"));
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/unregister", "/quiet"));
        // Entry returns null once the values.xml file for the name is gone.
        Assert.Null(ModeTests.Entry("e-delivery"));
        Assert.DoesNotContain("e-delivery", File.ReadAllText(_config));
        Assert.Contains(Path.Combine(_orderDir, "e-order.exe"), ModeTests.Entry("e-order"));
        Assert.Contains("name=\"e-order\"", File.ReadAllText(_config));
    }

    [Fact]
    public void ProbeConfig_logs_the_connection_and_fails_without_one()
    {
        // With the good config copy the probe exits 0 and logs the working host:port / database.
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "/probe-config", "/quiet"));
        Assert.Contains("OK: 127.0.0.1:3306 / erp", File.ReadAllText(Path.Combine(_dir, "logs", "probe-config.log")));

        // A config path that does not exist, plus an override pointing at port 1, leaves no
        // working source, so the probe exits 1. Binding without the config also exits 1 even with
        // no override.
        Assert.Equal(1, TestEnv.Run(_dir, Exe, Path.Combine(_dir, "none.config"), TestEnv.DeadConnectionString, "/probe-config", "/quiet"));
        Assert.Equal(1, TestEnv.Run(_dir, Exe, Path.Combine(_dir, "none.config"), null, "/bind-print-center", "/quiet"));
    }

    [Fact]
    public void Launch_with_a_sale_logs_it_and_the_licence_refusal()
    {
        // Positional arguments in the order the bound template gives them: document 2001, oper
        // type 2, quoted printer, 1 copy, EntryID 7. The folder is fresh, so exactly one intake
        // log exists afterwards.
        Assert.Equal(0, TestEnv.Run(_dir, Exe, _config, null, "2001", "2", "\"Printer\"", "1", "7"));
        string log = File.ReadAllText(Directory.GetFiles(Path.Combine(_dir, "logs"), "intake_*.log").Single());
        Assert.Contains("Program    : " + Path.Combine(_dir, Exe), log);
        Assert.Contains("Продажба № 2001  (OperType 2)", log);
        Assert.Contains("Клиент Бета ЕООД", log);
        Assert.Contains("Изпращане: Не може да се провери лицензът", log);
    }

    [Fact]
    public async Task Without_a_document_the_settings_come_first_and_the_next_send_uses_them()
    {
        // Without a document the exe keeps its window open instead of exiting. WaitForIntakeLog
        // checks that it is still running, and the test then kills it.
        using (var p = TestEnv.Start(_dir, Exe, _config, null))
        {
            Assert.Contains("Note: expected args", TestSupport.WaitForIntakeLog(_dir, p));
            p.Kill();
        }

        int port = TestSupport.FreePort();
        using Process platform = TestSupport.StartStub("platform", port);
        try
        {
            // A form installs the Windows Forms context on this thread; the awaits below must not
            // wait for its message loop.
            var testContext = SynchronizationContext.Current;
            // The form edits the settings stored at AppSettings.FilePath. The URL box is the only
            // TextBox in the form's first container, and the save button is picked by its caption
            // inside the button panel.
            using (var form = new edelivery::EDelivery.AppSettingsForm(Delivery.AppSettings.LoadOrNew()))
            {
                form.Show();
                form.Controls[0].Controls.OfType<TextBox>().Single().Text = $"http://127.0.0.1:{port}/";
                form.Controls[0].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>()
                    .Single(b => b.Text == "Запиши").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }

            // Put back before the first await, since the form's context stays installed on the
            // thread after the form is disposed.
            SynchronizationContext.SetSynchronizationContext(testContext);

            // The token must exist in the database before sending. SendTests shows the platform
            // receives it in the payload.
            Delivery.MicroinvestConfiguration.EnsureEikToken(TestEnv.ConnectionString);
            var sale = Delivery.SaleDocumentReader.Load(TestEnv.ConnectionString, 2001, 2, out _)!;
            var outcome = await Delivery.GlobalGoodsSender.SendAsync(TestEnv.ConnectionString, sale);
            Assert.True(outcome.Ok, outcome.Log);
            // The POST going to this test's port proves the sender used the settings saved through
            // the form.
            Assert.Contains($"POST http://127.0.0.1:{port}/api/documents", outcome.Log);
        }
        finally
        {
            platform.Kill();
            // Deleting the settings file keeps the saved URL from reaching later tests.
            File.Delete(Delivery.AppSettings.FilePath);
        }
    }
}
