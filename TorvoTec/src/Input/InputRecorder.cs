using System.Buffers.Binary;
using TorvoTec.Capture;
using TorvoTec.Input.Touchpad;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Input;
using TorvoTec.RecorderCore.Segments;

namespace TorvoTec.Input;

/// <summary>
/// Records the input of a recording session. A message-only window on its own thread receives Raw
/// Input from mice, keyboards and precision touchpads: each packet becomes an <see cref="EventRow"/>
/// in the events store, is counted by the <see cref="InputFactsAccumulator"/> and is noted on the
/// <see cref="FrameStateSource"/> capture reads. Touchpad reports go through the device's plan, the
/// report parser, the frame assembler and the gesture machine. At seal the segment's input facts are
/// snapshotted for its manifest.
/// </summary>
internal sealed class InputRecorder : IDisposable
{
    private const ushort MouseMoveAbsolute = 0x01;
    private const ushort RiKeyBreak = 0x01, RiKeyE0 = 0x02;
    private const ushort WheelFlag = 0x0400, HWheelFlag = 0x0800;
    private const ushort GenericDesktopPage = 0x01, JoystickUsage = 0x04, GamepadUsage = 0x05;
    private const uint WmClose = 0x0010;
    private static readonly (ushort Down, ushort Up, MouseButton Button)[] Buttons =
        [(0x0001, 0x0002, MouseButton.Left), (0x0004, 0x0008, MouseButton.Right), (0x0010, 0x0020, MouseButton.Middle),
         (0x0040, 0x0080, MouseButton.Other3), (0x0100, 0x0200, MouseButton.Other4)];

    private readonly FrameStateSource _frames;
    private readonly InputFactsAccumulator _facts = new();
    private readonly PtpCounters _touch = new();
    private readonly Dictionary<nint, Touchpad> _touchpads = new();
    private readonly HashSet<int> _keysDown = new();
    private IReadOnlyDictionary<int, int> _displayOfScreen = new Dictionary<int, int>();
    private Thread? _thread;
    private RawInputWindow? _window;
    private volatile bool _registered;
    private byte[] _readBuffer = new byte[128];
    private long _lateAtSeal;
    private long _lastEventWallMs;
    private long _lastMoveWallMs;
    private int _gestureIds;

    public InputRecorder(FrameStateSource frames) => _frames = frames;

    public EventsNdjsonStore Events { get; } = new();

