/*
 * Byte-sized enums for what a probe reads, where it was issued, and its outcome.
 */
using System;

namespace TorvoTec.Input.Uia;

/// <summary>
/// Flags, so reads combine: 3 requests both.
/// </summary>
[Flags]
internal enum UiaProbeReads : byte
{
    None = 0,
    SecureField = 1,
    TextSelection = 2,
}

internal enum UiaProbeSite : byte
{
    SecureFieldBridge = 1,
    ForegroundProbe = 2,
    TextSelectionPoll = 3,
}

internal enum UiaProbeStatus : byte
{
    Ok, NoFocusedElement, ProviderError, TargetChanged, Unavailable,
}
