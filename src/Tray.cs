/*
 * Puts an icon in the Windows notification area and turns user actions into Open and Quit events
 * for the host to handle. Left-click, the Open menu item and a clicked balloon all raise Open. The
 * Start with Windows item reads and writes a per-user Run registry value that launches the current
 * executable with --tray.
 */
using System.Windows.Forms;
using WinDrawing = System.Drawing;
using Microsoft.Win32;

namespace ReArena;

/// Notification area icon: left-click opens, menu offers open / start-with-
/// Windows / quit.
internal sealed class Tray : IDisposable
{
    public event Action? Open;
    public event Action? Quit;

    public Tray()
    {
        // If the pack resource is absent, the stream is null and the generic system application
        // icon is used instead.
        var iconRes = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/icon.ico"));
        _icon = new NotifyIcon
        {
            Icon = iconRes?.Stream is { } s ? new WinDrawing.Icon(s) : WinDrawing.SystemIcons.Application,
            Text = RunName,
            Visible = true,
        };

        var menu = new ContextMenuStrip { ShowImageMargin = false };
        menu.Items.Add("Open ReArena", null, (_, _) => Open?.Invoke());
        _startup = new ToolStripMenuItem("Start with Windows")
        {
            CheckOnClick = true,
            Checked = StartupEnabled,
        };
        // Checked is set before this handler is attached, so building the menu writes nothing to
        // the registry; only user clicks do.
        _startup.CheckedChanged += (_, _) => SetStartup(_startup.Checked);
        menu.Items.Add(_startup);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => Quit?.Invoke());

        _icon.ContextMenuStrip = menu;
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) Open?.Invoke();
        };
        _icon.BalloonTipClicked += (_, _) => Open?.Invoke();
    }

    public void Balloon(string title, string text)
    {
        if (title.Length == 0) return;
        // Empty text becomes a single space because ShowBalloonTip rejects empty text.
        _icon.ShowBalloonTip(6000, title, text.Length > 0 ? text : " ", ToolTipIcon.Info);
    }

    // ---- start on login (current user; toggled from the menu) ------------

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "ReArena";
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _startup;

    public static bool StartupEnabled
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key or a non-string value both count as disabled.
            return k?.GetValue(RunName) is string;
        }
    }

    public static void SetStartup(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // If the process path is unknown, turning startup on deletes the value instead.
            if (on && Environment.ProcessPath is { } exe)
                // --tray: start quietly, without popping the window
                k.SetValue(RunName, $"\"{exe}\" --tray");
            else
                k.DeleteValue(RunName, throwOnMissingValue: false);
        }
        catch { /* read-only session — nothing to do */ }
    }


    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