    /// <summary>Starts the Raw Input window on its own thread with a message loop.</summary>
    public void Start()
    {
        if (_thread is not null) return;
        var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            _window = new RawInputWindow(this);
            ready.Set();
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true, Name = "IxvetoRawInput" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        ready.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>Opens the segment's events files, one per recorded display (display index → original screen index).</summary>
    public void OpenSegment(string sessionDir, int segmentIndex, IReadOnlyDictionary<int, int> screenOfDisplay)
    {
        _displayOfScreen = screenOfDisplay.ToDictionary(p => p.Value, p => p.Key);
        Events.Open(sessionDir, segmentIndex, screenOfDisplay.Keys);
        _lastEventWallMs = 0;
    }

    /// <summary>Ends the segment's events files and returns its input facts.</summary>
    public SegmentInputFacts SealSegment(string reason)
    {
        Events.Close(reason, (long)RecordingClock.Shared.NowMs());
        var s = _facts.SnapshotAndReset();
        return new SegmentInputFacts
        {
            Events = s.Events, Injected = s.Injected, InjectedMouse = s.InjectedMouse, InjectedKey = s.InjectedKey,
            ExtraInfo = s.ExtraInfo.Select(e => new SegmentInputExtraInfo { Tag = e.Tag, Count = e.Count }).ToList(),
            RawPackets = s.RawPackets, RawNullDevice = s.RawNullDevice, RawAbsolute = s.RawAbsolute,
            Devices = s.Devices.Select(d => new SegmentInputDevice { Vid = d.Vid ?? "", Pid = d.Pid ?? "", Kind = d.Kind, Name = d.Name ?? "" }).ToList(),
            RawKeyboard = s.RawKeyboard, RawFailures = s.RawFailures, GamepadPackets = Interlocked.Exchange(ref _touch.GamepadPackets, 0),
            Rearms = s.Rearms, GapMs = s.GapMs, Late = LateSinceLastSeal(), Touchpad = TouchpadFacts(),
        };
    }

    /// <summary>Rows that arrived with no segment open since the last seal: this segment's share of the store's total.</summary>
    private long LateSinceLastSeal()
    {
        var total = Events.LateRows;
        var late = total - _lateAtSeal;
        _lateAtSeal = total;
        return late;
    }

    private SegmentTouchpadFacts TouchpadFacts()
    {
        long Take(ref long counter) => Interlocked.Exchange(ref counter, 0);
        return new SegmentTouchpadFacts
        {
            Devices = _touchpads.Count, Registered = _registered, Reregisters = (int)Take(ref _touch.Reregisters),
            RegisterFail = (int)Take(ref _touch.RegisterFail), Frames = Take(ref _touch.Frames), Reports = Take(ref _touch.Reports),
            Partial = Take(ref _touch.Partial), Timeouts = Take(ref _touch.Timeouts), DupIds = Take(ref _touch.DupIds),
            UnknownReportId = Take(ref _touch.UnknownReportId), UnknownDevice = Take(ref _touch.UnknownDevice),
            LenMismatch = Take(ref _touch.LenMismatch), RawFail = Take(ref _touch.RawFail), BufferGrow = Take(ref _touch.BufferGrow),
            ContactsTruncated = Take(ref _touch.ContactsTruncated), ScrollRows = Take(ref _touch.ScrollRows), OsRows = Take(ref _touch.OsRows),
            OrphanWheels = Take(ref _touch.OrphanWheels), PalmContacts = Take(ref _touch.PalmContacts),
            Gestures = new SegmentTouchpadGestureFacts
            {
                Scroll = Take(ref _touch.GestureScroll), Pinch = Take(ref _touch.GesturePinch), Swipe = Take(ref _touch.GestureSwipe),
                Pan = Take(ref _touch.GesturePan), Other = Take(ref _touch.GestureOther),
            },
        };
    }

    /// <summary>One WM_INPUT packet, on the window's thread.</summary>
    private void OnInput(nint hRawInput)
    {
        if (!HidInterop.TryReadInput(hRawInput, ref _readBuffer, out var grew, out var header, out var payload))
        {
            _facts.NoteRawFailure();
            return;
        }
        if (grew) Interlocked.Increment(ref _touch.BufferGrow);
        var now = (long)RecordingClock.Shared.NowMs();
        if (_lastEventWallMs > 0) _facts.NoteGap(now - _lastEventWallMs);
        _lastEventWallMs = now;
        var pointer = System.Windows.Forms.Cursor.Position;
        var screen = MonitorTable.Current.IndexOfNearest(pointer.X, pointer.Y);
        var display = _displayOfScreen.TryGetValue(screen, out var d) ? d : 0;
        var injected = header.Device == 0;
        switch (header.Type)
        {
            case HidInterop.RIM_TYPEMOUSE:
                var mouse = System.Runtime.InteropServices.MemoryMarshal.Read<HidInterop.RAWMOUSE>(payload);
                _facts.NoteRawPacket(header.Device, (mouse.Flags & MouseMoveAbsolute) != 0);
                _facts.NoteMouse(injected, (nint)mouse.ExtraInformation);
                _frames.NoteInput(screen, now, new MousePoint(pointer.X, pointer.Y));
                var row = new EventRow
                {
                    TimestampMs = now, DisplayIndex = display, X = pointer.X, Y = pointer.Y, ExtraInfo = mouse.ExtraInformation,
                    Flags = RowFlags.HasDisplayIndex | (injected ? RowFlags.Injected : 0) | (mouse.ExtraInformation != 0 ? RowFlags.HasExtraInfo : 0),
                };
                foreach (var (down, up, button) in Buttons)
                    if ((mouse.ButtonFlags & (down | up)) != 0)
                        Events.Enqueue(row with { Kind = RowKind.Click, Button = button, Flags = row.Flags | ((mouse.ButtonFlags & down) != 0 ? RowFlags.IsDown : 0) });
                if ((mouse.ButtonFlags & (WheelFlag | HWheelFlag)) != 0)
                {
                    // A wheel while a touchpad's contacts are down is the system's own row for that scroll; one with
                    // no device behind it otherwise is an orphan.
                    if (_touchpads.Values.Any(p => p.Assembler.ContactsDown)) Interlocked.Increment(ref _touch.OsRows);
                    else if (injected) Interlocked.Increment(ref _touch.OrphanWheels);
                    var delta = (short)mouse.ButtonData;
                    Events.Enqueue(row with { Kind = RowKind.Scroll, Channel = ScrollChannel.Wheel, Dx = (mouse.ButtonFlags & HWheelFlag) != 0 ? delta : 0, Dy = (mouse.ButtonFlags & WheelFlag) != 0 ? delta : 0 });
                }
                if ((mouse.LastX != 0 || mouse.LastY != 0) && now - _lastMoveWallMs >= AppConfig.MouseThrottleMs)
                {
                    _lastMoveWallMs = now;
                    Events.Enqueue(row with { Kind = injected ? RowKind.InjectedMove : RowKind.MouseMove });
                }
                break;
            case HidInterop.RIM_TYPEKEYBOARD:
                var key = System.Runtime.InteropServices.MemoryMarshal.Read<HidInterop.RAWKEYBOARD>(payload);
                _facts.NoteRawKeyboard();
                _facts.NoteKey(injected, (nint)key.ExtraInformation);
                _frames.NoteInput(screen, now);
                var isDown = (key.Flags & RiKeyBreak) == 0;
                var repeat = isDown && !_keysDown.Add(key.VKey);
                if (!isDown) _keysDown.Remove(key.VKey);
                Events.Enqueue(new EventRow
                {
                    Kind = RowKind.Key, TimestampMs = now, VirtualKey = key.VKey, ScanCode = key.MakeCode,
                    Flags = (isDown ? RowFlags.IsDown : 0) | (repeat ? RowFlags.IsRepeat : 0) | ((key.Flags & RiKeyE0) != 0 ? RowFlags.Extended : 0) | (injected ? RowFlags.Injected : 0),
                });
                break;
            case HidInterop.RIM_TYPEHID:
                _facts.NoteRawPacket(header.Device, absolute: true);
                OnTouchpadReport(header.Device, payload, display, pointer);
                break;
        }
    }

    /// <summary>A HID report: a RAWHID header (report size, count) then the reports.</summary>
    private void OnTouchpadReport(nint device, byte[] payload, int display, System.Drawing.Point pointer)
    {
        Interlocked.Increment(ref _touch.Reports);
        if (!_touchpads.TryGetValue(device, out var pad))
        {
            if (!HidInterop.TryDeviceInfo(device, out var info))
            {
                Interlocked.Increment(ref _touch.RawFail);
                return;
            }
            if (info.UsagePage == GenericDesktopPage && info.Usage is JoystickUsage or GamepadUsage)
            {
                Interlocked.Increment(ref _touch.GamepadPackets);
                return;
            }
            if (PtpDevicePlan.TryBuild(device, info) is not { } plan)
            {
                Interlocked.Increment(ref _touch.UnknownDevice);
                return;
            }
            var sink = new PtpGestureSink(Events, _touch, display, () => (pointer.X, pointer.Y));
            var gestures = new PtpGestureMachine(plan, sink, () => Interlocked.Increment(ref _gestureIds));
            var settings = TouchpadSettings.Read();
            var dpi = MonitorTable.Current.Screens.FirstOrDefault()?.Dpi ?? 96;
            var gain = PtpGestureMachine.K * dpi / 25.4;
            var sign = settings.Reversed ? -1 : 1;
            pad = new Touchpad(plan, new PtpReportParser(plan), new PtpFrameAssembler(plan, _touch,
                frame => gestures.OnFrame(frame, gain, sign, settings.Pan, ScrollEndReason.Lift)));
            _touchpads[device] = pad;
            Events.Log(TouchpadDeviceRecord.Of(_touchpads.Count, plan, settings, 0, 0, System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                registered: true, registerError: 0).ToRow("touchpad_device", (long)RecordingClock.Shared.NowMs(), includePreparsed: false), (long)RecordingClock.Shared.NowMs());
        }
        var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(payload);
        var count = (int)BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(4));
        if (size <= 0 || 8 + size * count > payload.Length || size != pad.Plan.ReportBytes)
        {
            Interlocked.Increment(ref _touch.LenMismatch);
            return;
        }
        for (var i = 0; i < count; i++)
        {
            if (!pad.Parser.TryParse(payload.AsSpan(8 + i * size, size).ToArray(), out var slots, out var contacts, out var scan, out var buttons))
            {
                Interlocked.Increment(ref _touch.UnknownReportId);
                continue;
            }
            pad.Assembler.OnReport(pad.Parser.Slots, slots, contacts, scan, buttons, System.Diagnostics.Stopwatch.GetTimestamp(), 0);
        }
    }

