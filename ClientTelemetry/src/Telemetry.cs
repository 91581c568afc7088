/*
 * Static entry point for telemetry: any thread can emit events, counters and observations, and
 * events go into one bounded in-memory channel that a Writer reads and passes to the Pipeline.
 * Start builds the pipeline once from the host's state directory, outbox, transport and
 * configuration, and replays any identity and config set before it. Level and enabled flags are
 * copied into volatile fields so Emit can filter without taking the lock. Recording context comes
 * from an async-local scope first, then from a process-wide context.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;

namespace ClientTelemetry;

public static class Telemetry
{
    public const int ChannelCapacity = 2048;

    private static readonly object Sync = new object();
    private static volatile ScopeState? Context;
    private static readonly AsyncLocal<ScopeState?> Scoped = new AsyncLocal<ScopeState?>();
    /// <summary>
    /// Writers never block: when all 2048 slots are full, the oldest queued event is evicted and
    /// OnDropped counts it.
    /// </summary>
    private static readonly Channel<TelemetryEvent> Intake = Channel.CreateBounded<TelemetryEvent>(
        new BoundedChannelOptions(ChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest, SingleReader = false, SingleWriter = false
        },
        _ => OnDropped());

    /// <summary>
    /// Until a config is applied, only events whose gate is at or below Required are recorded.
    /// </summary>
    private static volatile Gate _level = Gate.Required;
    private static volatile bool _enabled = true;

    private static Pipeline? _pipeline;
    private static Writer? _writer;
    private static TelemetryHost? _host;
    /// <summary>
    /// Held so values set before Start, or kept across a Stop, are applied when a pipeline is
    /// built.
    /// </summary>
    private static (TelemetryConfigWire wire, bool logging)? _pendingConfig;
    private static (string userId, string deviceId, string? organizationId)? _pendingIdentity;
    /// <summary>
    /// Evictions that happen while no pipeline exists; Start moves them into the pipeline's drop
    /// count.
    /// </summary>
    private static long _droppedBeforeStart;

    public static Gate Level => _level;
    public static bool Records(TelemetryEvent e) => _enabled && e.Gate <= _level;
    public static TelemetryConfig? CurrentConfig => _pipeline?.Config;

    public static void Start(TelemetryHost host)
    {
        lock (Sync)
        {
            // Repeat calls do nothing while a pipeline is running; after Stop clears it, Start
            // builds a new one.
            if (_pipeline is not null) return;
            try
            {
                _host = host;
                ITelemetryClock clock = host.Clock ?? new SystemClock();
                PersistentState state = PersistentState.Load(host.StateDirectory);
                // 64L * 1024 * 1024 is 67,108,864 bytes; the long literal keeps the product out of
                // int arithmetic.
                var outbox = new Outbox(System.IO.Path.Combine(host.StateDirectory, "outbox"), host.LocalLog, 64L * 1024 * 1024);
                ITransport transport = host.Transport ?? new HttpTransport(host.HttpHandler);
                TelemetryConfig config = _pendingConfig is { } p
                    ? TelemetryConfig.Resolve(p.wire, p.logging, host.IngestUrl)
                    : TelemetryConfig.Defaults(host.IngestUrl);
                var pipeline = new Pipeline(host, config, clock, outbox, transport, state, Intake.Reader);
                if (_pendingIdentity is { } id) pipeline.SetIdentity(id.userId, id.deviceId, id.organizationId);
                // Exchange reads and zeroes the early-drop counter in one step, and each drop
                // becomes one call; for example, 3 early drops make three NoteChannelDrop calls.
                for (long i = Interlocked.Exchange(ref _droppedBeforeStart, 0); i > 0; i--) pipeline.NoteChannelDrop();
                _level = config.Level;
                _enabled = config.Enabled;
                _pipeline = pipeline;
                // The writer reads the same static channel, which may already hold events emitted
                // before Start.
                _writer = new Writer(Intake.Reader, pipeline, clock, host.LocalLog);
                _writer.Start();
            }
            catch (Exception ex)
            {
                // Start does not throw; a failure is reported only through the optional local log.
                host.LocalLog?.Invoke("telemetry start failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    public static void Emit(TelemetryEvent e)
    {
        if (!Records(e)) return;
        // An async-local scope overrides SetContext, but only for the flow that opened the scope.
        ScopeState? scope = Scoped.Value ?? Context;
        if (scope is not null)
        {
            // ??= keeps any id the event already carries; the scope only fills gaps.
            e.RecordingId ??= scope.RecordingId;
            e.SegmentIndex ??= scope.SegmentIndex;
        }
        Intake.Writer.TryWrite(e);
    }

    /// <summary>
    /// With no pipeline, counts and observations are discarded, while events wait in the channel.
    /// </summary>
    public static void Count(string counter, string? label, long by = 1)
        => _pipeline?.Count(counter, label, by);

    /// <summary>
    /// Verbose only.
    /// </summary>
    public static void Verbose(string area, string line, string? source = null)
    {
        // Checked here so the event is not built at all when the level is below Verbose.
        if (_level < Gate.Verbose) return;
        Emit(Ev.DiagnosticsVerboseLine(area, line, source));
        Count(SdkCounters.VerboseLinesSent, null);
    }

    public static void Observe(string distribution, double value)
        => _pipeline?.Observe(distribution, value);

    public static void SetContext(string? recordingId, int? segmentIndex)
        => Context = recordingId is null ? null : new ScopeState(recordingId, segmentIndex);

    public static IDisposable Scope(string? recordingId, int? segmentIndex)
    {
        ScopeState? previous = Scoped.Value;
        // Null arguments inherit from the outer scope: Scope("r1", 0) and then Scope(null, 2)
        // gives r1 with segment 2.
        Scoped.Value = new ScopeState(recordingId ?? previous?.RecordingId, segmentIndex ?? previous?.SegmentIndex);
        return new ScopeRestore(previous);
    }

    public static void SetIdentity(string userId, string deviceId, string? organizationId = null)
    {
        lock (Sync)
        {
            _pendingIdentity = (userId, deviceId, organizationId);
            _pipeline?.SetIdentity(userId, deviceId, organizationId);
        }
    }

    public static void ApplyConfig(TelemetryConfigWire wire, bool loggingEnabled)
    {
        lock (Sync)
        {
            _pendingConfig = (wire, loggingEnabled);
            // Before Start the config is only stored; Start resolves it against the host's ingest
            // URL.
            if (_pipeline is null || _host is null) return;
            TelemetryConfig next = TelemetryConfig.Resolve(wire, loggingEnabled, _host.IngestUrl);
            _pipeline.ApplyConfig(next);
            _level = next.Level;
            _enabled = next.Enabled;
        }
    }

    public static void SetSendEnabled(bool enabled)
    {
        if (enabled) _pipeline?.EnableSending();
        else _pipeline?.DisableSending();
    }

    public static void FlushToDisk() => _pipeline?.FlushToDisk();

    public static void Drain(TimeSpan budget) => _pipeline?.Drain(budget);

    public static void Stop()
    {
        lock (Sync)
        {
            // The writer stops before the flush.
            _writer?.Stop();
            _pipeline?.FlushToDisk();
            _writer = null;
            _pipeline = null;
        }
    }

    private static void OnDropped()
    {
        Pipeline? pipeline = _pipeline;
        // Reads _pipeline once into a local so a concurrent Stop cannot null it between the check
        // and the call.
        if (pipeline is null) { Interlocked.Increment(ref _droppedBeforeStart); return; }
        pipeline.NoteChannelDrop();
    }

    private sealed record ScopeState(string? RecordingId, int? SegmentIndex);

    private sealed class ScopeRestore : IDisposable
    {
        private readonly ScopeState? _previous;
        public ScopeRestore(ScopeState? previous) => _previous = previous;
        public void Dispose() => Scoped.Value = _previous;
    }
}
