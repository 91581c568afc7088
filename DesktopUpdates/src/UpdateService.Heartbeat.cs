using System.Diagnostics;
using ClientTelemetry;

namespace DesktopUpdates;

// The heartbeat, its cadence, and the network-restore nudge: each beat runs the version check
// and then requests the pass; the beat's timer is re-armed only after the beat finishes.
public sealed partial class UpdateService
{
    /// <summary>
    /// One beat: the version check, then a request folded into the pass. At most one beat
    /// is in flight — overlap drops, but a user check arriving during a beat becomes its own
    /// request. The next beat is scheduled a jittered interval after this one (longer while
    /// a deferred floor check waits out its quiet period).
    /// </summary>
    private async Task BeatAsync(ClientTelemetry.UpdateTrigger trigger, string why)
    {
        if (_shutdown) return; // the timer may fire between its Change calls
        if (Interlocked.Exchange(ref _beating, 1) != 0)
        {
            // A user check must not be dropped: its pass starts without waiting for the next beat.
            if (trigger == ClientTelemetry.UpdateTrigger.User)
                EnsureLatestAsync(ClientTelemetry.UpdateTrigger.User, false);
            return;
        }
        Interlocked.Exchange(ref _lastBeatTimestamp, Stopwatch.GetTimestamp() | 1);
        var next = Jittered(HeartbeatInterval);
        try
        {
            try
            {
                var (status, error) = await _checkVersion().ConfigureAwait(false);
                var report = status switch
                {
                    UpdateCheckStatus.UpToDate => "ok",
                    UpdateCheckStatus.UpdateRequired => "required",
                    _ => "error",
                };
                if (status == UpdateCheckStatus.UpToDate && Floor.CheckPassed() == FloorCheck.Deferred)
                    next = VersionFloor.ClearQuietPeriod;
                if (report != _lastFloorCheck)
                {
                    _lastFloorCheck = report;
                    _log.Update(report == "error"
                        ? "version check status=error why=" + why + ": " + (error ?? "unknown")
                        : "version check status=" + report + " why=" + why);
                }
                // The beat folds into the update routine's pass
                if (!_shutdown) EnsureLatestAsync(trigger, false);
            }
            catch (Exception e)
            {
                _log.Update("version check failed why=" + why + ": " + _log.ExceptionSummary(e));
                SetUserCheckFrom("checking", "error"); // no pass follows: the user's check must not stay spinning
            }
        }
        finally
        {
            // Cleared before the timer is re-armed, so the next timer tick cannot see a beat still
            // marked in flight.
            Volatile.Write(ref _beating, 0);
            try { _heartbeat?.Change(next, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { } // shutdown raced the schedule
        }
    }

    /// <summary>+-10% cadence jitter.</summary>
    private static TimeSpan Jittered(TimeSpan interval) => TimeSpan.FromMilliseconds(interval.TotalMilliseconds * (0.9 + Random.Shared.NextDouble() * 0.2));

    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable) Nudge("network");
    }

