/*
 * Keeps one lazily created tray icon in static fields. Its context menu and double-click forward
 * to the ShowRequested and ExitRequested callbacks. Show, ShowInfo and ShowWarn create the icon on
 * demand before posting a balloon. If creation throws, the icon stays null and balloons are
 * silently skipped. Dispose hides and releases the icon, so a later call creates a fresh one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DraftManager.Services;

/// <summary>
/// Lightweight wrapper around <see cref="NotifyIcon"/> so the app can post OS-level balloons
/// from anywhere (e.g. the draft monitor) and reuse one shared tray icon.
/// Disposing the app should call <see cref="Dispose"/> to remove the icon.
/// </summary>
public static class TrayNotifier
{
    private static NotifyIcon? _icon;
    private static Icon? _appIcon;

    public static Action? ShowRequested { get; set; }

    public static Action? ExitRequested { get; set; }

    public static void EnsureInitialized(Icon? icon = null)
    {
        if (_icon != null)
        {
            // Once created, a call only swaps the image, and only for a different Icon instance;
            // passing null keeps the current one.
            if (icon != null && !ReferenceEquals(_appIcon, icon))
            {
                _appIcon = icon;
                _icon.Icon = icon;
            }

            return;
        }

        try
        {
            // Falls back from the passed icon to the loaded app icon, then to the system default.
            _appIcon = icon ?? AppIcons.TryLoadWinFormsIcon() ?? SystemIcons.Application;

            ContextMenuStrip menu = new ContextMenuStrip();
            // The callback properties are read at click time, so they can be assigned after
            // initialization.
            menu.Items.Add("Покажи", null, (_, _) => ShowRequested?.Invoke());
            menu.Items.Add("Изход", null, (_, _) => ExitRequested?.Invoke());
            _icon = new NotifyIcon
            {
                Icon = _appIcon,
                Text = "Draft Manager",
                Visible = true,
                ContextMenuStrip = menu
            };
            _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
        }
        catch
        {
            _icon = null;
        }
    }

    public static void ShowInfo(string title, string text)
        => Show(title, text, ToolTipIcon.Info);

    public static void ShowWarn(string title, string text)
        => Show(title, text, ToolTipIcon.Warning);

    public static void Show(string title, string text, ToolTipIcon icon)
    {
        try
        {
            EnsureInitialized();
            if (_icon == null)
            {
                return;
            }

            // Texts over 240 characters are cut to 240 plus an ellipsis, e.g. 300 characters
            // become 241.
            string body = text.Length > 240 ? text[..240] + "…" : text;
            _icon.BalloonTipTitle = string.IsNullOrWhiteSpace(title) ? "Draft Manager" : title;
            _icon.BalloonTipText = body;
            _icon.BalloonTipIcon = icon;
            _icon.ShowBalloonTip(8000);
        }
        catch
        {
            // Non-fatal.
        }
    }

    public static void Dispose()
    {
        try
        {
            if (_icon != null)
            {
                _icon.Visible = false;
                _icon.Dispose();
                _icon = null;
            }
        }
        catch
        {
            // Non-fatal.
        }
    }
}
