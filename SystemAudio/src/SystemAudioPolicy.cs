using System.Text.Json;
using System.Text.Json.Serialization;

namespace SystemAudio;

/// <summary>
/// The system-audio opt-in. Default **off**. Precedence: environment seam > failure latch >
/// server-served flag > default off. If the flag was never applied (or was cleared), the
/// effective value is off — a recording never fails to start waiting for it.
///
/// Single static instance. Every recording open snapshots <see cref="SnapshotForOpen"/> ONCE:
/// flipping the flag mid-recording changes nothing in that recording's files — the
/// per-recording handle is what all its paths consume.
///
/// The latch file lives under <see cref="Settings.LatchDirectory"/>; the app boot applies the
/// server-observed value via <see cref="Apply"/>.
/// </summary>
public static class SystemAudioPolicy
{
    // One latest-wins value, written once at each boundary (served apply, env seam) and read
    // by one later open: volatile write + volatile read is the concurrency story — no lock on
    // the recording open path (per recording open only, nothing per frame).
    private static int _served = Absent;
    private static int _lastAppliedServed = Absent;
    private static int _lastAppliedEnv = Absent;

    public const string SourceLatch = "latch";
    public const string SourceEnv = "env";
    public const string SourceServed = "served";
    public const string SourceDefault = "default";
    private const int Absent = -1;
    private const int Off = 0;
    private const int On = 1;

    /// <summary>
    /// An unparseable env override is a seam that is not doing what the developer believes, so it
    /// is logged once rather than collapsed silently. Latch-once so a polling consumer cannot spam.
    /// </summary>
    private static int _unparseableLogged;

    private static int _env = Absent;

    // Three consecutive counted failures latch system audio off: one transient error
    // does not latch, three cannot all be transient.
    internal const int LatchFailures = 3;

    private sealed record LatchFile(
        [property: JsonPropertyName("failures")] int Failures,
        [property: JsonPropertyName("last_reason")] string? LastReason,
        [property: JsonPropertyName("app_version")] string? AppVersion,
        [property: JsonPropertyName("os_version")] string? OsVersion,
        [property: JsonPropertyName("recorded_at")] DateTimeOffset RecordedAt);

    private static volatile bool _latchLoaded;
    private static readonly object LatchSync = new();
    private static int _failures;
    private static volatile string? _lastReason;

    // Tests inject the latch file location.
    internal static string? LatchPathOverride { get; set; }

    private static string LatchPath =>
        LatchPathOverride
        ?? Path.Combine(Settings.LatchDirectory, Settings.LatchFileName);

    public static void Apply(bool? served)
    {
        var next = ToState(served);
        Volatile.Write(ref _served, next);
        LogAppliedChange(ref _lastAppliedServed, next, SourceServed);
    }

    public static void Clear(string reason)
    {
        Volatile.Write(ref _served, Absent);
        // Logs only when the last applied served value was on, because clearing an off or absent
        // flag leaves the effective value unchanged.
        if (Interlocked.Exchange(ref _lastAppliedServed, Absent) == On)
        {
            Log.Capture("system audio policy cleared reason=" + reason);
        }
    }

    internal static void ApplyEnvironment(string? raw)
    {
        var next = ToState(ParseEnvironment(raw));
        Volatile.Write(ref _env, next);
        LogAppliedChange(ref _lastAppliedEnv, next, SourceEnv);
    }

    /// <summary>
    /// The per-recording open's single read of the policy: returns the effective value and its
    /// source, then the recording holds the snapshot for the whole recording.
    /// </summary>
    public static (bool Enabled, string Source) SnapshotForOpen()
    {
        var env = Volatile.Read(ref _env);
        if (env != Absent)
        {
            return (env == On, SourceEnv);
        }

        // The latch is checked after env, so an explicit env "on" still captures even when
        // latched; only the served flag is overridden.
        if (IsLatched)
        {
            return (false, SourceLatch);
        }

        var served = Volatile.Read(ref _served);
        // Absent and Off both resolve to off; the source tells apart "server said off" from "never
        // told".
        return served == Absent ? (false, SourceDefault) : (served == On, SourceServed);
    }

