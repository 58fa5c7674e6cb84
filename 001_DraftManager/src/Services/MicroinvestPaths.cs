using DraftManager.Models;

namespace DraftManager.Services;

public static class MicroinvestPaths
{
    /// <summary>
    /// The ERP's drafts folder of the selected user: SerializationRoot\DatabaseName\UserId. A part
    /// that the settings don't name yet is left out, so the folder is never a guess.
    /// </summary>
    public static string BuildUserTargetDirectory(AppSettings settings)
    {
        var root = (settings.SerializationRoot ?? "").Trim();
        if (root.Length == 0)
            return string.Empty;
        var db = (settings.DatabaseName ?? "").Trim();
        if (db.Length == 0)
            return root;
        return settings.SelectedUserId > 0
            ? Path.Combine(root, db, settings.SelectedUserId.ToString(System.Globalization.CultureInfo.InvariantCulture))
            : Path.Combine(root, db);
    }
}
