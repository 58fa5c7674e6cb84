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

    /// <summary>
    /// Caches the first icon found for the process lifetime; a failed lookup caches nothing, so
    /// each later call searches again.
    /// </summary>
    public static class AppIcons
    {
        private static Icon? _winFormsIcon;

        public static Icon? TryLoadWinFormsIcon()
        {
            if (_winFormsIcon != null) return _winFormsIcon;

            try
            {
                // 1) 先抓「目前這支 exe」內嵌的 icon（最穩）
                string? exePath = Environment.ProcessPath;
                // ProcessPath can be null, so fall back to the assembly location, which is empty
                // for single-file apps.
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    exePath = Assembly.GetExecutingAssembly().Location;
                }

                if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                {
                    // Extract from the executable itself first, so the embedded icon wins over any
                    // loose file.
                    _winFormsIcon = Icon.ExtractAssociatedIcon(exePath);
                    if (_winFormsIcon != null) return _winFormsIcon;
                }

                // 2) 退而求其次：找程式旁邊的外部 ico 檔
                string[] candidates =
                {
                    Path.Combine(AppContext.BaseDirectory, "DraftManager.ico"),
                    Path.Combine(Path.GetDirectoryName(exePath) ?? "", "DraftManager.ico"),
                };

                // The first existing file wins; both candidates may name the same path.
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
                // 不要讓 icon 取不到就整個 app 崩掉
            }

            // Any exception, such as an unreadable file, also ends here with null instead of
            // crashing startup.
            return null;
        }
    }
}
