using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DraftManager.Services.Metro;

/// <summary>
/// Keeps IDs of handled transactions in a JSON list beside the executable, compared
/// case-insensitively.
/// </summary>
public static class MetroProcessedStore
{
    private static string FilePath() =>
        Path.Combine(AppContext.BaseDirectory, "metro-processed-transactions.json");

    /// <summary>
    /// A missing file yields an empty set, which makes every invoice in the window eligible again.
    /// An unreadable or malformed file throws, so no caller saves an emptied set over the stored IDs.
    /// </summary>
    public static HashSet<string> Load()
    {
        try
        {
            var path = FilePath();
            if (!File.Exists(path))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var json = File.ReadAllText(path);
            var list = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
            return new HashSet<string>(list.Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);
        }
        catch (FileNotFoundException)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// IDs are sorted only so the file is stable; the whole file is rewritten each time.
    /// </summary>
    public static void Save(HashSet<string> ids)
    {
        var path = FilePath();
        var list = ids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        File.WriteAllText(path, JsonConvert.SerializeObject(list, Formatting.Indented));
    }

    /// <summary>
    /// Blank IDs are ignored; the file is rewritten only when the trimmed ID is new.
    /// </summary>
    public static void Add(string transactionId)
    {
        if (string.IsNullOrWhiteSpace(transactionId))
            return;

        var set = Load();
        if (set.Add(transactionId.Trim()))
            Save(set);
    }
}
