using System.Threading.Channels;

namespace ClientTelemetry;

/// <summary>
/// The only class that mutates the event stream. Everything runs under one lock
/// through synchronous methods; TelemetryHost owns the thread. A second event source means reproducing
/// this arrangement in it.
///
/// Every transition (seal, checkpoint, apply-config, clock-jump detection, flood bookkeeping) is a method a test
/// can call directly with the fakes — none of them lives inside the producer loop.
/// </summary>
internal sealed class Pipeline
{
    public const int MaxBatchEvents = 200;
    public const int MaxBatchBytes = 192 * 1024;

    // 60 s <= this < 10 min. The first sits in the seal deadline's floor so an error alone
    // ships well before the 5 min regular batch; the second is the merge window for events
    // already open, so a burst still shares one batch.
    public static readonly TimeSpan ErrorFastPath = TimeSpan.FromSeconds(60);

    // Counter roll-up period; also the window in which at most one budget signal is raised.
    public static readonly TimeSpan CountersInterval = TimeSpan.FromMinutes(15);

    readonly TelemetryHost _host;
    readonly ITelemetryClock _clock;
    readonly Outbox _outbox;
    readonly ITransport _transport;
    readonly PersistentState _state;
    readonly ChannelReader<TelemetryEvent> _intake;
    readonly BatchIdentity _identity;
    readonly object _sync = new();

    readonly CounterStore _counters = new();
    readonly ClockJumpDetector _jumps = new();
    readonly SignalDeduper _dedupe = new();
    readonly SendScheduler _scheduler;
    readonly Random _random = new();
    readonly List<byte[]> _open = new(MaxBatchEvents);
    readonly Action<string>? _log;

    int _openBytes;
    long _openedAtMono;
    long _sealDeadlineMono;
    long _errorDeadlineMono = long.MaxValue;
    long _countersDueMono;
    // Arms one event per flood episode. Null until the first budget signal.
    long? _budgetSignalWindowMono;

    volatile TelemetryConfig _config; // hot-path reads; writes happen under _sync
    bool _configLogged;

    // Loads pending batches at the first sending start. False under MAUI, which names that load
    // once on its own deferred start and must not read the outbox before sign-in restores the user.
    bool _sendEnabled;
    bool _outboxRecovered;

    // Sealed and not yet confirmed, by cause.
    string? _userId;
    string? _deviceId;
    string? _organizationId;
    long _droppedChannel;
    long _droppedQuota;
    long _sendRejected;
    long _retries;
    long _clockJumps;
    long _corruptDeleted;

    public Pipeline(TelemetryHost host, TelemetryConfig config, ITelemetryClock clock,
        Outbox outbox, ITransport transport, PersistentState state, ChannelReader<TelemetryEvent> intake)
    {
        _host = host;
        _config = config;
        _clock = clock;
        _outbox = outbox;
        _transport = transport;
        _state = state;
        // Seeded from the stored value so batches carry the last resolved device before this
        // session's first identity callback arrives.
        _deviceId = state.DeviceId;
        _intake = intake;
        _log = host.LocalLog;
        _identity = new BatchIdentity(host.Platform, host.AppName, host.AppVersion,
            host.OsVersion, host.OsBuild, host.Arch, state.InstallId);

        // Every deadline in this class is on the monotonic clock, so a wall-clock change never
        // moves a seal or a send.
        var now = clock.MonoMs;
        _scheduler = new SendScheduler(now, config.UploadInterval);
        // The first counter roll-up falls one full CountersInterval after construction, e.g.
        // now=1000 gives 1000 + 900000 = 901000.
        _countersDueMono = now + (long)CountersInterval.TotalMilliseconds;
        ResetOpen(now);

        if (host.SendEnabled)
            EnableSending();
    }

