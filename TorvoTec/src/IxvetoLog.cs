using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using ClientTelemetry;
using SharpGen.Runtime;

namespace TorvoTec;

/// <summary>
/// Category logs under the data folder as ixveto-&lt;category&gt;.log, each rotated once to a
/// ".1" file after 5 MB, plus a bounded reader for diagnostics.
/// </summary>
internal static class IxvetoLog
{
    private const long MaxLogBytes = 5 * 1024 * 1024;
    private const int MaxLocalMessageChars = 4096;
    private static int _localWriteFailureSignaled;
    private const string LineTimestampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz";
    /// <summary>
    /// Must match the rendered length of LineTimestampFormat, since TryParseStamp reads a fixed
    /// slice; changing the format means changing this.
    /// </summary>
    private const int LineTimestampChars = 30; // yyyy-MM-dd HH:mm:ss.fff zzz

    private static readonly object LocalLogLock = new();
    private static readonly string DefaultLogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName, "logs");

    /// Overrides the log directory; null keeps the category logs in %APPDATA%.
    internal static string? LogDirectoryOverride { get; set; }

    private static string LogDir => LogDirectoryOverride ?? DefaultLogDir;

    // Process start time (UTC), truncated to the millisecond.
    internal static readonly DateTimeOffset ProcessStartedAt = CreationTimeToTheMillisecond();

    private static DateTimeOffset CreationTimeToTheMillisecond()
    {
        using var process = Process.GetCurrentProcess();
        var startedAt = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
        // Drops sub-millisecond ticks so the value matches what the millisecond log timestamps can
        // show.
        return startedAt.AddTicks(-(startedAt.Ticks % TimeSpan.TicksPerMillisecond));
    }


    public static void Crash(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write("crash", msg, memberName, filePath, lineNumber);
    public static void App(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write("app", msg, memberName, filePath, lineNumber);
    public static void Auth(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write("auth", msg, memberName, filePath, lineNumber);
    public static void Upload(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write("upload", msg, memberName, filePath, lineNumber);
    public static void Sync(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write("sync", msg, memberName, filePath, lineNumber);
    public static void Recording(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write("recording", msg, memberName, filePath, lineNumber);
    public static void Update(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write("update", msg, memberName, filePath, lineNumber);
    public static void SystemEvent(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write("system", msg, memberName, filePath, lineNumber);
    public static void Capture(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write("capture", msg, memberName, filePath, lineNumber);

    // Writes only to the local category log; never routed through Telemetry.
    public static void LocalOnly(string category, string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => WriteLocal(category, msg, memberName, filePath, lineNumber);

    /// Type + message, plus the native HRESULT when one is present.
    internal static string ExceptionSummary(Exception ex)
    {
        var summary = ex.GetType().Name + ": " + ex.Message;
        return NativeHResult(ex) is { } hr
            ? $"{summary} hr=0x{hr:X8}"
            : summary;
    }

    private static int? NativeHResult(Exception ex)
    {
        // Only negative HRESULTs from native-interop exceptions count; managed exceptions carry
        // HResults that are not native failure codes.
        if ((ex is ExternalException or SharpGenException) && ex.HResult < 0)
        {
            return ex.HResult;
        }

        if (ex is AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions)
            {
                // Depth-first: the first inner exception carrying a native HRESULT wins.
                if (NativeHResult(inner) is { } hr) return hr;
            }
        }

        return ex.InnerException is { } nested ? NativeHResult(nested) : null;
    }

    /// Native HRESULT, or else the exception's own HResult, as `0xXXXXXXXX`.
    internal static string ExceptionHResult(Exception ex)
    {
        var hr = NativeHResult(ex) ?? ex.HResult;
        return "0x" + hr.ToString("X8");
    }

    /// The failing code location for one exception: `Type.Member:IL_HEX4` from
    /// the innermost frame of this assembly in the stack trace (the first inner
    /// exception for an aggregate). The bare `Type.Member` form is returned when
    /// the frame has no recoverable IL offset. Null when no frame belongs to
    /// this assembly.
    internal static string? ExceptionSite(Exception ex)
    {
        // Unwraps nested aggregates until one with no inner exceptions, whose own stack trace is
        // then used.
        while (ex is AggregateException { InnerExceptions: { Count: > 0 } aggregateInner })
        {
            ex = aggregateInner[0];
        }

        var ours = typeof(IxvetoLog).Assembly;
        foreach (var frame in new StackTrace(ex, fNeedFileInfo: false).GetFrames())
        {
            if (frame.GetMethod() is not { DeclaringType: { } declaring } method
                || declaring.Assembly != ours)
            {
                continue;
            }

            // Lambdas compile into synthetic methods on <>c / DisplayClass
            // containers: prefix the frame with the user-visible enclosing type.
            var enclosing = declaring;
            while (enclosing.DeclaringType is { } outer) enclosing = outer;
            var member = ReferenceEquals(enclosing, declaring)
                ? declaring.Name + "." + method.Name
                : $"{enclosing.Name}.{declaring.Name}.{method.Name}";
            var ilOffset = frame.GetILOffset();
            return ilOffset == StackFrame.OFFSET_UNKNOWN
                ? member
                : $"{member}:IL_{ilOffset:X4}";
        }
        return null;
    }

    private static void Write(string category, string msg, string memberName, string filePath, int lineNumber)
    {
        WriteLocal(category, msg, memberName, filePath, lineNumber);

        // Local write comes first, so the file still gets the line even when telemetry is off.
        if (Telemetry.Level >= Gate.Verbose)
        {
            Telemetry.Verbose(category, msg, SourceFor(filePath, lineNumber));
        }
    }

    private static string SourceFor(string filePath, int lineNumber)
    {
        var file = string.IsNullOrWhiteSpace(filePath) ? "-" : Path.GetFileName(filePath);
        return lineNumber > 0 ? $"{file}:{lineNumber}" : file;
    }

    private static void WriteLocal(string category, string msg, string memberName, string filePath, int lineNumber)
    {
        try
        {
            var sanitized = SanitizeMessage(msg);
            // Timestamps are always UTC, so every line ends with +00:00 and entries from different
            // files sort correctly.
            var line = $"[{DateTimeOffset.UtcNow.ToString(LineTimestampFormat, CultureInfo.InvariantCulture)}] [{SourceFor(filePath, lineNumber)}] {sanitized}{Environment.NewLine}";

            var path = Path.Combine(LogDir, $"ixveto-{category}.log");
            // The lock keeps rotation and appends from different threads from interleaving; it
            // does not cover other processes.
            lock (LocalLogLock)
            {
                Directory.CreateDirectory(LogDir);
                RotateIfNeeded(path);
                File.AppendAllText(path, line);
            }
        }
        catch
        {
            // Local diagnostics must never throw; the first failure is counted once.
            if (Interlocked.Exchange(ref _localWriteFailureSignaled, 1) == 0)
            {
                Count.LocalLogWriteFailed();
            }
        }
    }

    private static void RotateIfNeeded(string path)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists || fileInfo.Length < MaxLogBytes) return;

            var rotated = path + ".1";
            // Only one previous generation is kept, so each category uses at most about 10 MB.
            if (File.Exists(rotated)) File.Delete(rotated);
            // Rotation errors are swallowed; the append then keeps growing the current file.
            File.Move(path, rotated);
        }
        catch
        {
        }
    }

    internal static string SanitizeMessage(string message)
    {
        if (message.Length > MaxLocalMessageChars)
        {
            // Cut to 4096 characters plus "...", so a capped message is 4099 characters long.
            return message[..MaxLocalMessageChars] + "...";
        }

        return message;
    }

    // === Bounded tail read for the diagnostics report ===
    // Returns the timestamped category-log entries whose timestamp falls in
    // [from, until), in order (multi-line entries keep continuation lines
    // joined with " | "), keeping the most recent entries within the caller's
    // character budget. Reads only the tail of each category file plus its
    // rotated predecessor, opened with shared access. A missing logs folder
    // yields the empty string.

    internal const int TailReadBytesPerFile = 32 * 1024;
    internal const int TailEntryMaxChars = 512;

    internal static string ReadTail(DateTimeOffset from, DateTimeOffset until, int budgetChars)
    {
        var entries = new List<(DateTimeOffset At, string Text)>();
        try
        {
            // A ".log.1" file is not matched by the "*.log" pattern, so each generation is read
            // exactly once.
            foreach (var file in Directory.EnumerateFiles(LogDir, "ixveto-*.log")
                         .Concat(Directory.EnumerateFiles(LogDir, "ixveto-*.log.1")))
            {
                ParseEntries(ReadTailText(file), from, until, entries);
            }
        }
        catch
        {
            // A vanished logs folder is the normal no-logs case.
        }

        // Any folder or file error ends the scan, and the entries gathered so far are still
        // returned.
        return SelectTail(entries, budgetChars);
    }

    private static string ReadTailText(string path)
    {
        // Shared read, write and delete access lets the reader run while the logger appends or
        // rotates the file.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var truncated = stream.Length > TailReadBytesPerFile;
        // Reads only the last 32 KiB; a UTF-8 character split at the seek point decodes as a
        // replacement and sits in the line dropped below.
        if (truncated) stream.Seek(-TailReadBytesPerFile, SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        if (!truncated) return text;

        // Seek mid-file most likely landed inside an entry: drop the partial line
        // so its orphaned continuation lines cannot attach to an older entry.
        var newline = text.IndexOf('\n');
        return newline < 0 ? "" : text[(newline + 1)..];
    }

    internal static void ParseEntries(
        string text, DateTimeOffset from, DateTimeOffset until,
        List<(DateTimeOffset At, string Text)> entries)
    {
        DateTimeOffset? at = null;
        StringBuilder? current = null;
        void Flush()
        {
            // Entries outside [from, until) are dropped; an entry longer than 512 characters is
            // cut to 512 plus "...".
            if (at is { } when && current is not null && when >= from && when < until)
            {
                var joined = current.ToString();
                entries.Add((when, joined.Length <= TailEntryMaxChars
                    ? joined
                    : joined[..TailEntryMaxChars] + "..."));
            }
        }
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (TryParseStamp(line, out var stamp))
            {
                Flush();
                at = stamp;
                current = new StringBuilder(line);
            }
            else if (current is not null && line.Trim() is { Length: > 0 } more)
            {
                current.Append(" | ").Append(more);
            }
        }
        Flush();
    }

    private static bool TryParseStamp(string line, out DateTimeOffset stamp)
    {
        stamp = default;
        // Needs at least one character after the closing bracket; a line of only "[timestamp]" is
        // not an entry.
        return line.Length > LineTimestampChars + 1
            && line[0] == '['
            && line[LineTimestampChars + 1] == ']'
            && DateTimeOffset.TryParseExact(
                line.AsSpan(1, LineTimestampChars), LineTimestampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp);
    }

    internal static string SelectTail(
        List<(DateTimeOffset At, string Text)> entries, int budgetChars)
    {
        var ordered = entries.OrderBy(e => e.At).ToList();
        var keepFrom = ordered.Count;
        var chars = 0;
        // Walks back from the newest entry, counting one separator per entry; it stops at the
        // first entry that would exceed the budget, so a budget of 0 yields "".
        for (var i = ordered.Count - 1; keepFrom > 0; i--)
        {
            if (chars + ordered[i].Text.Length + 1 > budgetChars) break;
            chars += ordered[i].Text.Length + 1;
            keepFrom = i;
        }
        return string.Join('\n', ordered.Skip(keepFrom).Select(e => e.Text));
    }

}
