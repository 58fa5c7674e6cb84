/*
 * Calls GlobalGoodsSender.SendAsync in-process against a platform stub on a free port. The
 * constructor starts the stub and saves AppSettings pointing at it; Dispose kills the stub and
 * deletes the settings file. One test reads the stored document back from the stub and compares
 * its fields with the database. Others check the platform's refusal reason, an unreachable
 * address, and LicenseClient's two refusals.
 */
using System.Net.Http;
using System.Text.Json;
using EdiSuite.Tests;
using Xunit;

namespace EOrder.Tests;

/// <summary>
/// Sending behind the licence: the licence check refuses here, so these call GlobalGoodsSender
/// directly against the platform's stand-in.
/// </summary>
public class SendTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own port and stub.
    /// </summary>
    private readonly int _port = TestSupport.FreePort();
    private readonly System.Diagnostics.Process _platform;

    public SendTests()
    {
        _platform = TestSupport.StartStub("platform", _port);
        PointPlatformAt($"http://127.0.0.1:{_port}");
    }

    public void Dispose()
    {
        _platform.Kill();
        File.Delete(AppSettings.FilePath);
    }

    /// <summary>
    /// Saves settings with only the platform address set, replacing any earlier file.
    /// </summary>
    private static void PointPlatformAt(string url) => new AppSettings { PlatformBaseUrl = url }.Save();

    private static SaleDocument Load(long acct, int operType) =>
        SaleDocumentReader.Load(TestEnv.ConnectionString, acct, operType, out _)!;

    [Fact]
    public async Task The_platform_receives_the_document_with_its_lines()
    {
        string token = MicroinvestConfiguration.EnsureEikToken(TestEnv.ConnectionString).Token;
        SendOutcome outcome = await GlobalGoodsSender.SendAsync(TestEnv.ConnectionString, Load(1001, 12));

        Assert.True(outcome.Ok, outcome.Log);
        // The id is the text after the first '№' in the user message, trimmed of spaces, ')' and
        // '.'. For example, "… № 17)." gives "17".
        string id = outcome.UserMessage.Split('№')[1].Trim(' ', ')', '.');
        using var http = new HttpClient();
        // The stub returns the document it stored under that id.
        using var doc = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{_port}/api/documents/{id}"));
        var root = doc.RootElement;
        Assert.Equal(token, root.GetProperty("token").GetString());
        Assert.Equal(1001, root.GetProperty("documentNumber").GetInt64());
        Assert.Equal("203040506", root.GetProperty("seller").GetProperty("bulstat").GetString());
        Assert.Equal("112233445", root.GetProperty("partner").GetProperty("bulstat").GetString());
        var lines = root.GetProperty("lines").EnumerateArray().ToList();
        Assert.Equal(2, lines.Count);
        Assert.Equal("4006381333931", lines[1].GetProperty("barcode1").GetString());
        Assert.Equal(10, lines[1].GetProperty("discount").GetDouble());
    }

    [Fact]
    public async Task A_refused_document_gives_the_platforms_reason()
    {
        MicroinvestConfiguration.EnsureEikToken(TestEnv.ConnectionString);
        SaleDocument sale = Load(1001, 12);
        // With no lines the stub answers HTTP 400, and its reason reaches the user message.
        sale.Lines.Clear();

        SendOutcome outcome = await GlobalGoodsSender.SendAsync(TestEnv.ConnectionString, sale);

        Assert.False(outcome.Ok);
        Assert.Equal("Платформата не прие документа (HTTP 400): документът няма редове", outcome.UserMessage);
    }

    [Fact]
    public async Task An_unreachable_platform_gives_the_failure_message()
    {
        MicroinvestConfiguration.EnsureEikToken(TestEnv.ConnectionString);
        // Nothing listens on a fresh free port, so the send fails; the log still records the POST
        // attempt.
        PointPlatformAt($"http://127.0.0.1:{TestSupport.FreePort()}");

        SendOutcome outcome = await GlobalGoodsSender.SendAsync(TestEnv.ConnectionString, Load(2001, 2));

        Assert.False(outcome.Ok);
        Assert.StartsWith("Платформата не е достъпна", outcome.UserMessage);
        Assert.Contains("GG: POST", outcome.Log);
    }

    [Fact]
    public async Task The_licence_check_refuses_here_and_rejects_an_implausible_eik_without_asking()
    {
        LicenseCheckResult here = await LicenseClient.CheckAsync("BG203040506", TestEnv.ConnectionString);
        Assert.False(here.Valid);
        // The licence server cannot be reached from here, so the check reports it as unreachable.
        Assert.False(here.Reachable);

        LicenseCheckResult bad = await LicenseClient.CheckAsync("12345", TestEnv.ConnectionString);
        Assert.False(bad.Valid);
        // An EIK of "12345" is rejected before any request is made, so the check counts as
        // reachable and gives the local message.
        Assert.True(bad.Reachable);
        Assert.Equal("Невалиден ЕИК на доставчика.", bad.Message);
    }
}
