/*
 * Checks e-order's in-process reading. SaleDocumentReader is run against the seeded erp database.
 * SqlConnectionResolver is checked for its order of sources and for how it caches the Print Center
 * config. PrintCenterLaunch is checked for how it turns arguments into a document number, oper
 * type, printer and copies.
 */
using Xunit;

namespace EOrder.Tests;

/// <summary>Reading a document, the connection's sources, and the launch's arguments.</summary>
public class LoadTests
{
    [Fact]
    public void A_sale_is_read_with_every_part_from_the_database()
    {
        SaleDocument sale = SaleDocumentReader.Load(TestEnv.ConnectionString, 2001, 2, out string log)!;

        Assert.Equal("Продажба", sale.OperTypeLabel);
        Assert.Equal("Клиент Бета ЕООД", sale.PartnerName);
        Assert.Equal("Пловдив", sale.PartnerCity);
        Assert.Equal("Магазин Център", sale.ObjectName);
        Assert.Equal("Тестова Търговия ЕООД", sale.SellerCompany);
        Assert.Equal(2, sale.Lines.Count);
        Assert.Equal("3800000000024", sale.Lines[1].Barcode2);
        Assert.Equal("кг", sale.Lines[1].Measure);
        // 6 × 1.20 = 7.20 plus 3 × 2.10 × 0.95 = 5.985 gives 13.185, compared to 6 decimal places.
        Assert.Equal(6 * 1.20 + 3 * 2.10 * 0.95, sale.TotalOut, 6);
        Assert.Contains("намерени 2 реда", log);
    }

    [Fact]
    public void Without_an_oper_type_the_acct_decides_and_says_so()
    {
        // With no oper type the reader uses the one stored for document 1001, which is 12, and
        // records that in MatchedBy.
        SaleDocument sale = SaleDocumentReader.Load(TestEnv.ConnectionString, 1001, null, out _)!;
        Assert.Equal(12, sale.OperType);
        Assert.Contains("OperType 12 от базата", sale.MatchedBy);
        // The lot's dates come from Lots.
        Assert.Equal("2027-06-30", sale.Lines[1].EndDate);

        // Asking for 1001 with the wrong oper type finds nothing and returns null.
        Assert.Null(SaleDocumentReader.Load(TestEnv.ConnectionString, 1001, 2, out _));
    }

    [Fact]
    public void Saved_settings_come_first_and_a_broken_one_falls_through_to_the_next_source()
    {
        try
        {
            // The saved settings point at port 1, which refuses. The resolver logs that failure
            // and falls through to the config copy's connection on 3306.
            SqlSettings.FromConnectionString(TestEnv.DeadConnectionString).Save();
            Environment.SetEnvironmentVariable(SqlConnectionResolver.PrintCenterConfigEnvVar, TestEnv.PrintCenterConfigCopy());

            // Both refresh flags are forced so that no result cached by an earlier test is reused.
            SqlResolveResult r = SqlConnectionResolver.Resolve(forcePrintCenterRefresh: true, forceEnvRefresh: true);

            Assert.True(r.Ok, r.Log);
            Assert.Equal(3306u, r.Settings!.Port);
            Assert.Contains("Връзка (SQL настройки): 127.0.0.1:1 / erp (потребител erp) — грешка", r.Log);

            // The Print Center's config is read once and again only when forced.
            Environment.SetEnvironmentVariable(SqlConnectionResolver.PrintCenterConfigEnvVar, "/nonexistent.config");
            Assert.True(SqlConnectionResolver.Resolve(false, false).Ok);
            // Forcing the config refresh reads the missing file, and with the saved settings still
            // dead no source is left.
            Assert.False(SqlConnectionResolver.Resolve(true, false).Ok);
        }
        finally
        {
            File.Delete(SqlSettings.FilePath);
            Environment.SetEnvironmentVariable(SqlConnectionResolver.PrintCenterConfigEnvVar, null);
            // Re-resolving after the cleanup refreshes the cache, so later tests do not see this
            // test's state.
            SqlConnectionResolver.Resolve(true, true);
        }
    }

    [Fact]
    public void Launch_flags_win_over_positions_and_mode_flags_do_not_shift_them()
    {
        // /quiet is not counted as a position, so 1001, 2, Printer and 3 give the document, oper
        // type, printer and copies. --oper=12 replaces the 2, while the document stays 1001
        // despite --ACCT=-5.
        var launch = PrintCenterLaunch.Parse(new[] { "/quiet", "1001", "2", "Printer", "3", "--oper=12", "--ACCT=-5" });

        Assert.Equal(1001, launch.DocumentNumber);
        Assert.Equal(12, launch.OperType);
        Assert.Equal("Printer", launch.PrinterName);
        Assert.Equal(3, launch.Copies);
        Assert.Equal("Заявка за доставка № 1001", launch.Headline);
        // A document number of 0 counts as no document.
        Assert.False(PrintCenterLaunch.Parse(new[] { "0", "12" }).HasDocument);
    }
}
