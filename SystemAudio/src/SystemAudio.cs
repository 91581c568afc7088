/*
 * Defines per-segment system audio control: callers post open, end and seal events keyed by
 * segment index, each carrying a wall-clock millisecond value and a Qpc value, and can query live
 * facts for a segment or a policy description.
 */
namespace SystemAudio;

using Vortice.MediaFoundation;
using System;
using System.Collections.Concurrent;

public interface ISystemAudio : IDisposable
{
    void PostOpen(int segmentIndex, long anchorWallMs, long anchorQpc);
    void PostEnd(int segmentIndex, long endWallMs, long endQpc);
    /// <summary>
    /// Sealing returns a handle, unlike PostEnd, so the caller can follow the segment's
    /// finalisation.
    /// </summary>
    SystemAudioSealHandle PostSeal(int segmentIndex, long endWallMs, long endQpc);
    SystemAudioFacts? LiveFacts(int segmentIndex);
    string PolicyDescription { get; }
}

/// <summary>
/// Receives a log message together with the member name, file path and line number it is attributed
/// to.
/// </summary>
public delegate void SystemAudioLogSink(string message, string memberName, string filePath, int lineNumber);

internal static class SystemAudioStates
{
    public const string On = "on";
    public const string Failed = "failed";
    public const string Interrupted = "interrupted";
}
