using ClientTelemetry;
using NuGet.Versioning;

namespace DesktopUpdates;

/// <summary>
/// The update routine — the single driver of installed updates. Every request folds into one
/// pass; the pass checks the feed, downloads whatever is current, stages it, and installs it
/// under the apply guards. The heartbeat, the network-restore nudge and the user's requests
/// are the sources of requests.
/// </summary>
public sealed partial class UpdateService : IDisposable
{
    /// <summary>How often the heartbeat runs the version check and folds into the pass.</summary>
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(15);

    /// <summary>Failure backoff schedule — 30 s to 15 min, resetting only on success.</summary>
    private static readonly TimeSpan[] Ladder =
    [
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(15),
    ];

    /// <summary>Retry schedule for the hand-off of a voluntary install.</summary>
    private static readonly TimeSpan[] HandoffLadder =
    [
        TimeSpan.FromMinutes(15), TimeSpan.FromHours(1), TimeSpan.FromHours(6), TimeSpan.FromHours(24),
    ];

    /// <summary>A network-restore nudge inside this span of the last beat is a duplicate.</summary>
    private static readonly TimeSpan NudgeSpacing = TimeSpan.FromSeconds(30);

    /// <summary>How long an install waits on pending uploads before handing over.</summary>
    private static readonly TimeSpan UploadDrainBudget = TimeSpan.FromSeconds(20);

    /// <summary>How often a voluntary install re-checks a sign-in that was in flight.</summary>
    private static readonly TimeSpan SignInSettlePoll = TimeSpan.FromSeconds(5);

    // A quit install must not be able to hang the process behind a check that never settles.
    private static readonly TimeSpan QuitLockWait = TimeSpan.FromSeconds(3);

    private readonly IUpdateHost _host;
    private readonly UpdateLog _log;
    private readonly UpdateRecord _record;
    private readonly string _appVersion;

    private readonly bool _feedEnabled;
    private readonly Func<Task<(UpdateCheckStatus Status, string? Error)>> _checkVersion;

    /// <summary>
    /// Held for the feed check and download and again for the hand-off, but not across the moment
    /// wait, so a quit or launch install can take it while a voluntary install waits for its
    /// moment.
    /// </summary>
    private readonly SemaphoreSlim _op = new(1, 1); // version / download / install execution
    /// <summary>
    /// The maximum count of one lets repeated wakes collapse into a single pending release;
    /// RunPassAsync drains it before each unit so a stale wake does not cut the next backoff short.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1); // count 1: wake the pass off its backoff
    private readonly CancellationTokenSource _life = new();
    private readonly object _sync = new();
    /// <summary>
    /// Taken before _sync in Shutdown and alone in HandOff, so Shutdown cannot slip in between the
    /// shutdown check and the updater launch.
    /// </summary>
    private readonly object _handoffGate = new(); // install hand-off vs Shutdown
    private Task _pass = Task.CompletedTask; // guarded by _sync

    // Pass state, mutated only under _sync.
    private bool _passRunning;
    /// <summary>
    /// A counter rather than a flag: the pass records its value before each unit and compares it
    /// after, so any request during the unit, even one that changed nothing, forces another unit.
    /// </summary>
    private long _requests; // guarded by _sync: a request during the pass keeps it going
    private ClientTelemetry.UpdateTrigger _trigger;
    /// <summary>
    /// Cleared when the pass ends and after a hand-off, so one click makes at most one install
    /// urgent.
    /// </summary>
    private bool _userUrgent; // folded from urgent requests until the pass ends

    // The install's pending wait for its moment; cancelling it supersedes the wait.
    private CancellationTokenSource? _momentWait;

    private bool _started;
    private bool _shutdown;

    // Timer state: one beat in flight at a time; the timer is re-armed only after the beat finishes.
    private Timer? _heartbeat;
    private int _beating; // 0/1, interlocked
    /// <summary>
    /// The beat time is stored with its low bit set, so a real timestamp is never 0; until the
    /// first beat, 0 makes the elapsed time huge and the first nudge always beats.
    /// </summary>
    private long _lastBeatTimestamp; // interlocked; 0 until the first beat

