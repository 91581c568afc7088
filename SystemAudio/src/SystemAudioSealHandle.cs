namespace SystemAudio;

/// <summary>
/// Follows one segment's seal: one instance per seal, completed once with the segment's facts and the
/// published file. Its outcome reaches the failure latch once, however many paths report it.
/// </summary>
public sealed class SystemAudioSealHandle
{
    private readonly Func<SystemAudioFacts?> _timedOutFacts;
    private readonly ManualResetEventSlim _done = new(false);
    private volatile SystemAudioFacts? _facts;
    private int _completed;
    private int _outcomeRecorded;

    public SystemAudioSealHandle(Func<SystemAudioFacts?> timedOutFacts) => _timedOutFacts = timedOutFacts;

    /// <summary>The handle of a segment that was never opened: already complete, with no facts.</summary>
    public static SystemAudioSealHandle None { get; } = Completed();

    public bool IsCompleted => _done.IsSet;

    /// <summary>The sealed segment's facts; while the seal still runs, what a timed-out seal reports.</summary>
    public SystemAudioFacts? Facts => IsCompleted ? _facts : _timedOutFacts();

    /// <summary>The finalized file's path; null until the seal published one.</summary>
    public string? PublishedPath { get; private set; }

    /// <summary>The first completion wins; later ones are ignored.</summary>
    public void Complete(SystemAudioFacts? facts, string? publishedPath = null)
    {
        if (Interlocked.Exchange(ref _completed, 1) != 0) return;
        _facts = facts;
        PublishedPath = publishedPath;
        _done.Set();
    }

    /// <summary>Reports the segment's outcome to the failure latch, once per handle.</summary>
    public void RecordOutcome(bool succeeded, string? reason)
    {
        if (Interlocked.Exchange(ref _outcomeRecorded, 1) != 0) return;
        SystemAudioPolicy.RecordSegmentOutcome(succeeded, reason);
    }

    public bool Wait(TimeSpan timeout) => _done.Wait(timeout);

    private static SystemAudioSealHandle Completed()
    {
        var handle = new SystemAudioSealHandle(static () => null);
        handle.Complete(null);
        return handle;
    }
}
