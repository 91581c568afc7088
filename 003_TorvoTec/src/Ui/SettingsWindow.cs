using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorvoTec.Auth;
using TorvoTec.CoreBridge;
using TorvoTec.Dashboard;
using TorvoTec.Diagnostics;
using TorvoTec.Sync;

namespace TorvoTec.Ui;

/// <summary>
/// The settings window, in the framework's plain controls: the program's state as the CoreBridge
/// records give it (auth, recording, upload, update, desktop sync) with the actions that change it,
/// and the dashboard through <see cref="DashboardApiClient"/>, its communications through
/// <see cref="CommunicationsSession"/>, and the WebView2 repair.
/// </summary>
internal sealed class SettingsWindow : Window
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly App _app;
    private readonly DashboardApiClient _dashboard = new(AuthManager.Instance);
    private readonly CommunicationsSession _communications;
    private readonly TextBox _state = Output();
    private readonly TextBox _answer = Output();
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
    private readonly TextBox _payoutMethod = new() { Width = 120, Text = "paypal" };
    private readonly TextBox _payoutDestination = new() { Width = 200 };

    public SettingsWindow(App app)
    {
        _app = app;
        _communications = new CommunicationsSession(() => AuthManager.Instance.Session?.UserId,
            (revision, ct) => _dashboard.GetCommunicationsAsync(revision, ct));
        _communications.Changed += envelope => Dispatcher.BeginInvoke(() => Show(envelope));
        Title = $"{AppConfig.LocalAppName} {AppConfig.AppVersion}";
        Width = 760;
        Height = 640;

        var dashboard = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        dashboard.Children.Add(Button("Dashboard", () => _dashboard.GetDashboardAsync(tz: TimeZoneInfo.Local.Id)));
        dashboard.Children.Add(Button("Daily earnings", () => _dashboard.ListDaysAsync(0, TimeZoneInfo.Local.Id)));
        dashboard.Children.Add(Button("Transactions", () => _dashboard.ListTransactionsAsync(0, TimeZoneInfo.Local.Id)));
        dashboard.Children.Add(Button("Referral", () => _dashboard.GetReferralAsync()));
        dashboard.Children.Add(Button("Communications", () => _communications.RefreshAsync(force: true)));
        dashboard.Children.Add(new Label { Content = "Payout method" });
        dashboard.Children.Add(_payoutMethod);
        dashboard.Children.Add(new Label { Content = "destination" });
        dashboard.Children.Add(_payoutDestination);
        dashboard.Children.Add(Button("Request payout", () => _dashboard.RequestPayoutAsync(_payoutMethod.Text,
            string.IsNullOrWhiteSpace(_payoutDestination.Text) ? null : _payoutDestination.Text)));
        dashboard.Children.Add(new Button { Content = "Repair WebView2", Margin = new Thickness(2) }.With(b =>
            b.Click += async (_, _) => _answer.Text = await WebView2Health.TryUserRepairAsync() ? "WebView2 repaired." : "WebView2 repair did not complete."));

        var layout = new DockPanel { Margin = new Thickness(8) };
        var top = new StackPanel();
        top.Children.Add(_actions);
        top.Children.Add(_state);
        top.Children.Add(dashboard);
        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        layout.Children.Add(_answer);
        Content = layout;

        _app.StateChanged += OnAppStateChanged;
        Closed += (_, _) =>
        {
            _app.StateChanged -= OnAppStateChanged;
            _communications.Dispose();
        };
        Refresh();
    }

    private void OnAppStateChanged() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>The state records and the actions they allow now.</summary>
    private void Refresh()
    {
        var auth = AuthManager.Instance;
        var session = auth.Session;
        var sync = _app.Sync?.Last ?? new DesktopSyncSnapshot();
        var update = _app.Updates?.Snapshot;
        var state = new
        {
            App = new CoreBridgeAppState(),
            Auth = new CoreBridgeAuthState
            {
                State = auth.State.ToString(), SignedIn = auth.IsSignedIn, UserId = session?.UserId, Email = auth.UserEmail,
                Notice = auth.LastBanNotice, LinkedEmail = auth.LastLinkedEmail, LastError = auth.LastSignInError, LastErrorCode = auth.LastSignInErrorCode,
            },
            Device = new CoreBridgeDeviceState { Id = auth.DeviceId },
            Recording = _app.RecordingState(),
            Upload = CoreBridgeUploadState.FromProgress(_app.Uploads?.Progress),
            Update = new CoreBridgeUpdateState { Status = update?.Status ?? "idle", Required = update?.Required ?? false, AvailableVersion = update?.AvailableVersion ?? "" },
            DesktopSync = new CoreBridgeDesktopSyncState
            {
                Status = sync.Status, HasConfig = sync.HasConfig, ConfigVersion = sync.ConfigVersion, LastSeenAt = sync.LastSeenAt,
                SyncedAt = sync.SyncedAt, NextSyncAfterSeconds = sync.NextSyncAfterSeconds, LastError = sync.LastError,
            },
        };
        _state.Text = JsonSerializer.Serialize(state, Json);

        _actions.Children.Clear();
        if (auth.IsSignedIn) _actions.Children.Add(Action("Sign out", _app.SignOut));
        else _actions.Children.Add(Action("Sign in", _app.SignIn));
        if (auth.IsSignedIn) _actions.Children.Add(Action(_app.RecordingPausedByUser ? "Resume recording" : "Pause recording", _app.ToggleRecording));
        if (update?.AvailableVersion is { Length: > 0 }) _actions.Children.Add(Action("Restart now", () => _app.Updates!.InstallNow()));
        else _actions.Children.Add(Action("Update now", () => _app.Updates?.CheckNow()));
        _actions.Children.Add(Action("Quit", () => _app.Quit(fromTray: false)));
    }

    private Button Button(string label, Func<Task<JsonElement>> call) => new Button { Content = label, Margin = new Thickness(2) }.With(b =>
        b.Click += async (_, _) =>
        {
            try { Show(await call()); }
            catch (Exception ex) { _answer.Text = ex.Message; }
        });

    private static Button Action(string label, Action act) => new Button { Content = label, Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) }.With(b => b.Click += (_, _) => act());

    private void Show(JsonElement answer) => _answer.Text = JsonSerializer.Serialize(answer, Json);

    private static TextBox Output() => new()
    {
        IsReadOnly = true, FontFamily = new FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 160, MaxHeight = 300, TextWrapping = TextWrapping.NoWrap,
    };
}

internal static class ElementExtensions
{
    public static T With<T>(this T element, Action<T> setup)
    {
        setup(element);
        return element;
    }
}