    public static string Describe()
    {
        var (enabled, source) = SnapshotForOpen();
        return (enabled ? "on" : "off") + ":" + source;
    }

    /// <summary>
    /// The Settings preview's resolution: the same env-over-flag precedence as
    /// <see cref="SnapshotForOpen"/>, WITHOUT the latch.
    /// </summary>
    internal static bool PreviewEnabled()
    {
        var env = Volatile.Read(ref _env);
        // Without the latch, the preview can show on while SnapshotForOpen returns off with source
        // latch.
        return env != Absent ? env == On : Volatile.Read(ref _served) == On;
    }

    internal static bool? ParseEnvironment(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Trim and lower-casing accept " ON " and "True"; anything else, like "yes", is treated as
        // unset.
        switch (raw.Trim().ToLowerInvariant())
        {
            case "1" or "true" or "on":
                return true;
            case "0" or "false" or "off":
                return false;
            default:
                // Logged only for the first bad value in the process; later different bad values
                // are ignored silently.
                if (Interlocked.Exchange(ref _unparseableLogged, 1) == 0)
                {
                    Log.Capture(
                        "system audio env seam unparseable; ignoring value=" + raw);
                }
                return null;
        }
    }

    /// <summary>
    /// Maps null to Absent (-1), false to Off (0), true to On (1).
    /// </summary>
    private static int ToState(bool? value) => value is null ? Absent : value.Value ? On : Off;

    private static void LogAppliedChange(ref int last, int value, string source)
    {
        // Log on value change only: repeated applies must not spam the log with
        // identical lines.
        var previous = Interlocked.Exchange(ref last, value);
        var enabled = value == On;
        // Equality operators bind left to right, so this is (previous == On) == enabled: only a
        // crossing between on and not-on logs. Absent and Off both count as not-on, so clearing a
        // false flag to null stays silent.
        if (previous == On == enabled)
        {
            return;
        }

        Log.Capture(
            "system audio policy applied value=" + (enabled ? "true" : "false") + " source=" + source);
    }

    public static bool IsLatched
    {
        get
        {
            EnsureLatchLoaded();
            return Volatile.Read(ref _failures) >= LatchFailures;
        }
    }

    /// <summary>
    /// One consenting recording's outcome: system-specific failures count — encoder open failed,
    /// finalize failed or timed out, write failure, capture failure. A success resets the count.
    /// Three consecutive counted failures trip the latch (persisted) and raise
    /// <see cref="SystemAudioRuntime.Latched"/>.
    /// </summary>
    internal static void RecordSegmentOutcome(bool succeeded, string? reason)
    {
        // A success always falls through here, even with a null reason; only an uncounted failure
        // returns early.
        if (!succeeded && !IsCountedReason(reason))
        {
            // Uncounted failures (device loss, capture format, cancel and the like) never
            // count — and nothing is reset either: a success only counts when the audio
            // actually worked.
            return;
        }

        lock (LatchSync)
        {
            EnsureLatchLoadedLocked();
            var before = _failures;
            // A success resets to 0, a counted failure adds 1. At 0 a success yields 0 and returns
            // early below, so a healthy run never rewrites the file.
            var failures = succeeded ? 0 : before + 1;
            if (failures == before)
            {
                return; // already clear
            }

            _failures = failures;
            _lastReason = succeeded ? null : reason;
            // Persist swallows I/O errors, so a write failure leaves the latch in memory for this
            // process only.
            Persist();
            // Only the crossing logs and raises Latched: going from 2 to 3 fires, while 3 to 4
            // updates the file but fires nothing again.
            if (failures >= LatchFailures && before < LatchFailures)
            {
                Log.Capture(
                    $"system audio latched off failures={failures} last={reason} app={SafeAppVersion()} os={SafeOsVersion()}");
                try
                {
                    // Invoked while LatchSync is held, so an observer that calls back into the
                    // latch runs under the same lock.
                    SystemAudioRuntime.Latched?.Invoke();
                }
                catch
                {
                    // An observer's failure must not disturb the producer.
                }
            }
        }
    }

