/*
 * Tracks whether the server has signalled that this app version is below its minimum. Heard marks
 * the state below, stamps the time, keeps any min_version found in the response body, emits
 * telemetry once and queues the onHeard callback on the thread pool with whether this was the
 * first signal. CheckPassed clears the state only once a quiet period has passed since the last
 * signal, then queues onCleared. Fields are guarded by _sync, but the callbacks run outside the
 * lock.
 */
using System.Text.Json;
using System.Threading;
using ClientTelemetry;

namespace DesktopUpdates;

public sealed class VersionFloor
{
    internal static readonly TimeSpan ClearQuietPeriod = TimeSpan.FromSeconds(30);

    private readonly UpdateLog _log;
    private readonly string _appVersion;
    private readonly object _sync = new();
    private bool _below;
    private long _lastHeardMs;
    private string? _minVersion;
    /// <summary>
    /// A 0/1 flag set by Interlocked.Exchange, so the UpdateRequired event goes out once per
    /// instance, even across a clear and a later signal.
    /// </summary>
    private int _reported;
    private Action<bool>? _onHeard;
    private Action? _onCleared;

    internal VersionFloor(UpdateLog log, string appVersion) => (_log, _appVersion) = (log, appVersion);

    public bool IsBelowFloor
    {
        get
        {
            lock (_sync) return _below;
        }
    }

    public string? MinVersion
    {
        get
        {
            lock (_sync) return _minVersion;
        }
    }

    /// <summary>
    /// These fields are written without the lock; Heard and CheckPassed copy them into a local
    /// once, so attaching later only affects calls made afterwards.
    /// </summary>
    internal void Attach(Action<bool> onHeard, Action onCleared)
    {
        _onHeard = onHeard;
        _onCleared = onCleared;
    }

    public void Heard(string operation, string? responseBody)
    {
        try
        {
            var route = RouteOf(operation);
            var min = MinVersionOf(responseBody);
            bool firstHeard;
            lock (_sync)
            {
                firstHeard = !_below;
                _below = true;
                _lastHeardMs = Environment.TickCount64;
                if (min is not null) _minVersion = min;
            }

            if (Interlocked.Exchange(ref _reported, 1) == 0)
                Telemetry.Emit(ClientTelemetry.Ev.UpdateRequired(route, min));
            if (firstHeard)
                _log.Update($"version floor: below the minimum route={route} min_version={min ?? "-"} app_version={_appVersion}");
            var hook = _onHeard;
            if (hook is not null)
                ThreadPool.QueueUserWorkItem(
                    static state =>
                    {
                        try { state.onHeard(state.first); }
                        catch (Exception ex) { state.log.Update("version floor: handler failed: " + state.log.ExceptionSummary(ex)); }
                    },
                    (onHeard: hook, first: firstHeard, log: _log),
                    preferLocal: false);
        }
        catch (Exception ex)
        {
            // Failures are logged locally and swallowed, so reporting a floor response never
            // throws into the caller.
            _log.LocalOnly("version floor: hook failed: " + _log.ExceptionSummary(ex));
        }
    }

    internal FloorCheck CheckPassed()
    {
        lock (_sync)
        {
            if (!_below) return FloorCheck.NotBelow;
            // If the last signal came at tick 100000 ms, a check at 120000 is Deferred (20000 <
            // 30000), while a check at 131000 clears.
            if (Environment.TickCount64 - _lastHeardMs < (long)ClearQuietPeriod.TotalMilliseconds)
                return FloorCheck.Deferred;
            _below = false;
            _minVersion = null;
        }

        _log.Update("version floor: cleared; check-version answered 200 app_version=" + _appVersion);
        var hook = _onCleared;
        if (hook is not null)
            ThreadPool.QueueUserWorkItem(
                static state =>
                {
                    try { state.onCleared(); }
                    catch (Exception ex) { state.log.Update("version floor: clear handler failed: " + state.log.ExceptionSummary(ex)); }
                },
                (onCleared: hook, log: _log),
                preferLocal: false);
        return FloorCheck.Cleared;
    }

    internal static string RouteOf(string? operation)
    {
        if (string.IsNullOrWhiteSpace(operation)) return "unknown";
        var colon = operation.IndexOf(':');
        // For example, "orders:create" gives "orders"; with no colon, or a leading colon, the
        // whole operation is returned.
        return colon <= 0 ? operation : operation[..colon];
    }

    internal static string? MinVersionOf(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        JsonDocument document;
        try { document = JsonDocument.Parse(body); }
        catch (JsonException) { return null; }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            JsonElement value = default;
            // && binds tighter than ||, so a min_version nested under an error object wins, and
            // the top-level min_version is only tried when that is missing.
            var found = root.TryGetProperty("error", out var error)
                        && error.ValueKind == JsonValueKind.Object
                        && error.TryGetProperty("min_version", out value)
                        || root.TryGetProperty("min_version", out value);
            if (!found || value.ValueKind != JsonValueKind.String) return null;
            var text = value.GetString();
            // The text must be 1 to 32 characters and parse as a System.Version: "2.4.1" is
            // returned unchanged, while "2.4.1-beta" gives null.
            return text is { Length: > 0 and <= 32 } && Version.TryParse(text, out _) ? text : null;
        }
    }
}

internal enum FloorCheck
{
    NotBelow = 0,
    Cleared = 1,
    Deferred = 2,
}