    /// <summary>
    /// Turns loading of previously sealed batches on, once a user is signed in. Off at
    /// construction under MAUI, which starts before the restore of a signed-in user — and that
    /// restore already loads the outbox itself, naming the user it just proved, and turns
    /// sending on before that load runs, so the load runs once however the two race.
    /// </summary>
    public void EnableSending()
    {
        lock (_sync)
        {
            // Idempotent: the outbox is recovered at the first start only, so a batch in flight is
            // never moved back to pending.
            if (_sendEnabled) return;
            _sendEnabled = true;
            if (_outboxRecovered) return;
            _outboxRecovered = true;
            _outbox.Recover();
        }
    }

    /// <summary>Stops sending; events are still sealed into the outbox and wait there.</summary>
    public void DisableSending()
    {
        lock (_sync) _sendEnabled = false;
    }

    // Under _sync. False in the pre-sign-in window and while telemetry is off: drops are
    // counted, nothing is sent, and the backoff window of the old identity never applies
    // to the new one.
    bool CanSendNow => _sendEnabled && _config.Enabled && _userId is not null;

    public TelemetryConfig Config => _config;

    /// <summary>
    /// Takes a downloaded config. Unknown keys are already gone (<see cref="TelemetryConfigCodec"/>).
    /// Failures and throttles keep whichever values were last valid. Turning enabled off seals what
    /// is open and holds back what is not yet sent; new events are not created for the rest of the
    /// session. Turning it on again sends that held material unchanged.
    /// </summary>
    public void ApplyConfig(TelemetryConfig config)
    {
        lock (_sync)
        {
            // Draining before the swap makes queued events meet the old config; swapping first
            // would judge them by the new one.
            DrainIntakeLocked(); // events handed over before this change are counted as before

            var previous = _config;
            _config = config;

            if (config.UploadInterval != previous.UploadInterval)
            {
                // The deadline is recomputed from when the open batch started, not from now, so a
                // shorter interval can make the batch due on the next Tick.
                _sealDeadlineMono = _openedAtMono + Jitter(config.UploadInterval);
                _scheduler.SetUploadInterval(config.UploadInterval);
            }

            // Disabling seals rather than discards: the open events reach the outbox and wait
            // there until sending is allowed again.
            if (!config.Enabled)
                SealLocked(_clock.MonoMs);

            // The first call always logs; after that, only a change is logged, so a repeated
            // identical download adds nothing to the log.
            if (_configLogged && config == previous) return;
            _configLogged = true;
            _log?.Invoke($"telemetry config enabled={config.Enabled} level={config.Level} " +
                         $"interval_s={(int)config.UploadInterval.TotalSeconds} url={config.IngestUrl.Host}");
        }
    }

    /// <summary>
    /// Stamped from what each transport already resolves, in <see cref="TelemetryHost"/>'s identity
    /// callbacks, which run once after each token refresh. Desktop never calls this with a non-null
    /// user (<see cref="TelemetryHost.AccessToken"/>).
    /// </summary>
    public void SetIdentity(string? userId, string? deviceId, string? organizationId)
    {
        lock (_sync)
        {
            if (userId is not null && userId != _userId)
                // A different account starts its ramp from here, so one that follows a 429 or a
                // stretch of failures does not open with backoff the previous account earned.
                _scheduler.OnIdentity();
            // A null user still overwrites the stored one, which makes CanSendNow false until a
            // user is set again.
            _userId = userId;
            // A null device id falls back to the persisted one rather than clearing it.
            _deviceId = deviceId ?? _state.DeviceId;
            _organizationId = organizationId;
        }
        // Outside the lock: RememberDevice may write the state file, and that disk write should
        // not hold up the event stream.
        if (deviceId is not null)
            _state.RememberDevice(deviceId); // saves only when the value changed
    }

    /// <summary>Called on the producer thread; the counter the consumer rolls up into <c>telemetry_dropped</c>.</summary>
    public void NoteChannelDrop()
    {
        // Interlocked because this runs on the producer thread while HealthSnapshot and
        // ResetHealth read and clear the field under _sync on the consumer.
        Interlocked.Increment(ref _droppedChannel);
        _counters.Count("telemetry_dropped", "channel", 1);
    }

