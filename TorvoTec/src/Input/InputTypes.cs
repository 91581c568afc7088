namespace TorvoTec.Input;

public enum InputKind
{
    Move,
    Pointer,
    Key,
    Touch,
}

public enum MouseButton : byte
{
    None,
    Left,
    Right,
    Middle,
    Other3,
    Other4,
}

/// <summary>
/// These flags are bits in one uint and combine with |. A new flag needs its own unused bit, the
/// next free one being 1u &lt;&lt; 12.
/// </summary>
[Flags]
public enum RowFlags : uint
{
    None = 0,
    IsDown = 1u << 0,
    Injected = 1u << 1,
    LowerIl = 1u << 2,
    IsRepeat = 1u << 3,
    Extended = 1u << 4,
    Dead = 1u << 5,
    IsPrecise = 1u << 6,
    HasDisplayIndex = 1u << 7,
    HasTarget = 1u << 8,
    HasExtraInfo = 1u << 9,
    Ended = 1u << 10,
    Coalesced = 1u << 11,
}

/// <summary>
/// Stored as a byte. New values go at the end, so existing numbers keep their meaning.
/// </summary>
public enum RowKind : byte
{
    MouseMove,
    Drag,
    Click,
    Scroll,
    ScrollOs,
    Key,
    ModifierChange,
    ScreenTransition,
    MouseDelta,
    Touch,
    RawDelta,
    InjectedMove,
    Cold,
    Addressed,
    FrameZero,
    SegmentEnd,
    Barrier,
    Boundary,
}

public enum ScrollChannel : byte
{
    Wheel,
    Touchpad,
    OsGesture,
}

public enum ScrollEndReason : byte
{
    None,
    Lift,
    Button,
    Pinch,
    Fingers,
    Timeout,
    DeviceRemoved,
    SegmentClose,
}

public enum SessionActiveReason
{
    Unlock,
    Logon,
    ConsoleConnect,
    RemoteConnect,
}

public enum SessionInactiveReason
{
    Lock,
    Logoff,
    ConsoleDisconnect,
    RemoteDisconnect,
}

/// <summary>
/// Lists each lock, logoff, disconnect or suspend signal alongside its matching unlock, logon,
/// connect or resume.
/// </summary>
internal enum SystemAvailabilitySignal
{
    SessionLock,
    SessionLogoff,
    ConsoleDisconnect,
    RemoteDisconnect,
    SessionUnlock,
    SessionLogon,
    ConsoleConnect,
    RemoteConnect,
    Suspend,
    ResumeUser,
    ResumeAuto,
}
