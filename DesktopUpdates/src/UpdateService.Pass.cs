using ClientTelemetry;

namespace DesktopUpdates;

// The update routine's pass machinery: one pass at a time, every request folded into it,
// backoff between units, no terminal state while there is work.
public sealed partial class UpdateService
{
    /// <summary>
    /// One request: folds into the running pass if there is one (raising its trigger when the
    /// new one is stronger), otherwise starts a pass. A folded request that matters wakes the
    /// pass off its backoff, and an urgent one ends a queued moment wait. Returns the pass.
    /// </summary>
    public Task EnsureLatestAsync(ClientTelemetry.UpdateTrigger trigger, bool urgent)
    {
        lock (_sync)
        {
            if (_shutdown) return Task.CompletedTask; // app going away: start nothing, block nothing
            var beat = false;
            // The trigger is only ever raised while a pass runs, never lowered, so a background
            // beat cannot weaken a user or floor pass.
            if (!_passRunning || Rank(trigger) > Rank(_trigger))
            {
                beat = _passRunning; // a stronger trigger folded in: make the pass look
                // A pass that is not running starts from the incoming trigger, because
                // EndPassLocked reset _trigger.
                _trigger = _passRunning ? Stronger(_trigger, trigger) : trigger;
            }
            // An urgent request other than the below-floor one marks the pass urgent.
            if (urgent && trigger != ClientTelemetry.UpdateTrigger.Required && !_userUrgent)
            {
                _userUrgent = true;
                beat = true;
            }
            // A user check shows checking at once unless a version is already on offer.
            if (trigger == ClientTelemetry.UpdateTrigger.User)
            {
                beat = true;
                if (!urgent && _target == null) _userCheck = "checking";
            }
            _requests++;
            if (_passRunning)
            {
                if (beat)
                {
                    SignalWake(); // beat promptly while a unit waits between beats
                    // Cancelling the moment wait turns the install's wait into Step.Again, and the
                    // next unit re-reads urgency under _sync.
                    if (urgent || Floor.IsBelowFloor) _momentWait?.Cancel(); // an urgent pass headed for its moment waits none
                }
            }
            else
            {
                _passRunning = true;
                // Started on the thread pool while _sync is held, so no second pass can start;
                // _passRunning is set first so requests that follow fold into it.
                _pass = Task.Run(RunPassAsync);
            }
        }
        RaiseChanged(); // outside the lock — subscribers must not call back under it
        return _pass;
    }

