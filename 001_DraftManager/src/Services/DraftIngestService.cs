using DraftManager.Models;

namespace DraftManager.Services;

/// <summary>
/// File names of the ERP's drafts: "Operation_{Kind}_….xml", e.g. "Operation_Delivery_metro_42.xml".
/// </summary>
public static class DraftIngestService
{
    public static string OperationFilePrefix(DraftKind kind) => "Operation_" + kind + "_";

    /// <summary>An XML draft of the kind; the ERP's own working files carry other names.</summary>
    public static bool IsPendingOperationFile(string fileName, string prefix) =>
        fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
        && fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A free name in the folder, "name_2.xml", "name_3.xml"…, created empty at once so that a
    /// second writer can't take it.
    /// </summary>
    public static string ReserveUniquePath(string folder, string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var n = 2; ; n++)
        {
            var path = Path.Combine(folder, $"{stem}_{n}{ext}");
            try
            {
                using (new FileStream(path, FileMode.CreateNew))
                    return path;
            }
            catch (IOException) when (File.Exists(path))
            {
                // taken; try the next number
            }
        }
    }
}
