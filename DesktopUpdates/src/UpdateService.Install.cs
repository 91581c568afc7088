using ClientTelemetry;

namespace DesktopUpdates;

// The install routes outside the pass: a version staged before launch applies at launch, and
// install-on-quit applies the staged version when the user quits.
public sealed partial class UpdateService
{
    /// <summary>
    /// Launch branch: a version already staged applies now, a background launch relaunching
    /// in the background. True means this process hands the work to the updater and must not
    /// continue into capture startup or network work.
    /// </summary>
    public bool InstallStagedAtLaunch(bool launchedInBackground)
    {
        var feed = _feed;
        if (feed == null) return false; // no staged update to look for without the feed

        Velopack.VelopackAsset? staged;
        try { staged = feed.Staged; }
        catch (Exception e)
        {
            _log.Update("update install at launch: staged package unreadable: " + _log.ExceptionSummary(e));
            return false;
        }
        if (staged == null) return false; // nothing staged

        var version = staged.Version.ToString();

        // A backed-off version waits out its cool-down here as it does in the pass.
        var backoff = _record.ApplyBackoffRemaining(version, Floor.IsBelowFloor);
        if (backoff > TimeSpan.Zero)
        {
            _log.Update($"update install at launch deferred version={version} retry_in_s={(int)Math.Ceiling(backoff.TotalSeconds)}");
            return false;
        }

        // Try-acquire: the files are being replaced already when this lock is held elsewhere
        if (!_op.Wait(0)) return false;
        try
        {
            _record.NoteStaged(version, ClientTelemetry.UpdateTrigger.Staged, replaceable: false);
            // A true return cannot reach the caller, because HandOff exits the process; a false
            // return means shutdown began.
            return HandOff(staged, ClientTelemetry.UpdateTrigger.Staged, !launchedInBackground);
        }
        catch (Exception e)
        {
            _host.MarkExitAborted("update_apply_failed", e);
            ReportFailure(UpdateStage.Apply, ClientTelemetry.UpdateTrigger.Staged, version, e);
            return false;
        }
        finally
        {
            _op.Release();
        }
    }

    /// <summary>Install-on-quit: applies the staged update when the user closes the app through the tray Quit command.</summary>
    public void InstallStagedOnQuit()
    {
        // Shutdown runs before _op is taken, so no new beat or pass can compete for the lock.
        Shutdown(); // keep the background loop and the network subscription out of the exit path
        var feed = _feed;
        if (feed == null) return;

        // Acquire with a short bound: quitting must not hang behind an update step in flight.
        if (!_op.Wait(QuitLockWait))
        {
            _log.Update("update install on quit skipped: another update step is still in flight");
            return;
        }
        string? staged = null;
        try
        {
            var bundle = feed.Staged;
            if (bundle == null) return;

            staged = bundle.Version.ToString();
            _record.NoteStaged(staged, ClientTelemetry.UpdateTrigger.Quit, replaceable: false);
            _record.NoteHandoff(staged, ClientTelemetry.UpdateTrigger.Quit);
            CountAttemptOnce(staged);
            _log.Update("update install on quit version=" + staged + " trigger=quit relaunch=none");
            // Only schedules the install for after the process exits; it does not exit or
            // relaunch, unlike HandOff.
            feed.InstallOnExit(bundle);
        }
        catch (Exception e)
        {
            ReportFailure(UpdateStage.Apply, ClientTelemetry.UpdateTrigger.Quit, staged, e);
        }
        finally
        {
            _op.Release();
        }
    }
}
