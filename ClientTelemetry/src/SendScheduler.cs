namespace ClientTelemetry;

/// <summary>
/// When the next send is permitted. Everything here is input to a test with a fake clock:
/// which side of a boundary a <em>sealed</em> batch counts against
/// (<c>telemetry.md</c> §15.4) is exactly the kind of rule that has to be provable rather
/// than argued from the code.
///
/// The algorithm is the one traffic shapers have always used: a short floor after each
/// send (no bursts at the limiter), a token bucket for the amount per budget window (§15.5), and
/// exponential backoff with full jitter on failure, where a given retry-after replaces the
/// jitter, bounded below and above (RFC 9110 §10.2.3). Nothing here is invented for telemetry.
/// </summary>
internal sealed class SendScheduler
{
    // --- starting points for controlled measurement; not universal truths (§5.2, §15.4) ---
    public const int BudgetCapacity = 8;

    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan SendFloor = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan BudgetWindow = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan BackoffBase = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan BackoffCap = TimeSpan.FromMinutes(30);
    // An upper bound, not a target: a header asking for more is read down to this,
    // so a wrong or malicious value cannot change the client's behaviour for a day.
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromHours(1);
    public static readonly TimeSpan DefaultThrottle = TimeSpan.FromSeconds(60);

    readonly Random _random;
    double _refillPerMs;

    long _tokensRefilledAtMono;
    long _startupUntilMono;
    long _floorUntilMono;
    long _retryAtMono;
    long _throttledUntilMono;

    int _failures;
    double _tokens = BudgetCapacity; // the device's own startup allowance, not a server promise

    public SendScheduler(long nowMono, TimeSpan uploadInterval, Random? random = null)
    {
        _random = random ?? Random.Shared;
        _tokensRefilledAtMono = nowMono;
        _startupUntilMono = nowMono + (long)StartupDelay.TotalMilliseconds;
        SetUploadInterval(uploadInterval);
    }

    /// <summary>
    /// Refill is four tokens per upload interval, never slower than the budget's own rate of
    /// <see cref="BudgetCapacity"/> per <see cref="BudgetWindow"/>. A zero interval is read as
    /// one millisecond, so the division stays sane.
    /// </summary>
    public void SetUploadInterval(TimeSpan uploadInterval)
    {
        // Example: a 300 s interval gives 4/300000 tokens per ms, one token every 75 s; the floor
        // of 8 per 30 min is one every 225 s, so the interval wins.
        _refillPerMs = Math.Max(BudgetCapacity / BudgetWindow.TotalMilliseconds,
                                4.0 / Math.Max(1, uploadInterval.TotalMilliseconds));
    }

    public bool CanSend(long nowMono)
    {
        Refill(nowMono);
        // The small tolerance lets a refill that lands a hair below 1.0 through floating-point
        // rounding still count as a full token.
        return nowMono >= GateMono() && _tokens >= 1 - 1e-9;
    }

    /// <summary>
    /// Earliest instant a send could be permitted, ignoring data availability. Used only to
    /// bound the consumer's sleep — see <see cref="Pipeline.NextDueMono"/>.
    /// </summary>
    public long NextOpportunityMono(long nowMono)
    {
        Refill(nowMono);
        var due = GateMono();
        if (_tokens < 1)
            due = Math.Max(due, nowMono + (long)((1 - _tokens) / _refillPerMs)); // ms of refill to reach one token; clock-error slack is on the caller's side
        return Math.Max(due, nowMono);
    }

    public bool CanDrain(long nowMono) => nowMono >= _throttledUntilMono;

    /// <summary>
    /// Lets an error batch skip what remains of the startup delay; the floor, backoff and
    /// throttle still apply.
    /// </summary>
    public void Expedite(long nowMono) => _startupUntilMono = Math.Min(_startupUntilMono, nowMono);

    /// <summary>A complete HTTP answer of any kind. One occurrence is one request (§15.4).</summary>
    public void OnResponse(long nowMono)
    {
        Charge(nowMono);
        _failures = 0;
    }

    /// <summary>
    /// Network error or 5xx. Exponential with full jitter; a given retry-after replaces it,
    /// bounded by the floor and <see cref="MaxRetryAfter"/> (§5.3).
    /// </summary>
    public void OnFailure(long nowMono, TimeSpan? retryAfter)
    {
        Charge(nowMono);
        _failures++;

        var backoff = retryAfter is { } ra
            ? Clamp(ra, SendFloor, MaxRetryAfter)
            : FullJitter(_failures);
        _retryAtMono = nowMono + (long)backoff.TotalMilliseconds;
    }

    /// <summary>429. One Retry-After for all of it (§5.4, RFC 9110 §15.4.17).</summary>
    public void OnThrottled(long nowMono, TimeSpan? retryAfter)
    {
        Charge(nowMono);
        // Same ceiling as the 503 path: a configured cap must not be quietly stretched here.
        var wait = Clamp(retryAfter ?? DefaultThrottle, DefaultThrottle, MaxRetryAfter);
        _throttledUntilMono = nowMono + (long)wait.TotalMilliseconds;
    }

    /// <summary>No token: no request happened, and the batch stays (§5.2, §16.2).</summary>
    public void OnNoToken(long nowMono)
    {
        // No Charge: no request was made, so neither a token nor the floor is consumed, but the
        // streak still grows.
        _failures++;
        // Unlike OnFailure, the wait is never under the 20 s floor, even when the jitter draws
        // near zero.
        _retryAtMono = nowMono + (long)Math.Max(FullJitter(_failures).TotalMilliseconds,
                                                SendFloor.TotalMilliseconds);
    }

    /// <summary>
    /// The account changed: its failure streak and retry wait start from zero. The floor,
    /// the throttle and the token budget stay, since they describe this install's traffic.
    /// Nothing is reset when the value is unchanged: the same account refreshing its
    /// token is the common case and must not undo a genuine streak of failures.
    /// </summary>
    public void OnIdentity()
    {
        _failures = 0;
        // Zero clears the retry gate; startup, floor and throttle still bound GateMono.
        _retryAtMono = 0;
    }

    /// <summary>
    /// Sending needs every gate open, so the latest of the four wins.
    /// </summary>
    long GateMono() => Math.Max(Math.Max(_startupUntilMono, _floorUntilMono),
                                Math.Max(_retryAtMono, _throttledUntilMono));

    void Charge(long nowMono)
    {
        _tokens -= 1;
        _floorUntilMono = nowMono + (long)SendFloor.TotalMilliseconds;
    }

    TimeSpan FullJitter(int failures)
    {
        // AWS full jitter: uniform in [0, min(cap, base * 2^n)].
        var ceiling = Math.Min(BackoffCap.TotalMilliseconds,
                               BackoffBase.TotalMilliseconds * Math.Pow(2, failures));
        return TimeSpan.FromMilliseconds(_random.NextDouble() * ceiling);
    }

    void Refill(long nowMono)
    {
        var elapsed = nowMono - _tokensRefilledAtMono;
        // A clock that stands still or goes back adds nothing and leaves the reference point
        // unchanged.
        if (elapsed <= 0) return;
        // Example: 0 tokens and 600000 ms elapsed at 1/75000 per ms gives 8, the cap; more time
        // adds nothing.
        _tokens = Math.Min(BudgetCapacity, _tokens + elapsed * _refillPerMs);
        _tokensRefilledAtMono = nowMono;
    }

    static TimeSpan Clamp(TimeSpan v, TimeSpan min, TimeSpan max) => v < min ? min : v > max ? max : v;
}
