/*
 * Turns Windows session-switch events and power broadcasts into one ordered stream of availability
 * signals for subscribers, and keeps a suspend fence and latch that callers can read.
 * OnSessionSwitch and the power window's WndProc only enqueue signals onto a channel. The one
 * ConsumeAsync task drains that channel and calls Dispatch, which updates interactive state and
 * runs the gate events before the follow-up events. The suspend fence is armed on the power thread
 * at suspend time, and it is cleared on a user resume or on any session arrival. Dispose unhooks
 * the sources, stops the pump thread and completes the channel.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace TorvoTec.Input;

/// <summary>
/// Keep-awake hand-shakes and session transitions. Windows uses SessionSwitch, WTS, and power broadcasts.
/// Every event is serialised through a single consumer; gate subscribers run before the follow-up subscribers.
/// </summary>
public sealed class SystemAvailabilityEvents : IDisposable
{
    /// <summary>
    /// Writers are OnSessionSwitch, PowerWindow.WndProc and EnqueueSignalForTests, and ConsumeAsync
    /// is the only reader, so no two subscriber callbacks ever overlap.
    /// </summary>
    private readonly Channel<SystemAvailabilitySignal> _signals;
    private readonly Task _consumer;
    /// <summary>
    /// Supplies the timestamp stored in LastEventObservedUtcMs. The internal constructor can inject
    /// it, and it defaults to Unix milliseconds.
    /// </summary>
    private readonly Func<long> _nowUtcMs;
    private readonly bool _attachedToOsSources;
    /// <summary>
    /// Written by the constructor seed and by the consumer in DispatchInactive and DispatchActive.
    /// It is volatile so that readers of SessionInteractive on other threads see the latest write.
    /// </summary>
    private volatile bool _sessionInteractive;
    private long _lastEventObservedUtcMs;
    /// <summary>
    /// Becomes 1 on the first Dispose, so later calls return early. It is an int so that
    /// Interlocked.Exchange can claim it atomically.
    /// </summary>
    private int _disposed;
    private long _lastSuspendAtWallMs;
    /// <summary>
    /// long.MaxValue means not armed. ArmSuspendFence only ever lowers the value, and
    /// ClearSuspendHold puts the sentinel back.
    /// </summary>
    private long _suspendFenceWallMs = long.MaxValue;
    private int _suspendLatched;
    private Thread? _powerThread;
    private uint _powerThreadId;
    private nint _powerNotifHandle;
    public long SuspendFenceWallMs => Interlocked.Read(ref _suspendFenceWallMs);
    /// <summary>
    /// True once any suspend has armed the fence and nothing has cleared it since.
    /// </summary>
    public bool SuspendFenceArmed => SuspendFenceWallMs != long.MaxValue;
    public long LastSuspendAtWallMs => Interlocked.Read(ref _lastSuspendAtWallMs);
    public bool SuspendLatched => Volatile.Read(ref _suspendLatched) != 0;

    // Called synchronously by the Win32 power callback before any queued message can be observed.
    internal void ArmSuspendFence(long wallMs)
    {
        // Lock-free minimum: retry until the fence already holds a value no later than wallMs, or
        // until our CAS wins against the value we read. Example: 1000 is stored, then arming with
        // 900 stores 900, and arming with 1200 leaves 900.
        while (true)
        {
            var current = Interlocked.Read(ref _suspendFenceWallMs);
            if (wallMs >= current || Interlocked.CompareExchange(ref _suspendFenceWallMs, wallMs, current) == current) break;
        }
        // Unlike the fence, this always takes the newest suspend time, even when that is later
        // than the current fence.
        Interlocked.Exchange(ref _lastSuspendAtWallMs, wallMs);
        Interlocked.Exchange(ref _suspendLatched, 1);
    }

    public void ClearSuspendHold(string reason)
    {
        // Both fields are swapped back at once, so the log line is written only when there was
        // something to clear. Calling it again with nothing held is silent.
        var hadLatch = Interlocked.Exchange(ref _suspendLatched, 0) != 0;
        var hadFence = Interlocked.Exchange(ref _suspendFenceWallMs, long.MaxValue) != long.MaxValue;
        if (hadLatch || hadFence) IxvetoLog.LocalOnly("system", $"suspend hold cleared reason={reason}");
    }

    /// <summary>Transition gate subscribers, invoked before the follow-up subscribers.</summary>
    public event Action<SessionInactiveReason>? SessionBecameInactiveGate;
    public event Action<SessionActiveReason>? SessionBecameActiveGate;
    public event Action? SuspendingGate;
    public event Action<bool>? ResumedGate;

    /// <summary>Follow-up subscribers, invoked after the gate subscribers.</summary>
    public event Action<SessionInactiveReason>? SessionBecameInactive;
    public event Action<SessionActiveReason>? SessionBecameActive;
    public event Action? Suspending;
    public event Action<bool>? Resumed;

    public bool SessionInteractive => _sessionInteractive;
    public long LastEventObservedUtcMs => Volatile.Read(ref _lastEventObservedUtcMs);

    /// <summary>
    /// The public constructor always attaches to the OS sources and queries WTS for the seed.
    /// </summary>
    public SystemAvailabilityEvents() : this(true, interactiveSeed: null, nowUtcMs: null) { }

    internal SystemAvailabilityEvents(bool attachToOsSources, Func<bool>? interactiveSeed, Func<long>? nowUtcMs)
    {
        _nowUtcMs = nowUtcMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Events hop onto a single-reader channel so consumers see a total order.
        _signals = Channel.CreateUnbounded<SystemAvailabilitySignal>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });
        // Seed from the session truth; if WTS says something we cannot understand, fail open (interactive)
        // so a quirk cannot permanently pause a healthy user.
        bool seed;
        // Any failure, including a throwing injected seed, counts as interactive.
        try { seed = interactiveSeed is not null ? interactiveSeed() : QueryWtsSessionInteractive(); }
        catch { seed = true; }
        _sessionInteractive = seed;
        IxvetoLog.LocalOnly("system", $"system availability seeded interactive={(seed ? "true" : "false")}");
        // Starts the reader before any OS source is attached. Signals written earlier would sit in
        // the unbounded channel in any case.
        _consumer = Task.Run(ConsumeAsync);
        _attachedToOsSources = attachToOsSources;
        // Tests pass false, so no SessionSwitch handler or power thread exists, and signals arrive
        // only through EnqueueSignalForTests.
        if (attachToOsSources)
        {
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
            // Power notifications require a Win32 window message pump. NativeWindow is the smallest built-in host.
            _powerThread = new Thread(PowerThreadProc) { IsBackground = true, Name = "IxvetoPower" };
            _powerThread.SetApartmentState(ApartmentState.STA);
            _powerThread.Start();
        }
    }

    // WTSQuerySessionInformation(WTS_SESSIONINFO_EX) -> WTSINFOEX.Level 1 -> SessionFlags
    // { WTS_SESSIONSTATE_LOCK = 0, WTS_SESSIONSTATE_UNLOCK = 1 }.
    public static bool QueryWtsSessionInteractive()
    {
        nint ptr = IntPtr.Zero;
        try
        {
            // A failed call, a null buffer, or a buffer shorter than the managed struct all fail
            // open to interactive before any bytes are marshalled.
            if (!WTSQuerySessionInformation(IntPtr.Zero, WtsCurrentSession, WtsSessionInfoEx, out ptr, out var bytes)
                || ptr == IntPtr.Zero || bytes < Marshal.SizeOf<WTSINFOEX>())
                return true;
            var info = Marshal.PtrToStructure<WTSINFOEX>(ptr);
            if (info.Level != 1) return true; // unknown layout — fail open
            // Only the lock value means not interactive, so unlock and any unrecognised flag value
            // both return true.
            return info.Data.SessionFlags != WtsSessionStateLock;
        }
        catch { return true; }
        finally { if (ptr != IntPtr.Zero) { try { WTSFreeMemory(ptr); } catch { } } }
    }

    // GetLastInputInfo reports GetTickCount deltas. The millisecond tick wraps at ~49.7 days.
    public static long LastInputAgeMs()
    {
        try
        {
            // GetLastInputInfo requires cbSize to be set to the struct size before the call.
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref li)) return -1;
            // Unsigned subtraction wraps, so a tick count that has rolled over still gives the
            // true age. Example: tick 5 and dwTime 0xFFFFFFF0 give 21. The uint result widens to a
            // non-negative long, and -1 is reserved for failure.
            unchecked { return GetTickCount() - li.dwTime; }
        }
        catch { return -1; }
    }

    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        try
        {
            var signal = e.Reason switch
            {
                Microsoft.Win32.SessionSwitchReason.SessionLock => (SystemAvailabilitySignal?)SystemAvailabilitySignal.SessionLock,
                Microsoft.Win32.SessionSwitchReason.SessionLogoff => SystemAvailabilitySignal.SessionLogoff,
                Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect => SystemAvailabilitySignal.ConsoleDisconnect,
                Microsoft.Win32.SessionSwitchReason.RemoteDisconnect => SystemAvailabilitySignal.RemoteDisconnect,
                Microsoft.Win32.SessionSwitchReason.SessionUnlock => SystemAvailabilitySignal.SessionUnlock,
                Microsoft.Win32.SessionSwitchReason.SessionLogon => SystemAvailabilitySignal.SessionLogon,
                Microsoft.Win32.SessionSwitchReason.ConsoleConnect => SystemAvailabilitySignal.ConsoleConnect,
                Microsoft.Win32.SessionSwitchReason.RemoteConnect => SystemAvailabilitySignal.RemoteConnect,
                _ => null,
            };
            // Reasons not listed map to null and are dropped. TryWrite on an unbounded channel
            // only fails after Dispose completes the writer.
            if (signal is { } s) _signals.Writer.TryWrite(s);
        }
        catch { /* never throw into the shell loop */ }
    }

    // The power handler does the absolute minimum: set the fence, enqueue, return. All
    // subscriber work happens off that thread, in ConsumeAsync, never there.
    private async Task ConsumeAsync()
    {
        try
        {
            // The loop ends when Dispose calls TryComplete and the queued signals have drained.
            await foreach (var signal in _signals.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // A throw from Dispatch is logged and the loop moves on to the next signal, so one
                // bad signal cannot stop the consumer.
                try { Dispatch(signal); }
                catch (Exception ex)
                {
                    IxvetoLog.SystemEvent($"SystemAvailabilityEvents dispatch failed signal={signal}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            IxvetoLog.SystemEvent("SystemAvailabilityEvents consumer failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void Dispatch(SystemAvailabilitySignal signal)
    {
        // Every signal stamps the observation time before any handler runs, including signals that
        // no case handles.
        Volatile.Write(ref _lastEventObservedUtcMs, _nowUtcMs());
        switch (signal)
        {
            case SystemAvailabilitySignal.SessionLock:
                DispatchInactive(SessionInactiveReason.Lock);
                break;
            case SystemAvailabilitySignal.SessionLogoff:
                DispatchInactive(SessionInactiveReason.Logoff);
                break;
            case SystemAvailabilitySignal.ConsoleDisconnect:
                DispatchInactive(SessionInactiveReason.ConsoleDisconnect);
                break;
            case SystemAvailabilitySignal.RemoteDisconnect:
                DispatchInactive(SessionInactiveReason.RemoteDisconnect);
                break;
            case SystemAvailabilitySignal.SessionUnlock:
                DispatchActive(SessionActiveReason.Unlock, "sessionunlock");
                break;
            case SystemAvailabilitySignal.SessionLogon:
                DispatchActive(SessionActiveReason.Logon, "sessionlogon");
                break;
            case SystemAvailabilitySignal.ConsoleConnect:
                DispatchActive(SessionActiveReason.ConsoleConnect, "consoleconnect");
                break;
            case SystemAvailabilitySignal.RemoteConnect:
                DispatchActive(SessionActiveReason.RemoteConnect, "remoteconnect");
                break;
            case SystemAvailabilitySignal.Suspend:
                InvokeEach(SuspendingGate, nameof(SuspendingGate));
                InvokeEach(Suspending, nameof(Suspending));
                break;
            case SystemAvailabilitySignal.ResumeUser:
                // A user-present resume releases the suspend hold before the gate subscribers run.
                // The automatic resume below leaves it in place.
                ClearSuspendHold("resume_user");
                InvokeEach(ResumedGate, true, nameof(ResumedGate));
                InvokeEach(Resumed, true, nameof(Resumed));
                break;
            case SystemAvailabilitySignal.ResumeAuto:
                InvokeEach(ResumedGate, false, nameof(ResumedGate));
                InvokeEach(Resumed, false, nameof(Resumed));
                break;
        }
    }

    private void DispatchInactive(SessionInactiveReason reason)
    {
        // The flag is set before the handlers run, so inactive subscribers already read
        // SessionInteractive as false.
        _sessionInteractive = false;
        InvokeEach(SessionBecameInactiveGate, reason, nameof(SessionBecameInactiveGate));
        InvokeEach(SessionBecameInactive, reason, nameof(SessionBecameInactive));
    }

    private void DispatchActive(SessionActiveReason reason, string unlockLogReason)
    {
        // The flag is set first, then the hold is cleared, then a log line is written, and only
        // after that do the subscribers run.
        _sessionInteractive = true;
        // A session arrival clears a suspend hold before the gate subscribers run.
        ClearSuspendHold(unlockLogReason);
        IxvetoLog.SystemEvent($"session unlock reason={unlockLogReason}");
        InvokeEach(SessionBecameActiveGate, reason, nameof(SessionBecameActiveGate));
        InvokeEach(SessionBecameActive, reason, nameof(SessionBecameActive));
    }

    private static void InvokeEach(Action? handlers, string eventName)
    {
        if (handlers is null) return;
        // Each delegate runs by itself, so a throwing subscriber is logged and the later ones
        // still run. A plain multicast invoke would stop at the first exception.
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action)handler)();
            }
            catch (Exception ex)
            {
                IxvetoLog.SystemEvent($"SystemAvailabilityEvents {eventName} subscriber failed: {ex}");
            }
        }
    }

    private static void InvokeEach<T>(Action<T>? handlers, T arg, string eventName)
    {
        if (handlers is null) return;
        // Same isolation as the non-generic overload, passing arg to each subscriber.
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<T>)handler)(arg);
            }
            catch (Exception ex)
            {
                IxvetoLog.SystemEvent($"SystemAvailabilityEvents {eventName} subscriber failed: {ex}");
            }
        }
    }

    private void PowerThreadProc()
    {
        // Recorded so that Dispose can post WM_QUIT to this thread's queue. It stays 0 until the
        // thread gets this far.
        _powerThreadId = GetCurrentThreadId();
        var window = new PowerWindow(this);
        window.Create();
        // If this returns no handle, only a log line follows, and the pump below still runs for
        // the window.
        _powerNotifHandle = RegisterSuspendResumeNotification(window.Handle, DEVICE_NOTIFY_WINDOW_HANDLE);
        if (_powerNotifHandle == IntPtr.Zero)
            IxvetoLog.SystemEvent("IdleManager suspend notification registration returned no handle; fallback=session_switch_events_only");
        // Standard message pump.
        int result;
        // GetMessage returns 0 for WM_QUIT and -1 on error. Both end the loop, and only -1 is
        // logged with the Win32 error.
        while ((result = GetMessage(out var msg, IntPtr.Zero, 0, 0)) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        if (result == -1)
            IxvetoLog.SystemEvent($"IdleManager power thread message loop ended with error win32={Marshal.GetLastWin32Error()}");
        // Teardown runs on the thread that created the window, after the pump has stopped.
        if (_powerNotifHandle != IntPtr.Zero) UnregisterSuspendResumeNotification(_powerNotifHandle);
        window.DestroyHandle();
    }

    internal void EnqueueSignalForTests(SystemAvailabilitySignal signal) => _signals.Writer.TryWrite(signal);

    internal Task ConsumerCompletion => _consumer;

    public void Dispose()
    {
        // Only the first caller goes on with teardown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_attachedToOsSources) Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
        // Posting WM_QUIT makes GetMessage return 0, so PowerThreadProc unregisters and destroys
        // its window.
        if (_powerThreadId != 0)
            PostThreadMessage(_powerThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        // Bounded wait, so a pump that does not exit cannot hang Dispose.
        _powerThread?.Join(2000);
        _powerThread = null;
        // Completing the writer lets ReadAllAsync finish once the queued signals are dispatched.
        // Writes made after this point are dropped.
        _signals.Writer.TryComplete();
        // Also bounded. A faulted consumer or a timeout is swallowed here.
        try { _consumer.Wait(2000); } catch { /* disposal must not block recorder shutdown forever */ }
    }

    // Message-only window subclass to catch WM_POWERBROADCAST.
    private sealed class PowerWindow : System.Windows.Forms.NativeWindow
    {
        private readonly SystemAvailabilityEvents _owner;
        internal PowerWindow(SystemAvailabilityEvents owner) { _owner = owner; }
        /// <summary>
        /// Parenting to HWND_MESSAGE makes the window message-only: it is never shown but still
        /// receives messages.
        /// </summary>
        internal void Create() => CreateHandle(new System.Windows.Forms.CreateParams { Parent = new nint(-3) /* HWND_MESSAGE */ });
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WM_POWERBROADCAST)
            {
                try
                {
                    switch (m.WParam.ToInt32())
                    {
                        case PBT_APMSUSPEND:
                            // The fence is armed synchronously on the power thread, before the
                            // Suspend signal is queued. Readers of SuspendFenceWallMs therefore
                            // see it before any subscriber runs, and the time comes from the
                            // shared recording clock.
                            _owner.ArmSuspendFence((long)TorvoTec.RecorderCore.Clock.RecordingClock.Shared.NowMs());
                            _owner._signals.Writer.TryWrite(SystemAvailabilitySignal.Suspend);
                            break;
                        case PBT_APMRESUMESUSPEND:
                            _owner._signals.Writer.TryWrite(SystemAvailabilitySignal.ResumeUser);
                            break;
                        case PBT_APMRESUMEAUTOMATIC:
                            _owner._signals.Writer.TryWrite(SystemAvailabilitySignal.ResumeAuto);
                            break;
                    }
                }
                catch { }
            }
            // Every message, power broadcasts included, still goes to the default handling after
            // our switch.
            base.WndProc(ref m);
        }
    }

    #region Native interop
    private const uint WM_POWERBROADCAST = 536;
    private const int PBT_APMSUSPEND = 4;
    private const int PBT_APMRESUMESUSPEND = 7;
    private const int PBT_APMRESUMEAUTOMATIC = 18;
    private const uint WM_QUIT = 18;
    private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;
    private const int WtsCurrentSession = unchecked((int)0xFFFFFFFF);
    private const int WtsSessionInfoEx = 25;
    private const int WtsSessionStateLock = 0;

    [StructLayout(LayoutKind.Sequential)] private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }
    [DllImport("user32.dll", SetLastError = true)] private static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint tid, uint msg, nint w, nint l);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern nint RegisterSuspendResumeNotification(nint hRecipient, uint Flags);
    [DllImport("user32.dll")] private static extern bool UnregisterSuspendResumeNotification(nint handle);

    [StructLayout(LayoutKind.Sequential)] private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
    [DllImport("kernel32.dll")] private static extern uint GetTickCount();

    [StructLayout(LayoutKind.Sequential)] private struct WTSINFOEX { public uint Level; public WTSINFOEX_LEVEL1 Data; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTSINFOEX_LEVEL1
    {
        public uint SessionId;
        public int SessionState;
        public int SessionFlags;
        /// <summary>
        /// Fixed-length inline strings keep the managed layout the same size as the native one, so
        /// the time and byte fields after them line up.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)] public string DomainName;
        /// <summary>
        /// These trailing fields are never read, but they count toward the size checked against
        /// bytesReturned.
        /// </summary>
        public long LogonTime, ConnectTime, DisconnectTime, LastInputTime, CurrentTime;
        public uint IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames, IncomingCompressedBytes, OutgoingCompressedBytes;
    }
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(nint hServer, int sessionId, int wtsInfoClass, out nint buffer, out uint bytesReturned);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memory);
    #endregion
}
