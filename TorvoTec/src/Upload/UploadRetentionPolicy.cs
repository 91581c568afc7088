using TorvoTec.Sync;

namespace TorvoTec.Upload;

/// <summary>
/// How old a recording must be before it is purged from the backlog as too stale to be
/// worth uploading. Supplied by the account, with a fallback when the account supplies
/// nothing.
/// </summary>
public static class UploadRetentionPolicy
{
    /// <summary>The age purged when the account supplies nothing (and when it supplies
    /// garbage). One week.</summary>
    public const double FallbackHours = 7 * 24;

    /// <summary>Floor under the server's value, so a non-positive value cannot disable
    /// the purge.</summary>
    public const double MinHours = 1;

    /// <summary>Ceiling under the server's value. One week.</summary>
    public const double MaxHours = 7 * 24;

    /// <summary>
    /// The account's policy, or null when the account has supplied none.
    /// </summary>
    private static volatile PolicyState? _policy;

    /// <summary>
    /// Reads _policy exactly once. Swapping a single immutable record keeps the age consistent
    /// without a lock.
    /// </summary>
    public static TimeSpan BacklogPurgeAge => _policy?.Age ?? Fallback;

    /// <summary>
    /// Applies the server's value. <c>backlogPurgeHours</c> is optional on the wire.
    /// <c>null</c> restores the fallback so a later refresh that withholds the field cannot
    /// leave an old account's value in force. A non-finite value is treated as absent; any
    /// other value is CLAMPED into [1h, 168h], not rejected.
    /// </summary>
    public static void Apply(DesktopUploadPolicy? upload)
    {
        PolicyState? next = null;
        // A missing field, NaN and ±Infinity all fall back to one week. A value of 0.2 becomes 1h
        // and 500 becomes 168h.
        if (upload?.BacklogPurgeHours is { } hours && double.IsFinite(hours))
            next = new PolicyState(TimeSpan.FromHours(Math.Clamp(hours, MinHours, MaxHours)));

        // Assigned every time, so withholding the field restores the fallback.
        _policy = next;

        // Log distinct transitions only.
        var desc = next is null ? "absent" : $"hours={next.Age.TotalHours:F0}";
        // The description check and its update are not atomic, so concurrent Apply calls can log
        // the same transition twice or skip one. The policy value itself is unaffected.
        if (!string.Equals(_lastAppliedDescription, desc, StringComparison.Ordinal))
        {
            _lastAppliedDescription = desc;
            IxvetoLog.Upload(
                $"backlog purge policy applied {desc} " +
                $"(fallback {FallbackHours:F0}h, clamp [{MinHours:F0},{MaxHours:F0}]h)", "Apply");
        }
    }

    // Resets both fields together: _lastAppliedDescription must agree with _policy or the
    // next Apply log line lies.
    internal static void ResetForTest()
    {
        _policy = null;
        _lastAppliedDescription = "absent";
    }

    /// <summary>
    /// FallbackHours equals MaxHours, so an absent policy behaves the same as a server asking for
    /// the longest allowed age.
    /// </summary>
    private static readonly TimeSpan Fallback = TimeSpan.FromHours(FallbackHours);

    /// <summary>Last value logged by <see cref="Apply"/>, for distinct-transition
    /// logging only — never an input to the value itself.</summary>
    private static volatile string _lastAppliedDescription = "absent";

    /// <summary>The account's policy as ONE immutable value. An instance only exists once
    /// the account has supplied the optional field.</summary>
    private sealed record PolicyState(TimeSpan Age);
}