    // The version check's last reported status, so each change is logged once.
    private string? _lastFloorCheck; // ok | required | error

    /// <summary>
    /// Volatile, because the UI reads it from other threads while the pass writes it.
    /// </summary>
    private volatile string? _target;

    // The user's check state the UI reads: idle | checking | up_to_date | error.
    private volatile string _userCheck = "idle";

    // Written by RunOnceAsync only while it holds _op.
    private bool _disabledLogged;

    // The below-floor nothing-to-install report: reset under _sync on leaving below the floor, so
    // the first nothing-to-install after a later fall reports again.
    private bool _nothingToInstallReported;

    // Per-version bookkeeping: attempt counters (failure reporting), the first complete staging
    // per version, and the first install attempt per version.
    private readonly Dictionary<string, int> _attempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds each version whose download has already been reported as staged, so a repeat download
    /// of the same version emits no second staged row.
    /// </summary>
    private readonly HashSet<string> _stagedReported = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds each version already counted as an install attempt; the pass, launch and quit installs
    /// share it, so a version counts once however many of them try it.
    /// </summary>
    private readonly HashSet<string> _attemptCounted = new(StringComparer.Ordinal);
    // A download that stages across passes is one download: the stopwatch and the
    // received-bytes baseline start when the download first runs for its version.
    private readonly Dictionary<string, (long Started, long Baseline)> _downloads = new(StringComparer.Ordinal);

    // The update source; null when it could not be built.
    private readonly UpdateFeed? _feed;
    private readonly string _feedDisabledReason;

    /// <param name="options">The delegates and identity that make the service version-agnostic.</param>
    /// <param name="host">The application-side actions an install may need.</param>
    public UpdateService(UpdateOptions options, IUpdateHost host)
    {
        _host = host;
        _log = UpdateLog.From(options);
        _appVersion = options.AppVersion;
        _feedEnabled = options.FeedEnabled;
        _checkVersion = options.CheckVersionAsync;
        _record = new UpdateRecord(options.LocalDataFolder, options.AppVersion, _log);
        Floor = new VersionFloor(_log, options.AppVersion);

        // An update source that cannot be built disables updates; it does not stop launch.
        _feed = UpdateFeed.Create(options, _log, out _feedDisabledReason);

        // Attached last, so a floor callback never runs before _feed and the other fields are set.
        Floor.Attach(OnFloorHeard, OnFloorCleared);
    }

    /// <summary>The version floor.</summary>
    public VersionFloor Floor { get; }

    /// <summary>Reports the previous run from the update record.</summary>
    public static void ReportPreviousRun(UpdateOptions options, string? priorVersion, string? priorExitReason)
        => new UpdateRecord(options.LocalDataFolder, options.AppVersion, UpdateLog.From(options))
            .ReportLaunch(priorVersion, priorExitReason);

    /// <summary>Raised when update state the UI reads changes.</summary>
    public event Action? Changed;

    // --- reads the UI consumes without egress ---

    /// <summary>
    /// The update state the UI consumes without egress: the derived phase —
    /// <c>required</c> while below the floor (the target, when set, is what the screen
    /// installs now), else <c>checking</c> while a check the user asked for runs; a version
    /// the pass found is <c>available</c>; else the state of the user's last check.
    /// </summary>
    public UpdateSnapshot Snapshot
    {
        get
        {
            // Every field is read once into a local, so the phase and the target in one snapshot
            // agree even while the pass writes.
            var below = Floor.IsBelowFloor;
            var target = _target;
            var userCheck = _userCheck;
            // Example: below the floor with target "2.1.0" gives required/2.1.0; above it, with no
            // check running and target "2.1.0", gives available.
            var phase = below ? "required" : userCheck == "checking" ? "checking" : target != null ? "available" : userCheck;
            return new UpdateSnapshot(below, phase, target);
        }
    }

    /// <summary>The backoff after the given number of consecutive failures.</summary>
    internal static TimeSpan LadderStep(int failures) => Ladder[Math.Clamp(failures - 1, 0, Ladder.Length - 1)];

