using System.Threading.Channels;

namespace ClientTelemetry;

/// <summary>
/// The single dedicated thread. Ticks the pipeline, sends when due. After a
/// tick it parks on WaitToReadAsync instead of sleeping, so a record arriving
/// mid-sleep is processed now rather than at the next fixed tick.
/// </summary>
internal sealed class Writer
{
    /// <summary>
    /// The wait is clamped to between 50 ms and 5 s: a past-due time cannot spin the loop, and a
    /// far-off one cannot stall it.
    /// </summary>
    private static readonly TimeSpan MinWait = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(5);

    private readonly ChannelReader<TelemetryEvent> _intake;
    private readonly Pipeline _pipeline;
    private readonly ITelemetryClock _clock;
    private readonly Action<string>? _log;
    private readonly CancellationTokenSource _stop = new();
    private Thread? _thread;

    public Writer(ChannelReader<TelemetryEvent> intake, Pipeline pipeline,
        ITelemetryClock clock, Action<string>? log)
    {
        _intake = intake;
        _pipeline = pipeline;
        _clock = clock;
        _log = log;
    }

    public void Start()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "telemetry",
            Priority = ThreadPriority.BelowNormal,
        };
        _thread.Start();
    }

    public void Stop()
    {
        _stop.Cancel();
        // The join is bounded at two seconds; the thread is a background thread, so it does not
        // hold the process open.
        _thread?.Join(TimeSpan.FromSeconds(2));
    }

    private void Run()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                _pipeline.Tick(ct);
                var wait = TimeSpan.FromMilliseconds(
                    Math.Clamp(_pipeline.NextDueMono() - _clock.MonoMs, (long)MinWait.TotalMilliseconds, (long)MaxWait.TotalMilliseconds));
                // Wakes when a record is readable or the wait runs out, whichever comes first.
                _intake.WaitToReadAsync(ct).AsTask().Wait(wait, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (AggregateException e) when (e.InnerExceptions.All(x => x is OperationCanceledException))
            {
                break;
            }
            catch (Exception e)
            {
                // Log and keep going; the thread must not die.
                _log?.Invoke($"telemetry writer fault: {e.GetType().Name}: {e.Message}");
                // The pause keeps a fault that repeats every tick from spinning and flooding the
                // log.
                Thread.Sleep(1000);
            }
        }
        // Runs after the loop ends on cancellation, so events still pending are written to disk.
        _pipeline.FlushToDisk();
    }
}
