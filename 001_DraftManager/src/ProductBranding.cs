/*
 * Holds the app's version constants and derives from them an integer version code and the
 * About-screen version line.
 */
namespace DraftManager;

public static class ProductBranding
{
    public const string AppVersionLabel = "1.7";
    public const int AppHotfixBuild = 0;
    public const string AppReleaseDateDisplay = "29.10.2026";

    public static int AppVersionCode =>
        ComputeVersionCode(AppVersionLabel, AppHotfixBuild);

    public static string AboutVersionLine =>
        $"Версия {FormatVersionLabel(AppVersionLabel, AppHotfixBuild)}  ({AppReleaseDateDisplay})";

    /// <summary>
    /// Splits on dots and ignores parts after the second. An unparsable major or minor counts as 0,
    /// and an empty label yields just hotfixBuild. For "2.5" with hotfix 3: 2*10000 + 5*100 + 3 =
    /// 20503. Codes keep their order only while minor and hotfix stay below 100.
    /// </summary>
    public static int ComputeVersionCode(string displayVersion, int hotfixBuild)
    {
        var parts = displayVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return hotfixBuild;

        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var major))
            major = 0;

        var minor = 0;
        if (parts.Length > 1)
            _ = int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out minor);

        return major * 10000 + minor * 100 + hotfixBuild;
    }

    /// <summary>
    /// A zero or negative hotfix shows the label alone. Otherwise it appends the fix number, e.g.
    /// "2.5 (fix 3)".
    /// </summary>
    public static string FormatVersionLabel(string displayVersion, int hotfixBuild) =>
        hotfixBuild <= 0
            ? displayVersion
            : $"{displayVersion} (fix {hotfixBuild})";
}
