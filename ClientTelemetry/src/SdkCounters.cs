namespace ClientTelemetry;

internal static class SdkCounters
{
    /// <summary>
    /// The single loss counter. Reasons: channel (queue full), quota (event/bytes/daily caps), rejected (backend
    /// refused a malformed batch). There is deliberately no separate invalid-event counter: what the client sent
    /// was well-formed, and what the backend refused is "rejected".
    /// </summary>
    public const string Dropped = "telemetry_dropped";
    /// <summary>
    /// Reason labels used with the Dropped counter.
    /// </summary>
    public const string DropChannel = "channel";
    public const string DropQuota = "quota";
    public const string DropRejected = "rejected";

    public const string VerboseLinesSent = "verbose_lines_sent";
}