    /// <summary>Reports stopped: each pad's open frame closes, and lifted contacts end their gesture.</summary>
    private void OnTouchpadTimer()
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        foreach (var pad in _touchpads.Values)
            if (pad.Assembler.ContactsDown && RecordingClock.MsBetween(pad.Assembler.LastReportQpc, now) >= PtpGestureMachine.LiftMs)
                pad.Assembler.Timeout(now, 0);
    }

    private void OnDeviceRemoved(nint device)
    {
        _facts.ForgetDevice(device);
        if (_touchpads.Remove(device, out var pad)) pad.Plan.Dispose();
    }

    public void Dispose()
    {
        if (_thread is not null) CloseWindow();
        Events.Dispose();
        foreach (var pad in _touchpads.Values) pad.Plan.Dispose();
        _touchpads.Clear();
    }

    /// <summary>The window is destroyed on the thread that made it, whose message loop then ends.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void CloseWindow()
    {
        if (_window is { Handle: not 0 } window) PostMessage(window.Handle, WmClose, 0, 0);
        _thread?.Join(TimeSpan.FromSeconds(2));
    }

    private sealed record Touchpad(PtpDevicePlan Plan, PtpReportParser Parser, PtpFrameAssembler Assembler);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>The message-only window Raw Input is delivered to.</summary>
    private sealed class RawInputWindow : System.Windows.Forms.NativeWindow
    {
        private readonly InputRecorder _owner;
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = PtpGestureMachine.LiftMs };

        public RawInputWindow(InputRecorder owner)
        {
            _owner = owner;
            CreateHandle(new System.Windows.Forms.CreateParams { Parent = new nint(-3) });
            Registered = Register();
            if (!Registered) Interlocked.Increment(ref owner._touch.RegisterFail);
            _timer.Tick += (_, _) => owner.OnTouchpadTimer();
            _timer.Start();
        }

        /// <summary>Kept on the recorder, so its facts read it without touching the window.</summary>
        public bool Registered { get => _owner._registered; private set => _owner._registered = value; }

        private bool Register() => HidInterop.Register(
        [
            new() { UsagePage = 0x01, Usage = 0x02, Flags = HidInterop.RIDEV_INPUTSINK | HidInterop.RIDEV_DEVNOTIFY, Target = Handle },
            new() { UsagePage = 0x01, Usage = 0x06, Flags = HidInterop.RIDEV_INPUTSINK | HidInterop.RIDEV_DEVNOTIFY, Target = Handle },
            new() { UsagePage = 0x0D, Usage = 0x05, Flags = HidInterop.RIDEV_INPUTSINK | HidInterop.RIDEV_DEVNOTIFY, Target = Handle },
        ]);

        public void Close()
        {
            _timer.Dispose();
            if (Handle != 0) DestroyHandle();
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WmClose)
            {
                Close();
                System.Windows.Forms.Application.ExitThread();
                return;
            }
            try
            {
                if (m.Msg == HidInterop.WM_INPUT) _owner.OnInput(m.LParam);
                else if (m.Msg == HidInterop.WM_INPUT_DEVICE_CHANGE)
                {
                    if (m.WParam == HidInterop.GIDC_REMOVAL) _owner.OnDeviceRemoved(m.LParam);
                    else
                    {
                        // A new device: Raw Input is registered again so it is delivered here.
                        Registered = Register();
                        _owner._facts.NoteRearm();
                        Interlocked.Increment(ref _owner._touch.Reregisters);
                    }
                }
            }
            catch (Exception ex)
            {
                _owner._facts.NoteRawFailure();
                IxvetoLog.LocalOnly("recording", "raw input handling failed: " + IxvetoLog.ExceptionSummary(ex));
            }
            base.WndProc(ref m);
        }
    }
}
