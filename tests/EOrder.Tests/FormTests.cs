/*
 * Drives e-order's windows. One test runs the exe without a document and reads its log while the
 * window stays open. The others build MainForm or SqlSettingsForm in-process, show them and click
 * buttons found by their captions. They then check button state, the window title, the log file or
 * the saved SQL settings. Find and Button locate controls anywhere in a form's control tree.
 */
using System.Windows.Forms;
using EdiSuite.Tests;
using Xunit;

namespace EOrder.Tests;

/// <summary>A launch without a document: the main window and its buttons, under Xvfb.</summary>
public class FormTests
{
    /// <summary>
    /// Depth-first: each child maps to itself if it matches, else to the first match in its own
    /// subtree, and the first non-null result wins. A matching button inside the first panel is
    /// therefore returned before any later sibling. Returns null when nothing matches.
    /// </summary>
    private static T Find<T>(Control parent, Func<T, bool> match) where T : Control =>
        parent.Controls.Cast<Control>()
            .SelectMany(c => c is T t && match(t) ? new[] { t } : new[] { Find<T>(c, match) })
            .FirstOrDefault(c => c is not null)!;

    /// <summary>
    /// The return type is written in full because this method's own name hides the Button type
    /// inside the class.
    /// </summary>
    private static System.Windows.Forms.Button Button(Control form, string text) => Find<Button>(form, b => b.Text == text);

    [Fact]
    public void The_exe_without_a_document_opens_the_main_window_with_the_report()
    {
        string dir = TestEnv.CopyOfExe("002_EOrder");
        // Start rather than Run, because without a document the exe never exits on its own; the
        // finally kills it.
        using var p = TestEnv.Start(dir, "e-order.exe", TestEnv.PrintCenterConfigCopy(), null);
        try
        {
            string log = TestSupport.WaitForIntakeLog(dir, p);
            Assert.Contains("Note: expected args", log);
            Assert.Contains("— успешна.", log);
        }
        finally
        {
            p.Kill();
        }
    }

    [Fact]
    public void Reload_reads_the_order_into_the_window_and_its_log_file_and_offers_sending()
    {
        // The in-process resolver finds the Print Center config through this variable; it is
        // cleared again at the end.
        Environment.SetEnvironmentVariable(SqlConnectionResolver.PrintCenterConfigEnvVar, TestEnv.PrintCenterConfigCopy());
        string logPath = Path.Combine(TestSupport.TempDir(), "intake.log");
        // Document 1001 with oper type 12. Sending stays disabled until the document is loaded.
        var launch = PrintCenterLaunch.Parse(new[] { "1001", "12" });
        using var form = new MainForm("e-order", "report", logPath, launch);
        form.Show();
        Assert.False(Button(form, "Изпрати към доставчика").Enabled);

        Button(form, "Зареди заявката").PerformClick();
        // Lets pending window messages run before the checks.
        Application.DoEvents();

        Assert.Contains("--- sale from SQL ---", File.ReadAllText(logPath));
        // The log file starts with the report text given to the constructor; the reload appends
        // its SQL section after it.
        Assert.StartsWith("report", File.ReadAllText(logPath));
        Assert.True(Button(form, "Изпрати към доставчика").Enabled);
        Assert.Equal("e-order — Заявка за доставка № 1001", form.Text);
        Environment.SetEnvironmentVariable(SqlConnectionResolver.PrintCenterConfigEnvVar, null);
    }

    [Fact]
    public void A_sale_is_shown_but_not_offered_for_sending()
    {
        SaleDocument sale = SaleDocumentReader.Load(TestEnv.ConnectionString, 2001, 2, out _)!;
        // The sale is handed to the form already loaded, yet the send button stays disabled for
        // it.
        using var form = new MainForm("e-order", "report", "", PrintCenterLaunch.Parse(new[] { "2001", "2" }), sale);
        form.Show();
        Assert.False(Button(form, "Изпрати към доставчика").Enabled);
    }

    [Fact]
    public void Sql_settings_are_saved_and_answer_ok()
    {
        try
        {
            using var form = new SqlSettingsForm(SqlSettings.LoadOrNew());
            form.Show();
            var boxes = new List<TextBox>();
            void Collect(Control c)
            {
                foreach (Control child in c.Controls)
                {
                    if (child is TextBox t && c is not UpDownBase) boxes.Add(t);
                    Collect(child);
                }
            }

            Collect(form);
            boxes[0].Text = "db.local";
            boxes[1].Text = "erp";
            boxes[2].Text = "operator";
            boxes[3].Text = "secret";
            Button(form, "Запиши").PerformClick();

            Assert.Equal(DialogResult.OK, form.DialogResult);
            SqlSettings saved = SqlSettings.Load()!;
            // Port 3306 was not typed here; it is the value the form started with.
            Assert.Equal("db.local:3306 / erp (потребител operator)", saved.Describe());
            Assert.Equal("secret", saved.Password);
        }
        finally
        {
            // Removing the saved file keeps these settings out of later resolver tests.
            File.Delete(SqlSettings.FilePath);
        }
    }
}