    /// <summary>
    /// Counts a domain measurement, keyed by the span name in <see cref="Ev.PerformanceSpan"/>
    /// and the words in <see cref="Ev"/>'s overloads. No-op when telemetry is off; it is on
    /// by the same operator decision that introduced it, and no decision path depends on
    /// the value (<c>telemetry.md</c> §15.9).
    /// </summary>
    public void Count(string name, string label, long by)
    {
        // Reads the volatile config without the lock, so a count racing a disable may still land
        // once.
        if (_config.Enabled) _counters.Count(name, label, by);
    }

    public void Observe(string name, double value)
    {
        if (_config.Enabled) _counters.Observe(name, value);
    }

    /// <summary>
    /// Lands an event in the open batch, subject to dedupe and the consent gate.
    /// Thread-safe; called from the consumer and, in tests, directly.
    /// </summary>
    public void Accept(TelemetryEvent e)
    {
        lock (_sync) AcceptLocked(e);
    }

    /// <summary>
    /// One pass: pull the channel, expire the dedupe window, roll counters, cut the batch if due,
    /// then send whatever the budget allows. Synchronous up to the transport await, which is
    /// <see cref="Send"/> inside.
    /// </summary>
    public void Tick(CancellationToken ct = default)
    {
        OutboxItem? toSend;

        lock (_sync)
        {
            DrainIntakeLocked();

            var now = _clock.MonoMs;
            // Events held back by dedupe whose window has passed are appended with the current
            // time as their batch time.
            foreach (var e in _dedupe.Expire(now))
                Append(e, now);

            if (now >= _countersDueMono)
            {
                FlushCounters(now);
                // Scheduled from now rather than from the old due time, so a late Tick shifts
                // later roll-ups instead of firing several back to back.
                _countersDueMono = now + (long)CountersInterval.TotalMilliseconds;
            }

            // Either deadline seals: the regular jittered one, or the error fast path armed by the
            // first error in this batch.
            if (now >= _sealDeadlineMono || now >= _errorDeadlineMono)
                SealLocked(now);

            // The outbox item is taken under the lock, but the network send below runs outside it,
            // so producers are not blocked during the upload.
            toSend = CanSendNow && _scheduler.CanSend(now) && _outbox.HasPending ? TakeLocked() : null;
        }

        if (toSend is not null) Send(toSend, ct);
    }

    /// <summary>
    /// When <see cref="Tick"/> next has anything to do, so the host can sleep instead of
    /// polling -- three times a second towards a five-minute deadline is 900 no-op wakeups
    /// per seal on every machine running the app (<c>telemetry.md</c> §15.4).
    ///
    /// Conservative in exactly one way: never later than the real deadline. An event already
    /// in the channel is not visible here, so the sleep is timed from when it was last
    /// checked, and the host wakes on <see cref="ITelemetrySource.NotifyIntake"/> rather
    /// than waiting out the interval -- a transport failure cannot schedule that, because
    /// it re-arms the scheduler in the same call, so at its forever-backoff limit the
    /// deadline sits an hour out on a client that has produced nothing.
    /// </summary>
    public long NextDueMono()
    {
        lock (_sync)
        {
            var now = _clock.MonoMs;
            var due = _countersDueMono;

            // Seal deadlines only count while a batch is open; ResetOpen moves them forward even
            // when nothing arrives.
            if (_open.Count > 0)
                due = Math.Min(due, Math.Min(_sealDeadlineMono, _errorDeadlineMono));

            if (CanSendNow && _outbox.HasPending)
                due = Math.Min(due, _scheduler.NextOpportunityMono(now));

            // Never returns a past instant, so the host's sleep is zero or more.
            return Math.Max(due, now);
        }
    }

    /// <summary>Takes in what the channel holds and seals the open batch to the outbox now.</summary>
    public void FlushToDisk()
    {
        lock (_sync)
        {
            DrainIntakeLocked();
            SealLocked(_clock.MonoMs);
        }
    }

