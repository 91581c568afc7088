using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TorvoTec.Upload;

/// <summary>
/// Schedules one delayed retry per key, logs the first scheduling of each key once, and
/// cancels every pending retry on <see cref="Stop"/>.
/// </summary>
internal sealed class UploadRetryScheduler : IDisposable
{
    /// <summary>
    /// _scheduled holds keys with a retry in flight. _scheduleLogged holds keys already logged, and
    /// it outlives each retry until Forget or Stop clears it.
    /// </summary>
    private readonly Func<bool> _canTrigger;
    private readonly Action _trigger;
    private CancellationTokenSource? _cts;
    private readonly ConcurrentDictionary<string, byte> _scheduled = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _scheduleLogged = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lifecycleLock = new();

    /// <param name="canTrigger">Read once the delay has elapsed.</param>
    /// <param name="trigger">What "do the next thing" means is the caller's business.</param>
    public UploadRetryScheduler(Func<bool> canTrigger, Action trigger)
    {
        _canTrigger = canTrigger;
        _trigger = trigger;
    }

    public void Start()
    {
        lock (_lifecycleLock)
            _cts ??= new CancellationTokenSource();
    }

    public void Stop()
    {
        CancellationTokenSource? previous;
        lock (_lifecycleLock)
        {
            previous = _cts;
            _cts = null;
        }

        try { previous?.Cancel(); }
        catch { /* retry tasks are best-effort; UI teardown must not fail */ }
        previous?.Dispose();
        // The dictionaries are cleared after cancelling. A cancelled task's finally may still
        // remove a key that was scheduled again after a later Start.
        _scheduled.Clear();
        _scheduleLogged.Clear();
    }

    /// <summary>
    /// Lets the next call to <see cref="Schedule"/> for this key actually schedule, and log
    /// again.
    /// </summary>
    public void Forget(string key)
    {
        _scheduled.TryRemove(key, out _);
        _scheduleLogged.TryRemove(key, out _);
    }

    public void Schedule(string key, TimeSpan delay, string logPrefix)
    {
        CancellationTokenSource? scheduler;
        lock (_lifecycleLock)
            scheduler = _cts;

        // A second Schedule call for a key whose retry is still pending is dropped, even if it
        // asks for a shorter delay. Before Start, or after Stop, nothing is scheduled.
        if (scheduler is null || !_scheduled.TryAdd(key, 0)) return;
        var token = scheduler.Token;

        // Stop()'s cancellation reaches a Task.Delay that is already in flight.
        _ = Task.Run(async () =>
        {
            try
            {
                if (_scheduleLogged.TryAdd(key, 0))
                    Log($"{logPrefix} scheduled in {delay.TotalSeconds:F0}s");
                await Task.Delay(delay, token).ConfigureAwait(false);
                // The cancellation check is repeated because Stop can land between the end of the
                // delay and this line.
                if (!token.IsCancellationRequested && _canTrigger())
                    _trigger();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Stop() was called.
            }
            catch (Exception ex)
            {
                Log("Retry scheduler error for " + key + ": " + ex.Message);
            }
            finally
            {
                // Removing the key in finally lets the same key be scheduled again once this run
                // finishes, whatever the outcome.
                _scheduled.TryRemove(key, out _);
            }
        });
    }

    private static void Log(string msg, [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0) =>
        IxvetoLog.Upload(msg, memberName, filePath, lineNumber);

    public void Dispose() => Stop();
}
