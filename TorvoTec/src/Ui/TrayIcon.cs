using System.Windows.Forms;
using TorvoTec.Auth;

namespace TorvoTec.Ui;

/// <summary>
/// The tray icon and its menu: show settings, sign in or out, pause or resume recording, update now
/// (restart now when an update waits), and Quit, which installs a waiting update on the way out.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly App _app;
    private readonly NotifyIcon _icon;

    public TrayIcon(App app)
    {
        _app = app;
        _icon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = AppConfig.LocalAppName, Visible = true, ContextMenuStrip = new ContextMenuStrip() };
        _icon.DoubleClick += (_, _) => app.ShowSettings();
        _icon.ContextMenuStrip.Opening += (_, _) => Build();
        Build();
    }

    private void Build()
    {
        var menu = _icon.ContextMenuStrip!;
        menu.Items.Clear();
        menu.Items.Add("Show settings", null, (_, _) => _app.ShowSettings());
        if (AuthManager.Instance.IsSignedIn)
        {
            menu.Items.Add(_app.RecordingPausedByUser ? "Resume recording" : "Pause recording", null, (_, _) => _app.ToggleRecording());
            menu.Items.Add("Sign out", null, (_, _) => _app.SignOut());
        }
        else
        {
            menu.Items.Add("Sign in", null, (_, _) => _app.SignIn());
        }
        var update = _app.Updates?.Snapshot;
        if (update?.AvailableVersion is { Length: > 0 } version) menu.Items.Add($"Restart now ({version})", null, (_, _) => _app.Updates!.InstallNow());
        else menu.Items.Add("Update now", null, (_, _) => _app.Updates?.CheckNow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => _app.Quit(fromTray: true));
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
