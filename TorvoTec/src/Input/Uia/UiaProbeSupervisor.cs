using ClientTelemetry;
using TorvoTec.Diagnostics;

namespace TorvoTec.Input.Uia;

/// <summary>
/// The host side of the UI Automation probe: keeps one <c>--uia-probe</c> helper process and asks it,
/// one request at a time within the site's deadline, whether the focused element of the window in
/// front is a secure field (and what text is selected). A helper that fails to start is respawned
/// after 1, 5, then 30 s and the probe stands down after <see cref="AppConfig.UiaProbeSpawnFailureLimit"/>
/// failed starts in a row; a helper lost during a probe counts against the probed app, and an app
/// that loses <see cref="AppConfig.UiaProbeAppDeathThreshold"/> helpers within the window is not
/// probed for <see cref="AppConfig.UiaProbeAppSuppressionMinutes"/> minutes.
/// </summary>
internal sealed class UiaProbeSupervisor : IDisposable
{
    private readonly object _sync = new();
    private readonly Func<int, (IUiaProbeTransport? Transport, string Failure)> _start;
    private readonly Func<DateTimeOffset> _now;
    private readonly Dictionary<string, List<DateTimeOffset>> _deaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _suppressedUntil = new(StringComparer.OrdinalIgnoreCase);
    private IUiaProbeTransport? _transport;
    private DateTimeOffset _respawnAt;
    private int _spawnFailures;
    private int _losses;
    private uint _seq;

    public UiaProbeSupervisor(Func<int, (IUiaProbeTransport? Transport, string Failure)>? start = null, Func<DateTimeOffset>? now = null)
    {
        _start = start ?? UiaProbeProcessTransport.TryStart;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>True once the helper failed to start too often; no more probes this run.</summary>
    public bool StoodDown { get; private set; }

    /// <summary>
    /// Asks the helper about <paramref name="targetWindow"/> (owned by <paramref name="targetExe"/>);
    /// null when the probe is stood down, the app is suppressed, no helper is running or the helper
    /// did not answer in time.
    /// </summary>
    public UiaProbeResponse? Probe(UiaProbeSite site, long targetWindow, string targetExe, UiaProbeReads reads)
    {
        lock (_sync)
        {
            if (StoodDown || IsSuppressed(targetExe) || EnsureTransport() is not { } transport) return null;
            var deadline = site switch
            {
                UiaProbeSite.SecureFieldBridge => AppConfig.UiaProbeBridgeDeadlineMs,
                UiaProbeSite.ForegroundProbe => AppConfig.UiaProbeForegroundDeadlineMs,
                _ => AppConfig.UiaProbePollDeadlineMs,
            };
            UiaBreadcrumb.MarkStart(site.ToString(), targetExe, "", transport.Pid);
            var answered = transport.TryExchange(new UiaProbeRequest(++_seq, targetWindow, reads), deadline, out var response, out var failure);
            UiaBreadcrumb.MarkDone();
            if (answered)
            {
                _losses = 0;
                return response;
            }
            Lose(transport, targetExe, failure);
            return null;
        }
    }

    private IUiaProbeTransport? EnsureTransport()
    {
        if (_transport is not null) return _transport;
        if (_now() < _respawnAt) return null;
        var (transport, failure) = _start(AppConfig.UiaProbeConnectTimeoutMs);
        if (transport is null)
        {
            _spawnFailures++;
            Count.UiaProbe(UiaProbeEvent.SpawnFailed);
            IxvetoLog.LocalOnly("uia-probe", $"uia probe helper start failed attempt={_spawnFailures}: {failure}");
            if (_spawnFailures >= AppConfig.UiaProbeSpawnFailureLimit)
            {
                StoodDown = true;
                Count.UiaProbe(UiaProbeEvent.StoodDown);
                Telemetry.Emit(Ev.UiaStoodDown(failure));
            }
            else
            {
                _respawnAt = _now() + Backoff(_spawnFailures - 1);
            }
            return null;
        }
        _spawnFailures = 0;
        Count.UiaProbe(UiaProbeEvent.Ready);
        IxvetoLog.LocalOnly("uia-probe", $"uia probe helper ready pid={transport.Pid}");
        return _transport = transport;
    }

    /// <summary>The helper did not answer: it is ended, counted against the app it was reading, and respawned later.</summary>
    private void Lose(IUiaProbeTransport transport, string targetExe, string failure)
    {
        var exit = transport.Terminate();
        transport.Dispose();
        _transport = null;
        // A broken pipe is the helper dying under the probe; a timeout is a helper wedged in it.
        Count.UiaProbe(failure.StartsWith("io:", StringComparison.Ordinal) ? UiaProbeEvent.CrashDetected : UiaProbeEvent.Lost);
        IxvetoLog.LocalOnly("uia-probe", $"uia probe helper lost app={targetExe} failure={failure} exit={exit?.ToString() ?? "-"}");
        _respawnAt = _now() + Backoff(_losses++);
        var now = _now();
        if (!_deaths.TryGetValue(targetExe, out var deaths)) _deaths[targetExe] = deaths = new List<DateTimeOffset>();
        deaths.RemoveAll(at => now - at > TimeSpan.FromMinutes(AppConfig.UiaProbeAppDeathWindowMinutes));
        deaths.Add(now);
        if (deaths.Count >= AppConfig.UiaProbeAppDeathThreshold)
        {
            deaths.Clear();
            _suppressedUntil[targetExe] = now + TimeSpan.FromMinutes(AppConfig.UiaProbeAppSuppressionMinutes);
            Count.UiaProbe(UiaProbeEvent.AppSuppressed);
            IxvetoLog.LocalOnly("uia-probe", $"uia probe suppressed for app={targetExe} minutes={AppConfig.UiaProbeAppSuppressionMinutes}");
        }
    }

    private bool IsSuppressed(string exe) => _suppressedUntil.TryGetValue(exe, out var until) && _now() < until;

    private static TimeSpan Backoff(int attempt)
    {
        var steps = AppConfig.UiaProbeRespawnBackoffSeconds;
        return TimeSpan.FromSeconds(steps[Math.Clamp(attempt, 0, steps.Length - 1)]);
    }

    /// <summary>Ends the helper (for an install, or at exit).</summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _transport?.Terminate();
            _transport?.Dispose();
            _transport = null;
        }
    }
}