    /// <summary>Begins the heartbeat, the network watch and the launch check (no install).</summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_started || _shutdown) return;
            _started = true;
        }
        if (_feed == null)
            _log.Update($"update routine: feed disabled reason={_feedDisabledReason}; the floor check runs, nothing installs");
        // With the feed turned off there is no timer or network watch; only one launch beat runs,
        // for the version check.
        if (!_feedEnabled)
        {
            BeatAsync(ClientTelemetry.UpdateTrigger.Launch, "launch");
            return;
        }
        // One-shot: BeatAsync re-arms it in its finally block, so beats never overlap on the
        // timer.
        _heartbeat = new Timer(_ => BeatAsync(ClientTelemetry.UpdateTrigger.Launch, "timer"));
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        BeatAsync(ClientTelemetry.UpdateTrigger.Launch, "launch");
    }

    /// <summary>Tray "Update now": the user's check request — reported as checking at once.</summary>
    public void CheckNow()
    {
        // Read from the snapshot, so "Available" also counts while below the floor; the offered
        // version stays on screen instead of a spinner.
        if (Snapshot.AvailableVersion == null)
        {
            _userCheck = "checking";
            RaiseChanged();
        }
        // BeatAsync runs _checkVersion before it requests the pass, so the floor state is fresh
        // when the pass runs.
        BeatAsync(ClientTelemetry.UpdateTrigger.User, "user"); // NOT EnsureLatestAsync: the version check runs first
    }

    /// <summary>
    /// Restart Now: folds into the pass as an urgent request (its queued moment wait ends now),
    /// installing a version at once when one is already downloaded.
    /// </summary>
    public void InstallNow() => EnsureLatestAsync(ClientTelemetry.UpdateTrigger.User, true);

    /// <summary>Network restoration: one folded contact — an awake pass's backoff ends.</summary>
    public void NotifyWake() => Nudge("wake");

    /// <summary>Stops the heartbeat, the network subscription, and any further use (idempotent).</summary>
    public void Shutdown()
    {
        lock (_handoffGate)
        {
            lock (_sync)
            {
                if (_shutdown) return;
                _shutdown = true;
            }
        }
        // Disposing the timer can race a beat that is re-arming it; BeatAsync catches
        // ObjectDisposedException for that case.
        try { _heartbeat?.Dispose(); } catch { }
        _heartbeat = null;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        // Threads parked in WaitAsync fail fast instead of holding _op.
        try { _life.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Stops the heartbeat, the network subscription, and any further use.</summary>
    public void Dispose() => Shutdown();

    /// <summary>The routine's single driver: runs units, backing off failed ones, until one completes with no new request.</summary>
    private async Task RunPassAsync()
    {
        var failures = 0; // the unit's consecutive failures drive the backoff
        var ended = false; // this pass already ended itself under _sync
        try
        {
            while (!_life.IsCancellationRequested)
            {
                // Clears a pending wake before the unit takes its snapshot, because that wake's
                // request is already counted in serial.
                while (_wake.Wait(0)) { } // a wake already folded into this unit

                long serial;
                ClientTelemetry.UpdateTrigger trigger;
                bool urgent;
                lock (_sync)
                {
                    serial = _requests;
                    trigger = _trigger;
                    // Below the floor a pass is always urgent, even without a user request.
                    urgent = _userUrgent || Floor.IsBelowFloor;
                }

                switch (await RunOnceAsync(trigger, urgent).ConfigureAwait(false))
                {
                    case Step.Again:
                        failures = 0;
                        break; // there is more to do: go on
                    case Step.Retry:
                        failures++;
                        // failures is at least 1 here, so the index runs from 0 to 5: 30 s first,
                        // then capped at 15 min.
                        await WaitAsync(Ladder[Math.Min(failures, Ladder.Length) - 1]).ConfigureAwait(false); // backoff only
                        break;
                    case Step.Offline:
                        await WaitAsync(Ladder[Ladder.Length - 1]).ConfigureAwait(false); // ladder cap: 15 min
                        break;
                    case Step.Done:
                        lock (_sync)
                        {
                            // A request that arrived during the unit keeps the pass going.
                            if (_requests != serial)
                            {
                                failures = 0;
                                // This break leaves only the switch, so the while loop runs
                                // another unit.
                                break;
                            }
                            EndPassLocked();
                            ended = true;
                        }
                        return;
                }
            }
        }
        catch (OperationCanceledException) when (_life.IsCancellationRequested)
        {
            // Shutdown mid-wait: the pass ends quietly.
        }
        catch (Exception e)
        {
            // A loop that dies leaves the host believing an update will follow and nothing will.
            _log.Update("update routine failed: " + _log.ExceptionSummary(e));
        }
        finally
        {
            // Runs when the pass ends by an exception or by shutdown, so _passRunning can never
            // stay true with no task behind it.
            lock (_sync) if (!ended && _passRunning) EndPassLocked();
        }
    }

    private void EndPassLocked()
    {
        _passRunning = false;
        _userUrgent = false;
        _trigger = default;
    }

    /// <summary>One unit, executed serially inside the pass: feed check, download, install.</summary>
    private async Task<Step> RunOnceAsync(ClientTelemetry.UpdateTrigger trigger, bool urgent)
    {
        var feed = _feed;
        if (feed == null)
        {
            if (!_disabledLogged)
            {
                _disabledLogged = true;
                _log.LocalOnly("update routine: nothing to install, feed disabled reason=" + _feedDisabledReason);
            }
            SetUserCheckFrom("checking", "error");
            return Step.Done;
        }

        // Checked before taking _op, so an offline machine does not hold the lock while it waits.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
        {
            SetUserCheckFrom("checking", "error"); // the user's button must not spin with no egress possible
            return Step.Offline; // nothing can move; the backoff cap waits
        }
        // The token is canceled only by Shutdown; if it is canceled, the catch filters let
        // OperationCanceledException pass up to RunPassAsync, which ends the pass quietly.
        var ct = _life.Token; // ends the wait and every in-flight step at shutdown
        await _op.WaitAsync(ct).ConfigureAwait(false);
        Velopack.UpdateInfo? info;
        string version;
        try
        {
            try
            {
                info = await feed.CheckAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                ReportFailure(UpdateStage.Check, trigger, null, e);
                SetUserCheckFrom("checking", "error");
                return Step.Retry;
            }

            if (info == null)
            {
                // Clearing the target also removes an earlier offer when the feed later reports
                // nothing.
                SetTarget(null);
                SetUserCheckFrom("checking", "up_to_date");
                // Below the floor an empty feed is a failure the pass keeps retrying.
                if (Floor.IsBelowFloor)
                {
                    ReportNothingToInstall(trigger);
                    return Step.Retry;
                }
                LogOutcome("up_to_date", "update check: up to date version=" + _appVersion);
                return Step.Done;
            }

            version = info.TargetFullRelease.Version.ToString();
            SetTarget(version);
            // Only a state of "checking" is moved; a user check that already ended is left as it
            // is.
            SetUserCheckFrom("checking", "idle"); // an offer on the record: the next render shows it

            if (feed.IsStaged(info))
            {
                // Already downloaded: straight to the install
                _record.NoteStaged(version, trigger, replaceable: false);
            }
            else if (!await DownloadAsync(info, version, trigger, ct).ConfigureAwait(false))
                return Step.Retry; // failed: ladder
        }
        finally
        {
            _op.Release();
        }

        // Install unit: apply (guards, moment, handoff); it takes _op itself
        return await InstallAsync(info, version, trigger, urgent).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns when the delay passes or a wake is released, whichever comes first; Shutdown makes
    /// it throw through _life.
    /// </summary>
    private async Task WaitAsync(TimeSpan delay) => await _wake.WaitAsync(delay, _life.Token).ConfigureAwait(false);

    /// <summary>Moves the next pass beat ahead; repeated signals collapse into one pending beat.</summary>
    private void SignalWake()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { } // a beat is already pending
        catch (ObjectDisposedException) { } // shutdown: moving a beat is meaningless
    }

    private void SetTarget(string? version)
    {
        if (_target == version) return;
        _target = version;
        RaiseChanged();
    }

    /// <summary>Moves the user's check state from one value to another, raising the change.</summary>
    private void SetUserCheckFrom(string from, string to)
    {
        if (_userCheck != from) return;
        _userCheck = to;
        RaiseChanged();
    }

    /// <summary>How strongly a trigger claims the pass: the below-floor request first, then the user, the staged launch, the background.</summary>
    private static int Rank(ClientTelemetry.UpdateTrigger trigger) => trigger switch
    {
        ClientTelemetry.UpdateTrigger.Required => 4,
        ClientTelemetry.UpdateTrigger.User => 3,
        ClientTelemetry.UpdateTrigger.Staged => 2,
        ClientTelemetry.UpdateTrigger.Launch => 1,
        _ => 0,
    };

    private static ClientTelemetry.UpdateTrigger Stronger(ClientTelemetry.UpdateTrigger current, ClientTelemetry.UpdateTrigger incoming)
        => Rank(incoming) > Rank(current) ? incoming : current;

    private enum Step
    {
        Done,
        Retry,
        Again,
        Offline,
    }
}
