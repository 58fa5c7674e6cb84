using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraftManager.Models;

namespace DraftManager.Services;

/// <summary>
/// Watches the configured Target folder for pending (not-yet-imported) drafts. Matching op files
/// are listed with the newest creation time first, and the active target stays on the same file
/// while it still exists.
/// </summary>
public static class TargetDraftMonitor
{
    /// <summary>
    /// Returns cards for pending op files directly in the folder, newest creation time first; files
    /// that fail to parse are dropped rather than failing the whole listing.
    /// </summary>
    public static IReadOnlyList<DraftCard> ListPending(string targetFolder, DraftKind kind)
    {
        // A blank, missing or unset folder yields an empty list instead of an exception.
        if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
        {
            return Array.Empty<DraftCard>();
        }

        string operationPrefix = DraftIngestService.OperationFilePrefix(kind);
        List<DraftCard> list = new List<DraftCard>();
        foreach (string filePath in Directory.EnumerateFiles(targetFolder, "*.xml", SearchOption.TopDirectoryOnly))
        {
            if (!DraftIngestService.IsPendingOperationFile(Path.GetFileName(filePath), operationPrefix))
            {
                continue;
            }

            DraftCard? card = DraftCard.TryParse(filePath, kind);
            if (card != null)
            {
                list.Add(card);
            }
        }

        // Equal creation times fall back to a case-insensitive file name order, so the listing
        // stays stable between refreshes.
        return list
            .OrderByDescending(static c => c.CreatedAtUtc)
            .ThenBy(static c => c.FileName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Selects which pending card should represent the active target right now: a previously
    /// active path wins (so a user that opens multiple pages doesn't see the banner flicker), and
    /// when the previous one is gone we pick the most recent remaining card.
    /// </summary>
    public static DraftCard? PickActiveTarget(IReadOnlyList<DraftCard> inTarget, string? previousTargetPath)
    {
        if (inTarget.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(previousTargetPath))
        {
            // Paths are compared ignoring case, matching how Windows treats file names.
            DraftCard? preferred = inTarget.FirstOrDefault(c =>
                string.Equals(c.FilePath, previousTargetPath, StringComparison.OrdinalIgnoreCase));
            if (preferred != null)
            {
                return preferred;
            }
        }

        // Relies on the list being sorted newest first, as ListPending returns it.
        return inTarget[0];
    }
}
