/*
 * Keeps a local JSON list of notices in a file beside the application binaries, read and written
 * whole through Newtonsoft.Json under one lock so each public operation's read-modify-write runs
 * without interleaving. Load and Save swallow every error, while the mutating operations go
 * through LoadUnlocked and SaveUnlocked, which let failures propagate. UpsertAndPurge merges
 * server data, dropping expired notices before and after the merge and returning only new notices
 * that survive. Expiry is always judged by IsExpired on the stored string.
 */
using Newtonsoft.Json;

namespace DraftManager.Services;

/// <summary>Локален JSON кеш за известия.</summary>
public static class LocalNoticeStore
{
    /// <summary>
    /// A static lock, so it orders callers within this process only; it does not coordinate other
    /// processes using the same file.
    /// </summary>
    private static readonly object Gate = new();

    private static string StorePath =>
        Path.Combine(AppContext.BaseDirectory, "draftmanager.notices.json");

    public static List<LocalNotice> Load()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(StorePath))
                    return new List<LocalNotice>();
                var json = File.ReadAllText(StorePath);
                return JsonConvert.DeserializeObject<List<LocalNotice>>(json) ?? new List<LocalNotice>();
            }
            catch
            {
                // Any failure, malformed JSON included, comes back as an empty list, which callers
                // cannot tell apart from a missing file.
                return new List<LocalNotice>();
            }
        }
    }

    public static void Save(IEnumerable<LocalNotice> items)
    {
        lock (Gate)
        {
            try
            {
                // The sequence is materialized inside the lock; a failed write is dropped without
                // a signal to the caller.
                var json = JsonConvert.SerializeObject(items.ToList(), Formatting.Indented);
                File.WriteAllText(StorePath, json);
            }
            catch
            {
                // best effort
            }
        }
    }

    /// <summary>
    /// Сливане на данни от сървъра в локалния кеш: известия с изтекъл срок се изтриват,
    /// липсващи се добавят, съществуващи се обновяват.
    /// Връща списъка с НОВО добавените известия.
    /// </summary>
    public static IReadOnlyList<LocalNotice> UpsertAndPurge(
        IEnumerable<(int Id, string? Title, string? Body, string? CreatedAtUtc, string? ExpiresAtUtc, string? FromTenantKey, string? FromName, string? FromBulstat)> incoming)
    {
        lock (Gate)
        {
            var existing = LoadUnlocked();
            // One timestamp serves both purges and ReceivedAtUtc, so every check in this call
            // agrees on "now".
            var now = DateTime.UtcNow;

            // 1) purge local expired
            existing.RemoveAll(n => IsExpired(n, now));

            var newlyAdded = new List<LocalNotice>();
            foreach (var item in incoming)
            {
                // Non-positive ids are skipped. With duplicate ids, for example 5 then 5, the
                // first creates a notice and the second finds it in the existing list and
                // overwrites it, so one notice is returned carrying the second item's values.
                if (item.Id <= 0) continue;
                var found = existing.FirstOrDefault(x => x.Id == item.Id);
                if (found is not null)
                {
                    // Server fields are overwritten even with nulls, while the local IsRead and
                    // ReceivedAtUtc are kept.
                    found.Title = item.Title;
                    found.Body = item.Body;
                    found.CreatedAtUtc = item.CreatedAtUtc;
                    found.ExpiresAtUtc = item.ExpiresAtUtc;
                    found.FromTenantKey = item.FromTenantKey;
                    found.FromName = item.FromName;
                    found.FromBulstat = item.FromBulstat;
                }
                else
                {
                    var fresh = new LocalNotice
                    {
                        Id = item.Id,
                        Title = item.Title,
                        Body = item.Body,
                        CreatedAtUtc = item.CreatedAtUtc,
                        ExpiresAtUtc = item.ExpiresAtUtc,
                        FromTenantKey = item.FromTenantKey,
                        FromName = item.FromName,
                        FromBulstat = item.FromBulstat,
                        ReceivedAtUtc = now,
                        IsRead = false
                    };
                    existing.Add(fresh);
                    newlyAdded.Add(fresh);
                }
            }

            // 2) purge expired again, след upsert; an incoming notice that has already expired is
            // not kept, so it is not reported as new either
            existing.RemoveAll(n => IsExpired(n, now));
            // The entries in newlyAdded are the same objects held in the existing list, so the
            // same expiry test removes them from both.
            newlyAdded.RemoveAll(n => IsExpired(n, now));
            SaveUnlocked(existing);
            return newlyAdded;
        }
    }

    public static int PurgeExpired()
    {
        lock (Gate)
        {
            var all = LoadUnlocked();
            var before = all.Count;
            all.RemoveAll(n => IsExpired(n, DateTime.UtcNow));
            // The file is rewritten only when something was removed; the return value is the
            // removed count.
            if (all.Count != before) SaveUnlocked(all);
            return before - all.Count;
        }
    }

    public static void MarkRead(int id)
    {
        lock (Gate)
        {
            var all = LoadUnlocked();
            var item = all.FirstOrDefault(x => x.Id == id);
            // An unknown id or a notice already read leaves the file untouched.
            if (item is null || item.IsRead) return;
            item.IsRead = true;
            SaveUnlocked(all);
        }
    }

    public static void Delete(int id)
    {
        lock (Gate)
        {
            var all = LoadUnlocked();
            // The file is rewritten even when no notice has this id.
            all.RemoveAll(x => x.Id == id);
            SaveUnlocked(all);
        }
    }

    /// <summary>
    /// Only a missing file gives an empty list; an unreadable or malformed one throws, so the
    /// read-modify-write callers never write an emptied list over the stored notices.
    /// </summary>
    private static List<LocalNotice> LoadUnlocked()
    {
        try
        {
            if (!File.Exists(StorePath)) return new List<LocalNotice>();
            return JsonConvert.DeserializeObject<List<LocalNotice>>(File.ReadAllText(StorePath)) ?? new List<LocalNotice>();
        }
        catch (FileNotFoundException)
        {
            return new List<LocalNotice>();
        }
    }

    private static void SaveUnlocked(List<LocalNotice> items)
    {
        File.WriteAllText(StorePath, JsonConvert.SerializeObject(items, Formatting.Indented));
    }

    private static bool IsExpired(LocalNotice n, DateTime utcNow)
    {
        // A blank expiry never expires, and neither does one that fails both parses below.
        if (string.IsNullOrWhiteSpace(n.ExpiresAtUtc)) return false;
        if (DateTime.TryParse(n.ExpiresAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            // A value without a zone is read as UTC, and one with an offset is converted to UTC;
            // an expiry equal to now counts as expired.
            return parsed <= utcNow;
        }
        // This fallback parses with the current culture, treats a zoneless value as local time and
        // converts it before comparing.
        return DateTime.TryParse(n.ExpiresAtUtc, out var local) && local.ToUniversalTime() <= utcNow;
    }
}
