/*
 * Finds an icon for the running program and keeps the first one found in a static field, so later
 * calls skip the disk. It tries the icon tied to the executable first, then a DraftManager.ico
 * file, and returns null when nothing loads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;

namespace DraftManager
{
    public partial class App : Application
    {
    }

    public static class AppIcons
    {
        private static Icon? _winFormsIcon;

        public static Icon? TryLoadWinFormsIcon()
        {
            // Only a found icon is cached, so after a null result every call searches again.
            if (_winFormsIcon != null) return _winFormsIcon;

            try
            {
                string? exePath = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    exePath = Assembly.GetExecutingAssembly().Location;
                }

                if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                {
                    _winFormsIcon = Icon.ExtractAssociatedIcon(exePath);
                    if (_winFormsIcon != null) return _winFormsIcon;
                }

                string[] candidates =
                {
                    Path.Combine(AppContext.BaseDirectory, "DraftManager.ico"),
                    Path.Combine(Path.GetDirectoryName(exePath) ?? "", "DraftManager.ico"),
                };

                foreach (var p in candidates)
                {
                    if (File.Exists(p))
                    {
                        _winFormsIcon = new Icon(p);
                        return _winFormsIcon;
                    }
                }
            }
            catch
            {
            }

            // Any exception also ends here with null.
            return null;
        }
    }
}
