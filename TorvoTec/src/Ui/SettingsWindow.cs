using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorvoTec.Auth;
using TorvoTec.CoreBridge;
using TorvoTec.Dashboard;
using TorvoTec.Diagnostics;
using TorvoTec.Settings;
using TorvoTec.Sync;

namespace TorvoTec.Ui;

/// <summary>
/// The settings window, in the framework's plain controls: the program's state as the CoreBridge
/// records give it (auth, recording, masking, disk, upload, update, desktop sync, settings) with the
/// actions that change it (the onboarding acceptance and launch at startup among them), and the
/// dashboard through <see cref="DashboardApiClient"/>, its communications through the app's
/// <see cref="CommunicationsSession"/> with the guard notice, and the WebView2 repair.
/// </summary>
internal sealed class SettingsWindow : Window
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly App _app;
    private readonly DashboardApiClient _dashboard;
    private readonly CommunicationsSession _communications;
    private readonly TextBox _state = Output();
    private readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _noticePanel = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 6) };
    private string? _noticeId;
    private readonly TextBox _answer = Output();
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
    private readonly TextBox _payoutMethod = new() { Width = 120, Text = "paypal" };
    private readonly TextBox _payoutDestination = new() { Width = 200 };

    public SettingsWindow(App app)
    {
        _app = app;
        _dashboard = app.Dashboard;
        _communications = app.Communications;
        _communications.Changed += OnEnvelope;
        Title = $"{AppConfig.LocalAppName} {AppConfig.AppVersion}";
        Width = 760;
        Height = 640;

        var dashboard = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        dashboard.Children.Add(Button("Dashboard", LoadDashboardAsync));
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

        _noticePanel.Children.Add(_notice);
        _noticePanel.Children.Add(Action("Dismiss", DismissNotice).With(b => b.HorizontalAlignment = HorizontalAlignment.Left));

        var layout = new DockPanel { Margin = new Thickness(8) };
        var top = new StackPanel();
        top.Children.Add(_noticePanel);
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
            _communications.Changed -= OnEnvelope;
        };
        Refresh();
        if (AuthManager.Instance.IsSignedIn) _ = ShowCommunicationsAsync();
    }

    /// <summary>The dashboard, whose communications hint tells the session when its envelope is due.</summary>
    private async Task<JsonElement> LoadDashboardAsync()
    {
        var answer = await _dashboard.GetDashboardAsync(tz: TimeZoneInfo.Local.Id);
        if (answer.TryGetProperty("communications", out var hint)) _communications.Observe(hint);
        return answer;
    }

    private async Task ShowCommunicationsAsync()
    {
        try { await ShowGuardNoticeAsync(await _communications.RefreshAsync()); }
        catch (Exception ex) { _answer.Text = ex.Message; }
    }

    private void OnEnvelope(JsonElement envelope) => Dispatcher.BeginInvoke(async () =>
    {
        Show(envelope);
        await ShowGuardNoticeAsync(envelope);
    });

    /// <summary>The envelope's guard notice, unless there is none or the user dismissed it.</summary>
    private async Task ShowGuardNoticeAsync(JsonElement envelope)
    {
        var notice = await _app.GuardNotices.PresentAsync(envelope);
        _noticeId = notice?.GetProperty("id").GetString();
        _notice.Text = notice is { } n
            ? string.Join("\n", new[] { "title", "reason", "correction", "email_hint" }.Select(f => n.GetProperty(f).GetString()))
            : "";
        _noticePanel.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void DismissNotice()
    {
        if (_noticeId is not null) GuardNoticePresenter.Dismiss(_noticeId);
        _noticePanel.Visibility = Visibility.Collapsed;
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
            Masking = _app.MaskingState(),
            Disk = _app.DiskState(),
            Upload = CoreBridgeUploadState.FromProgress(_app.Uploads?.Progress),
            Update = new CoreBridgeUpdateState { Status = update?.Status ?? "idle", Required = update?.Required ?? false, AvailableVersion = update?.AvailableVersion ?? "" },
            DesktopSync = new CoreBridgeDesktopSyncState
            {
                Status = sync.Status, HasConfig = sync.HasConfig, ConfigVersion = sync.ConfigVersion, LastSeenAt = sync.LastSeenAt,
                SyncedAt = sync.SyncedAt, NextSyncAfterSeconds = sync.NextSyncAfterSeconds, LastError = sync.LastError,
            },
            Settings = _app.SettingsState(),
        };
        _state.Text = JsonSerializer.Serialize(state, Json);

        _actions.Children.Clear();
        if (auth.IsSignedIn) _actions.Children.Add(Action("Sign out", _app.SignOut));
        else _actions.Children.Add(Action("Sign in", _app.SignIn));
        if (auth.IsSignedIn && !UserSettings.Current.OnboardingCompleted)
            _actions.Children.Add(Action("Accept the terms and privacy policy", _app.CompleteOnboarding));
        if (auth.IsSignedIn) _actions.Children.Add(Action(_app.RecordingPausedByUser ? "Resume recording" : "Pause recording", _app.ToggleRecording));
        if (update?.AvailableVersion is { Length: > 0 }) _actions.Children.Add(Action("Restart now", () => _app.Updates!.InstallNow()));
        else _actions.Children.Add(Action("Update now", () => _app.Updates?.CheckNow()));
        _actions.Children.Add(new CheckBox { Content = "Launch at startup", IsChecked = UserSettings.Current.LaunchAtStartup,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 2, 6, 2) }.With(c => c.Click += (_, _) => _app.SetLaunchAtStartup(c.IsChecked == true)));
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
