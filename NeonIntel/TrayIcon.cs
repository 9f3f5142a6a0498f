/*
 * Puts an icon in the notification area that opens the configuration window on double-click and
 * offers a right-click menu to show configuration, open either character's map, or exit, each by
 * calling back into App. The menu is rebuilt each time it opens. Dispose hides the icon before
 * releasing it.
 */
using System.IO;
using System.Windows.Forms;

namespace IntelWatcher;

public sealed class TrayIcon : IDisposable
{
    readonly App _app;
    readonly NotifyIcon _icon;

    public TrayIcon(App app)
    {
        _app = app;
        _icon = new NotifyIcon
        {
            Text = "Neon Intel",
            Visible = true,
            Icon = LoadIcon()
        };
        _icon.DoubleClick += (_, _) => app.ShowConfig();

        var menu = new ContextMenuStrip();
        menu.Opening += (_, _) => Build(menu);
        _icon.ContextMenuStrip = menu;
    }

    // Rebuilt each time it opens, so the names are current.
    void Build(ContextMenuStrip menu)
    {
        menu.Items.Clear();
        menu.Items.Add("Show configuration", null, (_, _) => _app.ShowConfig());
        menu.Items.Add(Label(0), null, (_, _) => _app.ShowMap(0));
        menu.Items.Add(Label(1), null, (_, _) => _app.ShowMap(1));
        menu.Items.Add("Exit", null, (_, _) => _app.ExitApp());
    }

    string Label(int index)
    {
        string name = _app.Watch.Settings.Character(index).Name.Trim();
        // A blank or whitespace-only name falls back to the slot number, so index 0 reads
        // "character 1".
        return name.Length == 0 ? $"Open map for character {index + 1}" : $"Open map for {name}";
    }

    /// <summary>
    /// The tray icon from the app's resources, or a drawn ring when it is missing.
    /// </summary>
    static System.Drawing.Icon LoadIcon()
    {
        var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Tray.ico"));
        if (res?.Stream is { } stream)
        {
            // The resource stream is copied into memory and rewound to the start before the Icon
            // reads it.
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            return new System.Drawing.Icon(copy);
        }

        using var bmp = new System.Drawing.Bitmap(32, 32);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.Transparent);
        using var a = new System.Drawing.Pen(System.Drawing.Color.FromArgb(94, 234, 212), 3);
        using var m = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 79, 216), 3);
        // Two 140-degree arcs on one 24-pixel circle, teal across the top and pink across the
        // bottom, leaving 40-degree gaps on each side; the colours are the neon theme's accent and
        // hot colours.
        g.DrawArc(a, 4, 4, 24, 24, 200, 140);
        g.DrawArc(m, 4, 4, 24, 24, 20, 140);
        return System.Drawing.Icon.FromHandle(bmp.GetHicon());
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the notification area as the app exits.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