    /// <summary>
    /// Final pass: takes in everything still queued or held back by dedupe, rolls the counters,
    /// seals, then sends pending batches until the budget runs out, a send does not complete,
    /// or sending is not allowed.
    /// </summary>
    public void Drain(TimeSpan budget)
    {
        lock (_sync)
        {
            DrainIntakeLocked();

            var now = _clock.MonoMs;
            // Unlike Tick, every held-back event is released, whether or not its window has
            // passed.
            foreach (var e in _dedupe.Drain())
                Append(e, now);

            FlushCounters(now);
            SealLocked(now);
        }

        // A zero or negative budget still seals to disk; it only skips the network.
        if (budget <= TimeSpan.Zero) return;

        using var cts = new CancellationTokenSource(budget);
        while (!cts.IsCancellationRequested)
        {
            OutboxItem? item;
            lock (_sync)
            {
                // CanDrain checks the throttle alone: startup delay, floor, backoff and token
                // budget are all ignored during the final drain.
                if (!CanSendNow || !_scheduler.CanDrain(_clock.MonoMs)) return;
                item = TakeLocked();
            }

            // Stops at the first batch that stays in the outbox, so a failing endpoint costs one
            // attempt per drain rather than the whole budget.
            if (item is null || !Send(item, cts.Token)) return;
        }
    }

    /// <summary>Under-lock form of <see cref="FlushToDisk"/>; also how a disable seals what is open.</summary>
    void SealLocked(long mono)
    {
        if (_open.Count == 0) return;

        var events = Serializer.Events(_open);
        // Batch id comes from the wall clock; UUIDv7 orders by time, so batches sealed later sort
        // later unless the wall clock went back.
        var batchId = UuidV7.New(_clock.UtcNow);
        var dropped = 0;

        try
        {
            // Quota accounting lands in the same transaction as the write (§15.1): a crash
            // must not double-count, and the budget must already have moved when the new
            // batch's own dropped_quota count is taken.
            dropped = _outbox.Seal(batchId, _clock.UtcNow, _state.NextSeq(), _identity.AppVersion, events);
            // Persists the seq after NextSeq advanced it, so a restart does not mint a sequence
            // number twice.
            _state.Save();
        }
        catch (Exception e)
        {
            // A broken outbox does not take the product down (§7.5): the open events are
            // counted as dropped.
            _droppedQuota += _open.Count;
            _counters.Count("telemetry_dropped", "quota", _open.Count);
            _log?.Invoke("telemetry seal failed: " + e.GetType().Name);
        }

        // Reset on both paths: after a failed seal the open events are gone, counted only as
        // dropped.
        ResetOpen(mono);

        if (dropped > 0)
        {
            _droppedQuota += dropped;
            _counters.Count("telemetry_dropped", "quota", dropped);
            // Signalled after ResetOpen, so the budget event opens the next batch rather than the
            // one just sealed.
            SignalBudgetExceeded(dropped, mono);
        }
    }

    void SignalBudgetExceeded(long dropped, long mono)
    {
        // At most one per flood episode. No new byte budget: the event rides the same bounded
        // queue, and a batch at cap is what triggered the seal it explains (§11.4, §15.1).
        if (_budgetSignalWindowMono is { } at && mono - at < CountersInterval.TotalMilliseconds) return;
        // The window is restarted only when a signal is actually raised, not by every drop it
        // suppresses.
        _budgetSignalWindowMono = mono;

        var e = Ev.TelemetryBudgetExceeded(dropped, (long)CountersInterval.TotalSeconds);
        Stamp(e, _clock.UtcNow, mono);
        Append(e, mono);
    }

