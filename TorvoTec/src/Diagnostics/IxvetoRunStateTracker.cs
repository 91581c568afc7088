/*
 * Keeps a JSON breadcrumb of the current run at diagnostics/last-run.json under the user's
 * application data folder, so a later launch can see through ReadPrevious how the previous run
 * ended. MarkStarted creates the record with a new run id. Milestone, error, heartbeat and
 * shutdown calls then copy it with changed fields. Every change goes through Update, which applies
 * it under one lock, keeps the result in _current and rewrites the file. MarkMilestone, MarkError,
 * MarkExitAborted and the heartbeat do nothing before a record exists, while MarkFatal and
 * MarkCleanShutdown can still write. Suppress stops all later writes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTec.Diagnostics;

/// <summary>
/// Local crash breadcrumb. This file preserves the latest ungraceful state for the
/// current app run without uploading anything.
/// </summary>
internal static class IxvetoRunStateTracker
{
    private const int MaxMessageChars = 240;
    private const int MaxDetailChars = 2048;
    /// <summary>
    /// Serializes Update calls so concurrent changes are applied to _current and written to disk
    /// one at a time.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly string StateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName,
        "diagnostics");
    private static readonly string StatePath = Path.Combine(StateDir, "last-run.json");
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// In-memory copy of the last record produced by Update; null until some change yields a
    /// record.
    /// </summary>
    private static RunState? _current;
    /// <summary>
    /// Set to 1 after the first failed write is logged, so later failures stay silent.
    /// </summary>
    private static int _writeFailureLogged;
    /// <summary>
    /// Once Suppress sets this to 1 it is never cleared; Update and StartHeartbeat then return at
    /// once.
    /// </summary>
    private static int _suppressed;

    public static void Suppress() => Volatile.Write(ref _suppressed, 1);

    private static bool IsSuppressed => Volatile.Read(ref _suppressed) != 0;

    public static void MarkStarted(string[] args)
    {
        // Discards any current record and begins a fresh one, so a second call starts a new run
        // id.
        Update(_ => Fresh(DateTimeOffset.UtcNow) with
        {
            LaunchArgs = SummarizeArgs(args),
            Milestone = "program_main"
        });
    }

    public static void MarkMilestone(string milestone)
    {
        Update(current => current is null ? null : current with
        {
            LastSeenAt = DateTimeOffset.UtcNow,
            Milestone = milestone
        });
    }

    public static void MarkFatal(string exitReason, Exception ex)
    {
        var now = DateTimeOffset.UtcNow;
        // Unlike the other error markers, this creates a record when none exists, so a failure
        // before MarkStarted is still written.
        Update(current => (current ?? Fresh(now)) with
        {
            LastSeenAt = now,
            ExitReason = exitReason,
            LastExceptionType = ex.GetType().FullName,
            LastExceptionMessage = Trim(ex.Message, MaxMessageChars),
            LastExceptionDetail = Trim(ex.ToString(), MaxDetailChars),
            CleanShutdown = false
        });
    }

    public static void MarkError(string source, Exception ex)
    {
        Update(current => current is null ? null : current with
        {
            LastSeenAt = DateTimeOffset.UtcNow,
            LastErrorSource = source,
            LastErrorType = ex.GetType().FullName,
            LastErrorMessage = Trim(ex.Message, MaxMessageChars)
        });
    }

    public static void MarkExitAborted(string source, Exception ex)
    {
        // Clears ExitReason and sets CleanShutdown back to false, so an earlier MarkCleanShutdown
        // on this record no longer reads as a clean exit.
        Update(current => current is null ? null : current with
        {
            LastSeenAt = DateTimeOffset.UtcNow,
            Milestone = source,
            ExitReason = null,
            CleanShutdown = false,
            LastErrorSource = source,
            LastErrorType = ex.GetType().FullName,
            LastErrorMessage = Trim(ex.Message, MaxMessageChars)
        });
    }

    /// <summary>The previous run's record as it stands on disk, before this run writes its own.</summary>
    internal static RunState? ReadPrevious() => ReadState();

    private static System.Threading.Timer? _heartbeat;

    public static void StartHeartbeat()
    {
        // Only the first call creates the timer; it first fires after five minutes, then every
        // five minutes, and only refreshes LastSeenAt.
        if (IsSuppressed || _heartbeat is not null) return;
        _heartbeat = new System.Threading.Timer(
            _ => Update(current => current is null ? null : current with { LastSeenAt = DateTimeOffset.UtcNow }),
            null,
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(5));
    }

    public static void MarkCleanShutdown(string exitReason)
    {
        Update(current =>
        {
            // With no in-memory record this falls back to whatever is on disk; if that file is
            // also missing or unreadable, nothing is written.
            var state = current ?? ReadState();
            if (state is null) return null;
            return state with
            {
                LastSeenAt = DateTimeOffset.UtcNow,
                Milestone = "shutdown_complete",
                ExitReason = exitReason,
                CleanShutdown = true
            };
        });
    }

    private static void Update(Func<RunState?, RunState?> change)
    {
        if (IsSuppressed) return;
        try
        {
            lock (Sync)
            {
                var next = change(_current);
                // A null result from the change means leave things as they are: neither _current
                // nor the file is touched.
                if (next is null) return;
                _current = next;
                // _current is set before the write, so a failed write still leaves the new state
                // in memory for the next change to build on.
                WriteStateLocked(next);
            }
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref _writeFailureLogged, 1) == 0)
            {
                IxvetoLog.LocalOnly("crash", $"run-state write failed: {ex.Message}");
            }
        }
    }

    private static RunState Fresh(DateTimeOffset now) => new()
    {
        RunId = Guid.NewGuid().ToString("N"),
        StartedAt = now,
        LastSeenAt = now,
        AppVersion = AppConfig.AppVersion,
        Platform = "windows",
        ProcessId = Environment.ProcessId,
        CleanShutdown = false
    };

    private static RunState? ReadState()
    {
        try
        {
            if (!File.Exists(StatePath)) return null;
            using var stream = File.OpenRead(StatePath);
            return JsonSerializer.Deserialize<RunState>(stream, JsonOptions);
        }
        catch
        {
            // Missing, unreadable or malformed files all read as null.
            return null;
        }
    }

    private static void WriteStateLocked(RunState state)
    {
        Directory.CreateDirectory(StateDir);
        // Writes to a per-process temp file and then moves it over last-run.json, so the target is
        // replaced whole rather than left half-written.
        var tempPath = $"{StatePath}.{Environment.ProcessId}.tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(state, JsonOptions));
        File.Move(tempPath, StatePath, overwrite: true);
    }

    private static string SummarizeArgs(string[] args)
    {
        if (args.Length == 0) return "-";
        var safe = args.Select(arg =>
        {
            // Auth-callback URIs become a placeholder, and other args are cut to 80 characters
            // plus "..."; at most eight are kept and joined with spaces, and no args gives "-".
            if (arg.StartsWith("com.ixveto.app://", StringComparison.OrdinalIgnoreCase) ||
                arg.Contains("/auth/callback", StringComparison.OrdinalIgnoreCase))
            {
                return "[auth-callback]";
            }
            return arg.Length <= 80 ? arg : arg[..80] + "...";
        }).Take(8);
        return string.Join(" ", safe);
    }

    private static string Trim(string value, int max)
    {
        // Normalizes CRLF and CR to LF, then turns each line break into " | " so the text stays on
        // one line, e.g. "a\r\nb" becomes "a | b"; text longer than max is cut to max characters
        // plus "...".
        var clean = value.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", " | ").Trim();
        return clean.Length <= max ? clean : clean[..max] + "...";
    }

    /// <summary>
    /// Snake_case JSON shape of the file; CleanShutdown is nullable, so a file without
    /// clean_shutdown reads back as null rather than false.
    /// </summary>
    internal sealed record RunState
    {
        [JsonPropertyName("run_id")]
        public string? RunId { get; init; }

        [JsonPropertyName("started_at")]
        public DateTimeOffset StartedAt { get; init; }

        [JsonPropertyName("last_seen_at")]
        public DateTimeOffset LastSeenAt { get; init; }

        [JsonPropertyName("app_version")]
        public string? AppVersion { get; init; }

        [JsonPropertyName("platform")]
        public string? Platform { get; init; }

        [JsonPropertyName("process_id")]
        public int ProcessId { get; init; }

        [JsonPropertyName("launch_args")]
        public string? LaunchArgs { get; init; }

        [JsonPropertyName("milestone")]
        public string? Milestone { get; init; }

        [JsonPropertyName("exit_reason")]
        public string? ExitReason { get; init; }

        [JsonPropertyName("last_exception_type")]
        public string? LastExceptionType { get; init; }

        [JsonPropertyName("last_exception_message")]
        public string? LastExceptionMessage { get; init; }

        [JsonPropertyName("last_exception_detail")]
        public string? LastExceptionDetail { get; init; }

        [JsonPropertyName("last_error_source")]
        public string? LastErrorSource { get; init; }

        [JsonPropertyName("last_error_type")]
        public string? LastErrorType { get; init; }

        [JsonPropertyName("last_error_message")]
        public string? LastErrorMessage { get; init; }

        [JsonPropertyName("clean_shutdown")]
        public bool? CleanShutdown { get; init; }
    }
}
