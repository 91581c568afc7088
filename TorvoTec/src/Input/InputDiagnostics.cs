/*
 * Immutable records bundle a single reading of input counters, device descriptions and tagged
 * counts, with touchpad figures kept in their own nested snapshot.
 */
using System.Collections.Generic;

namespace TorvoTec.Input;

/// <summary>
/// Record equality compares members by value, but the two lists compare by reference, so equal
/// contents in separate lists still make snapshots unequal.
/// </summary>
internal sealed record InputFactsSnapshot(
    long Events,
    long Injected,
    long InjectedMouse,
    long InjectedKey,
    IReadOnlyList<InputExtraInfoFact> ExtraInfo,
    long RawPackets,
    long RawNullDevice,
    long RawAbsolute,
    IReadOnlyList<InputDeviceFact> Devices,
    long RawKeyboard,
    long RawFailures,
    long Rearms,
    long GapMs,
    long GamepadPackets,
    TouchpadFactsSnapshot Touchpad);

internal sealed record InputDeviceFact(string Vid, string Pid, string Kind, string Name);

internal sealed record InputExtraInfoFact(string Tag, long Count);
