using System.Drawing;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// The app's home in the notification area: the foreground profile's badge and name, a usage line,
/// a menu to open profiles, and balloon notifications.
/// </summary>
sealed class TrayIcon : IDisposable
{
    private const string AppName = "Sessions Pro for Claude";

    private readonly AppController _app;
    private readonly NotifyIcon _icon = new() { Text = AppName, Icon = SystemIcons.Application };
    // The badge shown now, disposed when another replaces it; null shows the neutral icon.
    private Icon? _badge;
    private Profile? _active;
    // Where a click on the last notification leads; null for one that leads nowhere.
    private Uri? _noticeUrl;

    public TrayIcon(AppController app)
    {
        _app = app;
        _icon.ContextMenuStrip = new ContextMenuStrip();
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) _app.OpenPrimary();
        };
        _icon.BalloonTipClicked += (_, _) =>
        {
            if (_noticeUrl is { } url) LicenseController.OpenInBrowser(url);
        };
        _app.ProfilesChanged += OnProfilesChanged;
        BuildMenu();
        _icon.Visible = true;
    }

    /// <summary>The foreground profile's badge and name, or the neutral icon for none.</summary>
    public void ShowActive(Profile? profile)
    {
        _active = profile;
        var previous = _badge;
        _badge = profile is null ? null : BadgeIcon(profile);
        _icon.Icon = _badge ?? SystemIcons.Application;
        previous?.Dispose();
        RefreshUsage();
    }

    /// <summary>The tooltip: the foreground profile's name, then the usage line, if any.</summary>
    public void RefreshUsage()
    {
        var name = _active?.DisplayName ?? AppName;
        var text = _app.Usage.TrayText() is { } usage ? name + "\n" + usage : name;
        // Windows cuts a tooltip at 127 characters, and NotifyIcon refuses a longer one.
        _icon.Text = text.Length > 127 ? text[..126] + "…" : text;
    }

    /// <summary>
    /// A balloon notification, opening <paramref name="url"/> when clicked; Windows refuses one with
    /// no text, so the title stands in.
    /// </summary>
    public void Notify(string title, string text, Uri? url = null)
    {
        _noticeUrl = url;
        _icon.ShowBalloonTip(10_000, title, string.IsNullOrWhiteSpace(text) ? title : text, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _app.ProfilesChanged -= OnProfilesChanged;
        _icon.Visible = false;
        _icon.Dispose();
        _badge?.Dispose();
    }

    /// <summary>A rename or a new colour changes the badge and the menu.</summary>
    private void OnProfilesChanged()
    {
        BuildMenu();
        if (_active is { } active)
            ShowActive(_app.Services.Store.Load().FirstOrDefault(p => p.Id == active.Id));
    }

    private void BuildMenu()
    {
        var items = _icon.ContextMenuStrip!.Items;
        items.Clear();
        foreach (var profile in _app.Services.Store.Load())
            items.Add(profile.DisplayName, null, (_, _) => _app.OpenProfile(profile));
        if (items.Count > 0)
        {
            items.Add("Open all", null, (_, _) => _app.OpenAll());
            items.Add(new ToolStripSeparator());
        }
        items.Add("New profile…", null, (_, _) => _app.ShowMainWindow(newProfile: true));
        items.Add(AppName, null, (_, _) => _app.ShowMainWindow());
        items.Add(new ToolStripSeparator());
        items.Add("Quit", null, async (_, _) => await _app.QuitFromTrayAsync());
    }

    /// <summary>The profile's badge as an icon: the WPF badge encoded as PNG, wrapped as an .ico.</summary>
    private static Icon BadgeIcon(Profile profile)
    {
        const int size = 32;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create((BitmapSource)ProfileIcons.BadgeImage(profile, size)));
        using var png = new MemoryStream();
        encoder.Save(png);
        return new Icon(new MemoryStream(TaskbarIdentity.IcoFromPng(png.ToArray(), size)));
    }
}
