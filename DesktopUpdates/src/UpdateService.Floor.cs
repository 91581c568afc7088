namespace DesktopUpdates;

// The version floor's reactions: falling below it ends recording and drives an urgent pass;
// rising back above it lifts the below-floor state.
public sealed partial class UpdateService
{
    private void OnFloorHeard(bool began)
    {
        if (began)
        {
            // Canceled under _sync, so the moment wait sees the floor's urgency whether its slot
            // was published before or after.
            lock (_sync) _momentWait?.Cancel(); // a queued moment wait ends: the floor makes the install urgent
            RaiseChanged();
            _ = EnterBelowFloorAsync();
        }
        // Runs for every floor report, not only when falling below, so a repeat report while
        // already below still makes a pass happen.
        EnsureLatestAsync(ClientTelemetry.UpdateTrigger.Required, true);
    }

    private async Task EnterBelowFloorAsync()
    {
        try
        {
            await _host.EnterBelowFloorAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log.Update("update required: ending recording failed: " + _log.ExceptionSummary(e));
        }
    }

    private void OnFloorCleared()
    {
        // Reset when rising back above the floor, so the first nothing-to-install after a later
        // fall reports again.
        lock (_sync) _nothingToInstallReported = false;
        _host.ExitBelowFloor();
        RaiseChanged();
    }
}