    void FlushCounters(long mono)
    {
        // An empty store produces no counters_flushed event, so an idle client sends nothing every
        // 15 minutes.
        if (_counters.IsEmpty) return;

        var (counts, distributions) = _counters.Snapshot();
        var a = new Attributes(3); // window, counters, distributions
        a.Add("window_s", (long)CountersInterval.TotalSeconds);
        a.AddMap("counters", counts);
        a.AddMap("distributions", distributions);

        var e = Catalog.CountersFlushed(a);
        Stamp(e, _clock.UtcNow, mono);
        Append(e, mono);
    }

    // --- under lock ---------------------------------------------------------

    void DrainIntakeLocked()
    {
        while (_intake.TryRead(out var e))
            AcceptLocked(e);
    }

    void AcceptLocked(TelemetryEvent e)
    {
        // Read at consume time, not at enqueue, so a config change also applies to events
        // already queued (§7.6).
        if (!_config.Enabled || (int)e.Gate > (int)_config.Level) return;

        var now = _clock.UtcNow;
        var mono = _clock.MonoMs;
        // Stamped before dedupe, so a suppressed event still used up a seq number and leaves a
        // gap.
        Stamp(e, now, mono);

        // Checked on every accepted event with the same wall and monotonic reading used for its
        // stamp.
        if (_jumps.Observe(now.ToUnixTimeMilliseconds(), mono, out var wallDelta, out var monoDelta))
        {
            _clockJumps++;
            var jump = Ev.ClockJumped(wallDelta, monoDelta, ClockJumpSource.Detector);
            Stamp(jump, now, mono);
            // The jump event is appended before the event that revealed it, so it comes first in
            // the batch.
            Append(jump, mono);
        }

        if (!_dedupe.Admit(e, mono, out var structured))
            return;

        // The structured event from dedupe, when there is one, precedes the event that produced
        // it.
        if (structured is not null) Append(structured, mono);
        Append(e, mono);
    }

    void Stamp(TelemetryEvent e, DateTimeOffset now, long mono)
    {
        e.Id = UuidV7.New(now);
        e.Seq = _state.NextSeq();
        e.Time = now;
        e.MonoMs = mono;
    }

    void Append(TelemetryEvent e, long mono)
    {
        // Cut the open batch first when this line would push it past the byte cap; a line
        // alone in an empty batch is always taken.
        var bytes = Serializer.Event(e);

        // The +1 accounts for the comma or bracket byte each line adds; with _openBytes starting
        // at 1 for the brackets, a batch of lines totals exactly _openBytes bytes.
        if (_open.Count > 0 && _openBytes + bytes.Length + 1 > MaxBatchBytes)
            SealLocked(mono);

        _open.Add(bytes);
        _openBytes += bytes.Length + 1;

        if ((int)e.Severity >= (int)Severity.Error)
        {
            // Armed only by the first error; later errors in the same batch do not push the 60 s
            // deadline out.
            if (_errorDeadlineMono == long.MaxValue)
                _errorDeadlineMono = mono + (long)ErrorFastPath.TotalMilliseconds;
            // An error also lifts what remains of the startup delay, so it can go out at the
            // next permitted send.
            _scheduler.Expedite(mono);
        }

        // The count cap is checked after adding, so a batch never holds more than MaxBatchEvents;
        // the 200th event seals it.
        if (_open.Count >= MaxBatchEvents)
            SealLocked(mono);
    }

    void ResetOpen(long mono)
    {
        _open.Clear();
        _openBytes = 1; // the containing array's brackets
        _openedAtMono = mono;
        _sealDeadlineMono = mono + Jitter(_config.UploadInterval);
        _errorDeadlineMono = long.MaxValue;
    }

    long Jitter(TimeSpan interval)
    {
        // interval ±20%, so N installs started together do not seal together forever.
        return (long)(interval.TotalMilliseconds * (0.8 + _random.NextDouble() * 0.4));
    }

    OutboxItem? TakeLocked()
    {
        var corrupt = _outbox.TakeOldest(out var toDelete);
        if (toDelete > 0)
        {
            _corruptDeleted += toDelete;
            _counters.Count("telemetry_dropped", "rejected", toDelete);
        }
        return corrupt;
    }

