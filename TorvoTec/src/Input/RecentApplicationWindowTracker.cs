using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TorvoTec.Hardware;

namespace TorvoTec.Input;

/// <summary>
/// Follows the foreground window every <see cref="AppConfig.WindowTitlePollMs"/> and keeps the
/// privacy manager current: a new window is <see cref="PrivacyManager.UpdateForeground"/>, a new
/// title on the same window <see cref="PrivacyManager.TitleDidChange"/>. For a browser the address
/// bar is read through UI Automation within a short budget, so the URL rules can see the page. Focus
/// moving inside the window in front is followed through the system's focus events.
/// </summary>
internal sealed class RecentApplicationWindowTracker : IDisposable
{
    private static readonly TimeSpan UrlBudget = TimeSpan.FromMilliseconds(300);
    private readonly PrivacyManager _privacy;
    private readonly CancellationTokenSource _cts = new();
    private nint _window;
    private string? _title;
    private Thread? _focusThread;
    private uint _focusThreadId;
    private WinEventProc? _onFocus;

    public RecentApplicationWindowTracker(PrivacyManager privacy) => _privacy = privacy;

    /// <summary>A different window came to the foreground (the UIA probe checks it for a secure field).</summary>
    public event Action<ForegroundWindowInfo, nint>? ForegroundChanged;

    /// <summary>Focus moved inside the window in front (the UIA probe checks it for a secure field).</summary>
    public event Action<ForegroundWindowInfo, nint>? FocusChanged;

    public ForegroundWindowInfo? Current { get; private set; }

    /// <summary>Primes the privacy manager with the window in front now and starts following it.</summary>
    public PrivacyContext? Start(bool isCameraActive, bool isCaptureContended)
    {
        _window = GetForegroundWindow();
        var info = Current = Describe(_window);
        _title = info.WindowTitle;
        var context = _privacy.Prime(info, isSecureFieldFocused: false, isCameraActive, isCaptureContended);
        _ = Task.Run(() => FollowAsync(_cts.Token));
        _focusThread = new Thread(WatchFocus) { IsBackground = true, Name = "IxvetoFocus" };
        _focusThread.Start();
        return context;
    }

    /// <summary>Out-of-context focus events arrive on this thread's message loop until Dispose ends it.</summary>
    private void WatchFocus()
    {
        _focusThreadId = GetCurrentThreadId();
        _onFocus = (_, _, window, _, _, _, _) =>
        {
            var front = _window;
            if (window != 0 && GetAncestor(window, GaRoot) == front && Current is { } info) FocusChanged?.Invoke(info, front);
        };
        var hook = SetWinEventHook(EventObjectFocus, EventObjectFocus, 0, _onFocus, 0, 0, WinEventOutOfContext | WinEventSkipOwnProcess);
        while (GetMessage(out var msg, 0, 0, 0) > 0) DispatchMessage(ref msg);
        if (hook != 0) UnhookWinEvent(hook);
    }

    private async Task FollowAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(AppConfig.WindowTitlePollMs));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var window = GetForegroundWindow();
                if (window == 0) continue;
                var title = WindowTitle(window);
                if (window == _window && title == _title) continue;
                var info = Current = Describe(window);
                if (window != _window)
                {
                    _window = window;
                    _privacy.UpdateForeground(info);
                    ForegroundChanged?.Invoke(info, window);
                }
                else
                {
                    _privacy.TitleDidChange(info);
                }
                _title = title;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            IxvetoLog.LocalOnly("recording", "foreground tracker stopped: " + IxvetoLog.ExceptionSummary(ex));
        }
    }

    internal static ForegroundWindowInfo Describe(nint window)
    {
        string exe = "unknown.exe", app = "Unknown";
        try
        {
            GetWindowThreadProcessId(window, out var pid);
            using var process = Process.GetProcessById((int)pid);
            var path = process.MainModule?.FileName;
            exe = path is null ? process.ProcessName + ".exe" : Path.GetFileName(path);
            app = (path is null ? null : FileVersionInfo.GetVersionInfo(path).FileDescription) is { Length: > 0 } description
                ? description
                : process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A process that ended or is protected stays unknown.
        }
        var title = WindowTitle(window);
        var url = BrowserCatalog.IsBrowserExe(exe) ? TryReadBrowserUrl(window) : null;
        return new ForegroundWindowInfo(exe, app, title, url, MonitorTable.Current.IndexOfWindow(window));
    }

    private static string WindowTitle(nint window)
    {
        var text = new StringBuilder(512);
        return GetWindowText(window, text, text.Capacity) > 0 ? text.ToString() : "";
    }

    /// <summary>The first editable field's value in the browser window (its address bar), if read in time.</summary>
    private static string? TryReadBrowserUrl(nint window)
    {
        var read = Task.Run(() =>
        {
            var root = System.Windows.Automation.AutomationElement.FromHandle(window);
            var edit = root?.FindFirst(System.Windows.Automation.TreeScope.Descendants,
                new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty,
                    System.Windows.Automation.ControlType.Edit));
            return edit?.TryGetCurrentPattern(System.Windows.Automation.ValuePattern.Pattern, out var pattern) == true
                ? ((System.Windows.Automation.ValuePattern)pattern).Current.Value
                : null;
        });
        try
        {
            return read.Wait(UrlBudget) ? read.Result : null;
        }
        catch (AggregateException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        if (_focusThreadId != 0) PostThreadMessage(_focusThreadId, WmQuit, 0, 0);
    }

    private const uint EventObjectFocus = 0x8005, WinEventOutOfContext = 0, WinEventSkipOwnProcess = 2, GaRoot = 2, WmQuit = 0x0012;

    private delegate void WinEventProc(nint hook, uint eventType, nint window, int objectId, int childId, uint thread, uint time);

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg { public nint Window; public uint Message; public nint WParam, LParam; public uint Time; public int X, Y; }

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback, uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg msg, nint window, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref Msg msg);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int maxCount);
}
