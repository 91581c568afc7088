using System.Diagnostics;

namespace TorvoTec.Capture;

/// <summary>
/// How a capture session's access-denied hold resolved. Recovered resumes the
/// frame loop; Escalated surfaces attention; Cancelled is a clean teardown.
/// </summary>
internal enum CaptureDeniedHoldOutcome
{
    Recovered,
    Escalated,
    Cancelled,
}

internal readonly struct CaptureDeniedHoldResult
{
    private CaptureDeniedHoldResult(
        CaptureDeniedHoldOutcome outcome,
        CaptureAccessDeniedException? escalationException)
    {
        Outcome = outcome;
        EscalationException = escalationException;
    }

    public CaptureDeniedHoldOutcome Outcome { get; }

    public CaptureAccessDeniedException? EscalationException { get; }

    public static CaptureDeniedHoldResult Recovered() =>
        new(CaptureDeniedHoldOutcome.Recovered, null);

    public static CaptureDeniedHoldResult Escalated(CaptureAccessDeniedException exception) =>
        new(CaptureDeniedHoldOutcome.Escalated, exception);

    public static CaptureDeniedHoldResult Cancelled() =>
        new(CaptureDeniedHoldOutcome.Cancelled, null);
}

/// <summary>
/// The access-denied policy: mark the source unavailable, then poll a
/// duplication-only recreate every ~2s until the desktop image is readable
/// again, the cap lapses or the hold is cancelled. An unset cap resolves to
/// 45s; the effective cap never exceeds MaxCapSeconds.
/// </summary>
internal sealed class CaptureDeniedHold
{
    public const int PollDelayMs = 2000;
    public const int DefaultCapSeconds = 45;
    public const int MaxCapSeconds = 300;
    internal const string EscalationMessage =
        "Windows still denies DXGI desktop-image access after retry.";

    private static readonly TimeSpan PollDelay = TimeSpan.FromMilliseconds(PollDelayMs);

    private readonly int _displayIndex;
    private readonly Action _markSourceUnavailable;
    private readonly Action<int> _signalCaptureAccessDenied;
    private readonly Action _tryRecreateDuplicationOnly;
    private readonly Func<long> _qpcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;

    public CaptureDeniedHold(
        int displayIndex,
        int? configuredCapSeconds,
        Action markSourceUnavailable,
        Action<int> signalCaptureAccessDenied,
        Action tryRecreateDuplicationOnly)
        : this(
            displayIndex,
            configuredCapSeconds,
            markSourceUnavailable,
            signalCaptureAccessDenied,
            tryRecreateDuplicationOnly,
            Stopwatch.GetTimestamp,
            Task.Delay)
    {
    }

    internal CaptureDeniedHold(
        int displayIndex,
        int? configuredCapSeconds,
        Action markSourceUnavailable,
        Action<int> signalCaptureAccessDenied,
        Action tryRecreateDuplicationOnly,
        Func<long> qpcNow,
        Func<TimeSpan, CancellationToken, Task> delayAsync)
    {
        _displayIndex = displayIndex;
        CapSeconds = EffectiveCapSeconds(configuredCapSeconds);
        _markSourceUnavailable = markSourceUnavailable;
        _signalCaptureAccessDenied = signalCaptureAccessDenied;
        _tryRecreateDuplicationOnly = tryRecreateDuplicationOnly;
        _qpcNow = qpcNow;
        _delayAsync = delayAsync;
    }

    public int CapSeconds { get; }

    /// <summary>
    /// Unset resolves to the 45s default; the effective cap is clamped to
    /// 0..MaxCapSeconds.
    /// </summary>
    public static int EffectiveCapSeconds(int? configuredSeconds)
    {
        return Math.Clamp(configuredSeconds ?? DefaultCapSeconds, 0, MaxCapSeconds);
    }

    public async Task<CaptureDeniedHoldResult> RunAsync(
        int entryHResult,
        CancellationToken cancellationToken)
    {
        _markSourceUnavailable();
        _signalCaptureAccessDenied(entryHResult);
        IxvetoLog.Capture(
            $"capture_denied_hold state=enter display={_displayIndex} hr=0x{entryHResult:X8} " +
            $"remote_session={RemoteSessionProbe.LogValue}");
        long enterQpc = _qpcNow();
        int polls = 0;

        while (true)
        {
            try
            {
                await _delayAsync(PollDelay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                LogCancelled(enterQpc, polls);
                return CaptureDeniedHoldResult.Cancelled();
            }

            polls++;

            try
            {
                _tryRecreateDuplicationOnly();
            }
            catch (OperationCanceledException)
            {
                LogCancelled(enterQpc, polls);
                return CaptureDeniedHoldResult.Cancelled();
            }
            catch (Exception ex) when (CaptureAccessDeniedClassifier.IsAccessDenied(ex))
            {
                long heldMs = HeldMs(enterQpc);
                if (heldMs >= CapSeconds * 1000L)
                {
                    IxvetoLog.Capture(
                        $"capture_denied_hold state=exit outcome=escalated held_ms={heldMs} " +
                        $"polls={polls} display={_displayIndex}");
                    return CaptureDeniedHoldResult.Escalated(
                        new CaptureAccessDeniedException(EscalationMessage, ex));
                }

                continue;
            }
            catch (Exception ex)
            {
                IxvetoLog.Capture(
                    $"capture_denied_hold state=exit outcome=device_error held_ms={HeldMs(enterQpc)} " +
                    $"polls={polls} hr=0x{ex.HResult:X8} display={_displayIndex}");
                throw;
            }

            IxvetoLog.Capture(
                $"capture_denied_hold state=exit outcome=recovered held_ms={HeldMs(enterQpc)} " +
                $"polls={polls} display={_displayIndex}");
            return CaptureDeniedHoldResult.Recovered();
        }
    }

    private long HeldMs(long enterQpc)
    {
        return (long)((_qpcNow() - enterQpc) * 1000d / Stopwatch.Frequency);
    }

    private void LogCancelled(long enterQpc, int polls)
    {
        IxvetoLog.LocalOnly(
            "capture",
            $"capture_denied_hold state=exit outcome=cancelled held_ms={HeldMs(enterQpc)} " +
            $"polls={polls} display={_displayIndex}");
    }
}