    /// <summary>
    /// Sends one batch and books the outcome. Returns true when the batch left the outbox for
    /// good, false when it stays for a later attempt, which is the drain's cue to stop.
    /// </summary>
    bool Send(OutboxItem item, CancellationToken ct)
    {
        try
        {
            string? token = null;
            try
            {
                token = _host.AccessToken(ct).AsTask().GetAwaiter().GetResult();
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                _log?.Invoke("telemetry token unavailable: " + e.GetType().Name);
            }

            if (string.IsNullOrEmpty(token))
            {
                // Not expired: the user is signed out, or this refresh failed for a reason
                // that needs an interactive sign-in this long-lived process cannot start.
                lock (_sync) { _outbox.Release(item); _scheduler.OnNoToken(_clock.MonoMs); }
                return false;
            }

            Uri sendUri;
            byte[] body;
            lock (_sync)
            {
                sendUri = _config.IngestUrl;
                // A batch sealed by another app version is sent with that version in its header,
                // so events are attributed to the build that produced them.
                var identity = item.SealedBy is { } sealedBy && sealedBy != _identity.AppVersion
                    ? _identity with { AppVersion = sealedBy }
                    : _identity;
                body = Serializer.Body(identity,
                    new BatchHeader(item.BatchId, _clock.UtcNow, _userId, _deviceId, _organizationId, HealthSnapshot()),
                    item.EventsJson);
            }

            // Runs without the lock; _config may change meanwhile, but this request goes to the
            // URL captured above.
            var result = _transport.Send(sendUri, token!, body, ct);

            lock (_sync)
            {
                var now = _clock.MonoMs;
                switch (result.Status)
                {
                    case SendStatus.Accepted:
                        _outbox.Complete(item);
                        // Rejected and accepted both charge a token and clear the failure streak:
                        // the server answered.
                        _scheduler.OnResponse(now);
                        // Cleared only on acceptance: rejected, throttled or failed sends keep the
                        // counts for the next header.
                        ResetHealth();
                        return true;

                    case SendStatus.Rejected:
                        // Malformed is ours; retrying byte-identical would repeat forever.
                        _outbox.Complete(item);
                        _sendRejected += item.EventCount;
                        _counters.Count("telemetry_dropped", "rejected", item.EventCount);
                        _scheduler.OnResponse(now);
                        _log?.Invoke($"telemetry batch rejected http={result.HttpStatus} events={item.EventCount}");
                        return true;

                    case SendStatus.Throttled:
                        _outbox.Release(item);
                        _scheduler.OnThrottled(now, result.RetryAfter);
                        return false;

                    default: // NetworkFailure, ServerError
                        _outbox.Release(item);
                        _retries++;
                        // Only failures count as retries; a throttle is its own wait and does not
                        // lengthen the exponential backoff.
                        _scheduler.OnFailure(now, result.RetryAfter);
                        return false;
                }
            }
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // Cancellation, from Drain's budget or the host, returns the batch to the outbox
            // rather than losing it.
            lock (_sync) _outbox.Release(item);
            return false;
        }
    }

    Dictionary<string, long> HealthSnapshot() => new(StringComparer.Ordinal)
    {
        // Counts this session that have not yet been confirmed — the
        // outbox's own flushed counts persist separately.
        ["dropped_channel"] = Interlocked.Read(ref _droppedChannel),
        ["dropped_quota"] = _droppedQuota,
        ["send_rejected"] = _sendRejected,
        ["retries"] = _retries,
        ["clock_jumps"] = _clockJumps,
        ["corrupt_deleted"] = _corruptDeleted,
        ["pending_batches"] = _outbox.PendingCount,
    };

    void ResetHealth()
    {
        Interlocked.Exchange(ref _droppedChannel, 0);
        _droppedQuota = 0;
        _sendRejected = 0;
        _retries = 0;
        _clockJumps = 0;
        _corruptDeleted = 0;
    }
}