    /// <summary>
    /// The Settings "retry system audio" seam: deletes the latch file and resets the in-memory
    /// state, so the next recording gets a clean attempt.
    /// </summary>
    internal static void ForgetLatch(string reason)
    {
        lock (LatchSync)
        {
            try
            {
                File.Delete(LatchPath);
                Log.Local("system audio latch forgotten reason=" + reason);
            }
            catch (Exception ex)
            {
                Log.Local("system audio latch forget failed: " + ex.Message);
            }

            _failures = 0;
            _lastReason = null;
            // Clearing the loaded flag makes the next read reload from disk; with the file gone
            // that yields 0, and if the delete failed the old file can latch again.
            _latchLoaded = false;
        }
    }

    private static bool IsCountedReason(string? reason) =>
        reason is not null
        && (reason.StartsWith("encoder_open_failed:", StringComparison.Ordinal)
            || reason.StartsWith("finalize_failed:", StringComparison.Ordinal)
            || reason.StartsWith("write_failed:", StringComparison.Ordinal)
            || (reason.StartsWith("capture_", StringComparison.Ordinal)
                && !reason.StartsWith("capture_format:", StringComparison.Ordinal))
            || reason == "finalize_timeout");

    private static void Persist()
    {
        try
        {
            var path = LatchPath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(new LatchFile(
                _failures,
                _lastReason,
                Settings.AppVersion,
                Settings.OsVersion,
                DateTimeOffset.UtcNow));
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            Log.Capture("system audio latch persist failed: " + ex.Message);
        }
    }

    private static void EnsureLatchLoaded()
    {
        if (_latchLoaded)
        {
            return;
        }

        lock (LatchSync)
        {
            EnsureLatchLoadedLocked();
        }
    }

    /// <summary>
    /// The latch file carries app_version / os_version: it only applies to the same app and OS
    /// version. A file that cannot be read latches nothing.
    /// </summary>
    private static void EnsureLatchLoadedLocked()
    {
        // Settings.LatchDirectory and the versions come from the runtime settings, so loading
        // before Configure would fail; _latchLoaded stays false and a later call loads again.
        if (_latchLoaded || !SystemAudioRuntime.IsConfigured)
        {
            // Unconfigured: the load is retried once the runtime is configured.
            return;
        }

        try
        {
            var path = LatchPath;
            if (File.Exists(path))
            {
                var parsed = JsonSerializer.Deserialize<LatchFile>(File.ReadAllText(path));
                if (parsed is not null
                    && string.Equals(parsed.AppVersion, Settings.AppVersion, StringComparison.Ordinal)
                    && string.Equals(parsed.OsVersion, Settings.OsVersion, StringComparison.Ordinal))
                {
                    // A negative stored count is raised to 0, so a hand-edited file cannot push
                    // the count below zero.
                    _failures = Math.Max(0, parsed.Failures);
                    _lastReason = parsed.LastReason;
                }
            }
            // A version mismatch keeps the defaults (and the rewrite happens at the next
            // counted outcome, never retroactively).
        }
        catch (Exception ex)
        {
            Log.Capture("system audio latch load failed: " + ex.Message);
        }
        finally
        {
            // Set even when the read or parse throws, so a broken file is tried once per process
            // and leaves the count at 0 rather than latching.
            _latchLoaded = true;
        }
    }

    private static string SafeAppVersion()
    {
        // The log line must still be written even if Settings throws, so failures become empty
        // text.
        try { return Settings.AppVersion; } catch { return ""; }
    }

    private static string SafeOsVersion()
    {
        try { return Settings.OsVersion; } catch { return ""; }
    }

    // Test seam.
    internal static void ResetForTest()
    {
        lock (LatchSync)
        {
            _served = Absent;
            _lastAppliedServed = Absent;
            _lastAppliedEnv = Absent;
            _env = Absent;
            _unparseableLogged = 0;
            _failures = 0;
            _lastReason = null;
            _latchLoaded = false;
            LatchPathOverride = null;
        }
    }
}
