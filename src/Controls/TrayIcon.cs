/*
 * Builds a notification-area icon whose context menu items call the supplied open, boost-toggle
 * and exit callbacks, and a left click also calls open. Menu texts, the boost item's enabled
 * state, right-to-left layout and the tooltip are read again from Loc, GameBooster and OsInfo each
 * time the menu opens and before each balloon. The icon starts hidden, so the owner must set
 * Visible to show it. After Dispose, Visible reads false, setting it does nothing and Notify
 * returns early.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GalteLix.Core;

namespace GalteLix.Controls;

public sealed class TrayIcon : IDisposable
{
    readonly NotifyIcon _icon;
    readonly ContextMenuStrip _menu;
    readonly ToolStripMenuItem _open, _boost, _exit;
    bool _disposed;

    public TrayIcon(Action open, Action toggleBoost, Action exit)
    {
        // The using disposes the resource stream at the end of the constructor, after the Icon has
        // been built from it.
        using var stream = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/GalteLix.ico")).Stream;
        // Asks for the system's small-icon size so the notification area gets a matching frame
        // from the .ico.
        var icon = new Icon(stream, SystemInformation.SmallIconSize);

        // Items start with empty text because the UpdateTexts call at the end of the constructor
        // fills them in.
        _open = new ToolStripMenuItem("", null, (_, _) => open())
            { Font = new Font(SystemFonts.MenuFont, System.Drawing.FontStyle.Bold) };
        _boost = new ToolStripMenuItem("", null, (_, _) => toggleBoost());
        _exit = new ToolStripMenuItem("", null, (_, _) => exit());
        _menu = new ContextMenuStrip();
        _menu.Items.AddRange(new ToolStripItem[] { _open, _boost, new ToolStripSeparator(), _exit });

        _icon = new NotifyIcon { Icon = icon, Text = "GalteLix", ContextMenuStrip = _menu, Visible = false };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) open(); };
        // Refreshing on Opening keeps the Start/Stop label in step with GameBooster.IsActive and
        // the current language.
        _menu.Opening += (_, _) => UpdateTexts();
        UpdateTexts();
    }

    public bool Visible
    {
        get => !_disposed && _icon.Visible;
        set { if (!_disposed) _icon.Visible = value; }
    }

    void UpdateTexts()
    {
        _open.Text = Loc.Get("Tray.Open");
        _boost.Text = Loc.Get(GameBooster.IsActive ? "Bo.Stop" : "Bo.Start");
        // The boost item is greyed out unless the process runs as administrator.
        _boost.Enabled = OsInfo.IsAdmin;
        _exit.Text = Loc.Get("Tray.Exit");
        _menu.RightToLeft = Loc.I.IsArabic ? RightToLeft.Yes : RightToLeft.No;
        _icon.Text = GameBooster.IsActive ? "GalteLix · " + Loc.Get("Tray.Boosting") : "GalteLix";
    }

    public void Notify(string text, ToastKind kind)
    {
        // A hidden or disposed icon shows no balloon, and the message is dropped without error.
        if (_disposed || !_icon.Visible) return;
        UpdateTexts();
        // Success and Info both map to the Info icon.
        var icon = kind == ToastKind.Error ? ToolTipIcon.Error : kind == ToastKind.Warning ? ToolTipIcon.Warning : ToolTipIcon.Info;
        _icon.ShowBalloonTip(4000, "GalteLix", text, icon);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so a second Dispose call returns at once.
        _disposed = true;
        _icon.Visible = false;   // لا نترك أيقونة شبحية في شريط المهام
        // The notify icon does not own its Icon, so its handle is released here.
        _icon.Icon.Dispose();
        _icon.Dispose();
        _menu.Dispose();
    }
}
