using System.Runtime.CompilerServices;

namespace SystemAudio;

/// <summary>Forwards to the sinks given to <see cref="SystemAudioRuntime.Configure"/>; nothing is written before it.</summary>
internal static class Log
{
    public static void Capture(string message, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        SystemAudioRuntime.CaptureSink?.Invoke(message, member, file, line);

    public static void Local(string message, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        SystemAudioRuntime.LocalSink?.Invoke(message, member, file, line);
}

/// <summary>Counted Media Foundation start-up: the first holder starts it, the last one shuts it down.</summary>
internal static class MediaFoundationLifetime
{
    private static readonly object Sync = new();
    private static int _holders;

    public static void Acquire()
    {
        lock (Sync)
        {
            if (_holders == 0) Vortice.MediaFoundation.MediaFactory.MFStartup(false);
            _holders++;
        }
    }

    /// <summary>A release without an acquire is ignored, so shutdown never runs twice.</summary>
    public static void Release()
    {
        lock (Sync)
        {
            if (_holders == 0) return;
            if (--_holders == 0) Vortice.MediaFoundation.MediaFactory.MFShutdown();
        }
    }
}
