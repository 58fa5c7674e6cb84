using System.Drawing;

namespace EOrder;

internal static class AppIcons
{
    private static readonly Icon AppIcon = LoadAppIcon();

    /// <summary>
    /// Each form gets its own copy, because a form disposes its icon when it closes.
    /// </summary>
    public static Icon Clone() => (Icon)AppIcon.Clone();

    private static Icon LoadAppIcon()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                return Icon.ExtractAssociatedIcon(exe) ?? SystemIcons.Application;
        }
        catch
        {
            // an exe without an icon falls back to the system one
        }

        return SystemIcons.Application;
    }
}
