namespace ClientTelemetry;

// Moved from Enums.cs, which is otherwise the lesser copy of WireEnums.cs and stays out of the build.
public enum SendStatus { Accepted, Retry, Throttled, Rejected }
public enum Kind { Wide, Signal, Counters }

/// <summary>
/// Explicit values are part of the wire vocabulary and must not be renumbered.
/// </summary>
public enum Severity { Debug = 5, Info = 9, Warn = 13, Error = 17, Fatal = 21 }

/// <summary>
/// Member order matters: Records compares gates numerically, so any new gate must be placed by how
/// verbose it is.
/// </summary>
public enum Gate
{
    /// <summary>Lifecycle, uploads, crashes, schema violations.</summary>
    Required,
    /// <summary>Everything useful on the dashboard.</summary>
    Standard,
    /// <summary>Expanded diagnostics; bounded.</summary>
    Verbose
}
