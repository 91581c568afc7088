using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTec.Sync;

// The server's recording.paused flag as the desktop holds it.
//
// The pause belongs to the user it was set for: it applies only while that
// user is the current one.
//
// The reason survives a restart. Launch-at-login starts this process before
// the network is up, and the saved record is the last answer — a fresh start
// that simply assumed recording was free could capture again before the
// next sync.
public static class RecordingPause
{
    private static readonly object Gate = new();
    private static string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName,
        "recording_pause.json");

    /// <summary>
    /// Until Initialize supplies a real lookup, no user is current, so IsPaused is always false.
    /// </summary>
    private static Func<string?> _currentUser = () => null;
    /// <summary>
    /// Volatile because IsPaused and PauseId read it without taking Gate.
    /// </summary>
    private static volatile State? _state;
    private static bool _reported;

    public static event Action? Changed;

    public static bool IsPaused
    {
        get
        {
            var state = _state;
            return state is { Paused: true } && SameUser(state.UserId, _currentUser());
        }
    }

    /// <summary>The ordering id of the pause held, if any.</summary>
    public static long? PauseId => IsPaused ? _state?.PauseId : null;

    public static void Initialize(Func<string?> currentUser, string? path = null)
    {
        lock (Gate)
        {
            _currentUser = currentUser;
            if (path is not null) {
                _path = path;
            }

            _state = Load();
            // Seeding _reported with the loaded answer means a pause held at launch raises no
            // Changed event, only the log line below.
            _reported = IsPaused;
        }

        if (_reported) {
            IxvetoLog.Sync($"recording pause held at launch pause_id={PauseId?.ToString() ?? "none"}");
        }
    }

    // Called with the server's `recording` block exactly as received. A block
    // without a boolean `paused` changes nothing.
    public static void ApplySync(string? userId, JsonElement block)
    {
        // A blank user id or a block without a boolean paused is ignored, so the held answer
        // stands.
        if (
            string.IsNullOrWhiteSpace(userId) ||
            block.ValueKind != JsonValueKind.Object ||
            !block.TryGetProperty("paused", out var paused) ||
            paused.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
        ) {
            return;
        }

        var isPaused = paused.GetBoolean();
        var pauseId = block.TryGetProperty("pause_id", out var id) &&
                      id.ValueKind == JsonValueKind.Number &&
                      id.TryGetInt64(out var numeric)
            ? (long?)numeric
            : null;
        var since = block.TryGetProperty("since", out var value) &&
                    value.ValueKind == JsonValueKind.String &&
                    value.TryGetDateTimeOffset(out var date)
            ? (DateTimeOffset?)date
            : null;

        // An unpaused state keeps no id or time, so repeated "not paused" syncs compare equal and
        // are not rewritten.
        Set(new State(userId, isPaused, isPaused ? pauseId : null, isPaused ? since : null), "sync");
    }

    /// <summary>The server refused an upload as paused. The refusal arrives
    /// before the next sync, so the flag does not wait for it. The next sync
    /// supersedes this with the server's answer.</summary>
    public static void ApplyUploadRefusal(string? userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) {
            return;
        }

        var state = _state;
        // A pause held for another user is replaced by this user's, not kept.
        if (state is { Paused: true } && SameUser(state.UserId, userId)) {
            // Already held: the pause's own id is in the state, which a
            // refusal has no way to supply — do not rewrite it without one.
            return;
        }

        // No id, and none is invented: the next sync supplies it.
        Set(new State(userId, true, null, null), "upload");
    }

    /// <summary>
    /// The stored state is left on disk, so switching back to the pausing user restores the pause
    /// on the next IsPaused read.
    /// </summary>
    public static void OnAccountChanged()
    {
        // The previous user's pause is theirs. Fail open at once rather than
        // waiting for the first sync of a new session.
        Report("account");
    }

    private static void Set(State next, string source)
    {
        lock (Gate) {
            // Record value equality: an identical answer from a later sync writes nothing.
            if (_state == next) {
                return; // no write, no event, no log line
            }

            _state = next;
            Save(next);
        }

        // Reported outside the lock so Changed handlers run without holding Gate.
        Report(source);
    }

    private static void Report(string source)
    {
        bool current;
        lock (Gate) {
            current = IsPaused;
            // Only a change in the effective value is announced. A state change that leaves
            // IsPaused as it was, such as a new pause id or a pause held for another user, raises
            // nothing.
            if (current == _reported) {
                return;
            }

            _reported = current;
        }

        IxvetoLog.Sync($"recording pause {(current ? "on" : "off")} source={source} pause_id={_state?.PauseId?.ToString() ?? "none"}");
        try { Changed?.Invoke(); }
        catch (Exception ex) { IxvetoLog.Sync("recording pause subscriber failed: " + IxvetoLog.ExceptionSummary(ex)); }
    }

    private static State? Load()
    {
        try {
            // The file may have been edited or half-written by a crash; a
            // missing user id reads as "no answer", never as a null we then
            // dereference. A malformed file is no answer at all.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(_path))
                    is { UserId.Length: > 0 } state ? state : null
                : null;
        } catch (Exception ex) {
            IxvetoLog.Sync("recording pause state not read: " + IxvetoLog.ExceptionSummary(ex));
            return null;
        }
    }

    private static void Save(State state)
    {
        // Write beside the destination and swap, so a reader never sees a
        // half-written file. Best effort: a failure costs the next launch
        // this answer, nothing more — the first sync restores it.
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state));
            // The move replaces any existing file; a stale .tmp left by a crash is overwritten on
            // the next save.
            File.Move(temporary, _path, overwrite: true);
        } catch (Exception ex) {
            IxvetoLog.Sync("recording pause state not saved: " + IxvetoLog.ExceptionSummary(ex));
        }
    }

    /// <summary>
    /// An unknown current user never matches, so the pause then reads as off. Ids compare
    /// case-insensitively.
    /// </summary>
    private static bool SameUser(string stored, string? current) =>
        current is not null && string.Equals(stored, current, StringComparison.OrdinalIgnoreCase);

    private sealed record State(
        [property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("paused")] bool Paused,
        [property: JsonPropertyName("pause_id")] long? PauseId,
        [property: JsonPropertyName("since")] DateTimeOffset? Since);
}
