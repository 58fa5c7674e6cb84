/*
 * Drives LocalNoticeStore through its JSON file beside the test binary, deleting that file first
 * so each run starts empty. Notice builds the tuple the store takes, and only the id, title and
 * expiry vary.
 */
using DraftManager.Services;
using Xunit;

namespace DraftManager.Tests;

public class NoticeTests
{
    private static (int, string?, string?, string?, string?, string?, string?, string?) Notice(int id, string title, string? expires) =>
        (id, title, "текст", "2026-12-01T10:00:00Z", expires, "tenant-a", "Алфа", "112233445");

    [Fact]
    public void Notices_merge_purge_expired_mark_read_and_delete()
    {
        File.Delete(Path.Combine(AppContext.BaseDirectory, "draftmanager.notices.json"));
        var future = DateTime.UtcNow.AddDays(1).ToString("O");
        var past = DateTime.UtcNow.AddDays(-1).ToString("O");

        // Only newly added notices come back: 3 has already expired and id 0 is dropped, which
        // leaves 1 and 2.
        var added = LocalNoticeStore.UpsertAndPurge(new[] { Notice(1, "първо", future), Notice(2, "второ", null), Notice(3, "старо", past), Notice(0, "без id", null) });
        Assert.Equal(new[] { 1, 2 }, added.Select(n => n.Id));

        LocalNoticeStore.MarkRead(1);
        // Notice 1 already exists and is updated in place, so only 4 counts as added.
        added = LocalNoticeStore.UpsertAndPurge(new[] { Notice(1, "първо, ново", future), Notice(4, "четвърто", null) });
        Assert.Equal(new[] { 4 }, added.Select(n => n.Id));
        var one = LocalNoticeStore.Load().Single(n => n.Id == 1);
        Assert.Equal(("първо, ново", true), (one.Title, one.IsRead)); // read state survives an update

        LocalNoticeStore.Delete(2);
        // Sending 4 again with a past expiry purges it, and 2 was deleted, so only 1 is left and a
        // further purge finds nothing.
        LocalNoticeStore.UpsertAndPurge(new[] { Notice(4, "четвърто", past) });
        Assert.Equal(new[] { 1 }, LocalNoticeStore.Load().Select(n => n.Id));
        Assert.Equal(0, LocalNoticeStore.PurgeExpired());
    }

    [Fact]
    public void A_store_that_cannot_be_read_is_not_written_over()
    {
        var store = Path.Combine(AppContext.BaseDirectory, "draftmanager.notices.json");
        // The second entry's Id is a string, so the file can't be read; Delete is expected to
        // throw rather than save a list over it.
        const string damaged = "[{\"Id\":1,\"IsRead\":true},{\"Id\":\"x\"}]";
        File.WriteAllText(store, damaged);

        Assert.ThrowsAny<Exception>(() => LocalNoticeStore.Delete(2));
        Assert.Equal(damaged, File.ReadAllText(store));
        File.Delete(store);
    }
}