    /// <summary>The wait before retrying a hand-off: the failure schedule when urgent, the hand-off schedule otherwise.</summary>
    internal static TimeSpan HandoffRetryStep(int handoffs, bool urgent)
        => urgent ? LadderStep(handoffs) : HandoffLadder[Math.Clamp(handoffs - 1, 0, HandoffLadder.Length - 1)];

    /// <summary>Whether an attempt is reported: the first and then each power of two.</summary>
    internal static bool ReportsAttempt(int attempt) => attempt > 0 && (attempt & (attempt - 1)) == 0;

    private void RaiseChanged()
    {
        // The handler is invoked outside _sync on the caller's thread; a failing subscriber is
        // only logged, so it cannot break the pass or the beat.
        try { Changed?.Invoke(); } catch (Exception e) { _log.LocalOnly("update state subscriber failed: " + _log.ExceptionSummary(e)); }
    }

    /// <summary>Counts one install attempt per version: the first operation that knows it reports, later ones stay silent.</summary>
    private void CountAttemptOnce(string version)
    {
        bool first;
        lock (_sync) first = _attemptCounted.Add(version);
        if (first) Count.Upgrade(UpdateOutcome.Attempt);
    }

    /// <summary>Logs an outcome line once while it stays the same outcome.</summary>
    private void LogOutcome(string key, string line)
    {
        lock (_sync)
        {
            // The same key never logs twice in a row, but a different outcome in between lets it
            // log again.
            if (_lastOutcome == key) return;
            _lastOutcome = key;
        }
        _log.Update(line);
    }

    private string? _lastOutcome;

    /// <summary>The recurring no-update outcome below the floor: update_failed once, then a latched log line.</summary>
    private void ReportNothingToInstall(ClientTelemetry.UpdateTrigger trigger)
    {
        bool first;
        lock (_sync)
        {
            first = !_nothingToInstallReported;
            _nothingToInstallReported = true;
        }
        const string key = "nothing_to_install";
        // The log line goes through LogOutcome and stays latched; the failure count and telemetry
        // row below fire only once per fall below the floor.
        LogOutcome(key, $"update check: below the floor min_version={Floor.MinVersion ?? "-"} and the feed has nothing above version={_appVersion}; retrying");
        if (first)
        {
            Count.Upgrade(UpdateOutcome.Fail);
            Telemetry.Emit(Ev.UpdateFailed(UpdateStage.Check, "no_update_on_feed",
                "below the minimum " + (Floor.MinVersion ?? "-") + " and the feed has nothing above " + _appVersion,
                trigger, NextAttempt(UpdateStage.Check, null)));
        }
    }

    /// <summary>
    /// Count the failure, and log and emit an update_failed row — but log widely and emit only
    /// on the first attempt and then each power of two, so a stuck step does not flood (the
    /// counter still carries every attempt).
    /// </summary>
    private void ReportFailure(UpdateStage stage, ClientTelemetry.UpdateTrigger trigger, string? version, Exception ex)
    {
        var attempt = NextAttempt(stage, version);
        var line = $"update failed stage={stage.ToWire()} version={version ?? "-"} trigger={trigger.ToWire()} attempt={attempt}: {_log.ExceptionSummary(ex)}";
        Count.Upgrade(UpdateOutcome.Fail);
        if (!ReportsAttempt(attempt))
        {
            _log.LocalOnly(line);
            return;
        }
        _log.Update(line);
        Telemetry.Emit(Ev.UpdateFailed(stage, ex.GetType().Name, ex.Message, trigger, attempt));
    }

    private int NextAttempt(UpdateStage stage, string? version)
    {
        // The key joins the stage and the version, such as "feed:-" or "install:2.1.0", so each
        // stage and version keeps its own counter that never resets.
        var key = stage.ToWire() + ":" + (version ?? "-");
        lock (_sync)
        {
            _attempts.TryGetValue(key, out var count);
            return _attempts[key] = count + 1;
        }
    }
}