    /// <summary>Wakes the pass off its backoff and beats, unless a beat ran within the nudge spacing.</summary>
    private void Nudge(string why)
    {
        SignalWake();
        // The wake above always fires, so a waiting pass wakes even when the beat is skipped as a
        // duplicate.
        if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastBeatTimestamp)) < NudgeSpacing) return;
        BeatAsync(ClientTelemetry.UpdateTrigger.Launch, why);
    }

    private async Task<Step> InstallAsync(Velopack.UpdateInfo info, string version, ClientTelemetry.UpdateTrigger trigger, bool urgent)
    {
        var ct = _life.Token; // ends the install's waits at shutdown
        var wait = _record.ApplyBackoffRemaining(version, urgent);
        if (wait > TimeSpan.Zero)
        {
            LogOutcome("backoff:" + version, "update install deferred version=" + version + " retry_in_s=" + (int)Math.Ceiling(wait.TotalSeconds));
            await WaitAsync(wait).ConfigureAwait(false); // wakes early on new requests
            // Returns Again rather than Done: the pass runs a new unit at once, so a new urgent
            // request can skip the rest of the backoff.
            return Step.Again; // re-judge against the current flags: forward progress, not failure
        }

        // A voluntary install waits out a sign-in in flight; turning urgent ends the wait.
        while (!urgent && _host.SignInInFlight)
        {
            // Polls every 5 s until the sign-in ends; Shutdown ends the wait by throwing through
            // ct.
            await Task.Delay(SignInSettlePoll, ct).ConfigureAwait(false);
            lock (_sync) urgent = _userUrgent || Floor.IsBelowFloor; // a button press or the floor during the wait turns urgent
        }

        if (_host.IsShuttingDown) return Step.Done; // the app is closing: no install decisions after its close begins

        // The moment: recording ends now when urgent, else at the next segment boundary, idle
        // or lock; a later urgent request cancels this wait and the pass goes around again.
        var moment = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_sync)
        {
            _momentWait = moment;
            // Read again after the slot is published; a request that lands between the two can
            // cancel the wait, and an earlier one is seen here.
            urgent = _userUrgent || Floor.IsBelowFloor; // urgency folded in before the slot was visible is not lost
        }
        bool ended;
        var superseded = false;
        try
        {
            LogOutcome("moment:" + version + ":" + urgent, urgent ? "update install version=" + version + " trigger=" + trigger.ToWire() + ": ending recording now" : "update install version=" + version + " trigger=" + trigger.ToWire() + ": waits for the next segment boundary, idle or lock");
            ended = await _host.EndRecordingForInstallAsync(urgent, moment.Token).ConfigureAwait(false);
            // A false result counts as superseded only if this wait's own token was canceled;
            // otherwise it is a refused moment, which backs off.
            superseded = !ended && moment.IsCancellationRequested;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            _log.Update("update install version=" + version + ": ending recording failed: " + _log.ExceptionSummary(e));
            _host.ResumeRecordingAfterAbortedInstall();
            return Step.Retry;
        }
        finally
        {
            lock (_sync) if (_momentWait == moment) _momentWait = null;
            moment.Dispose();
        }
        if (!ended)
        {
            // Shutdown during the moment wait ends the pass instead of counting as a retry.
            ct.ThrowIfCancellationRequested();
            return superseded ? Step.Again : Step.Retry;
        }

        try
        {
            // Moment satisfied: pending uploads get a bounded drain before the relaunch —
            // a failed drain does not gate the install
            await _host.DrainUploadsAsync(UploadDrainBudget).ConfigureAwait(false);

            await _op.WaitAsync(ct).ConfigureAwait(false); // never while a download is running
            try
            {
                bool finalUrgent;
                lock (_sync)
                {
                    // The trigger and urgency are read again under _sync, so a request that folded
                    // in during the moment and drain is what reaches the telemetry and the
                    // relaunch choice.
                    trigger = _trigger;
                    finalUrgent = _userUrgent;
                }
                // The updater relaunches in the foreground after a click or when the window is in
                // front; otherwise it relaunches in the background.
                var foreground = finalUrgent || _host.WindowInFront;
                try
                {
                    if (!HandOff(info.TargetFullRelease, trigger, foreground)) { _host.ResumeRecordingAfterAbortedInstall(); return Step.Done; } // the app is shutting down
                }
                finally
                {
                    lock (_sync) _userUrgent = false; // the user's click is spent
                }
            }
            finally
            {
                _op.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _host.ResumeRecordingAfterAbortedInstall();
            throw;
        }
        catch (Exception e)
        {
            // Marks the exit as aborted before it reports, so the record shows the failed apply
            // even if the process dies later.
            _host.MarkExitAborted("update_apply_failed", e);
            ReportFailure(UpdateStage.Apply, trigger, version, e);
            _host.ResumeRecordingAfterAbortedInstall();
            return Step.Retry;
        }

        return Step.Done;
    }

    /// <summary>Records the handoff, then starts the external updater and exits this process; the updater relaunches the app after files are applied.</summary>
    private bool HandOff(Velopack.VelopackAsset asset, ClientTelemetry.UpdateTrigger trigger, bool foreground)
    {
        var version = asset.Version.ToString();
        lock (_handoffGate)
        {
            // Shutdown already began: no hand-off from here.
            if (_shutdown || _host.IsShuttingDown)
            {
                _log.Update("update install version=" + version + " abandoned: the app is shutting down");
                return false;
            }
            // Notes the hand-off before the updater starts, because Environment.Exit follows and
            // nothing runs after it.
            _record.NoteHandoff(version, trigger);
            CountAttemptOnce(version);
            _log.Update("update install version=" + version + " from=" + _appVersion + " trigger=" + trigger.ToWire() + " relaunch=" + (foreground ? "foreground" : "background"));
            _host.MarkCleanExitForInstall("update_restart");
            Telemetry.Drain(TimeSpan.Zero); // last chance to send pending rows from this process
            // Can only run when _feed is not null: every caller returns early on a null feed.
            _feed!.InstallAndRelaunch(asset, foreground ? null : new[] { "--background" });
        }
        // Helpers stand down and the window closes before the updater swaps the files.
        try { _host.StopHelperProcessesForInstall("update_restart"); } catch { }
        try { _host.CloseWindowForInstall(); } catch { }

        // Ends the process at once; no finally block or caller code runs after this point.
        Environment.Exit(0);
        return true; // unreachable — keeps the signature honest for the caller
    }
}
