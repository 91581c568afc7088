/*
 * Contracts for the clock and the network send; Telemetry.Start uses the clock or transport the
 * host supplies, otherwise its own system defaults.
 */
using System;
using System.Threading;

namespace ClientTelemetry;

// ================================ interfaces ====================================

public interface ITelemetryClock
{
    /// <summary>Wall clock. May jump.</summary>
    DateTimeOffset UtcNow { get; }
    /// <summary>Process-session monotonic time.</summary>
    long MonoMs { get; }
}

public interface ITransport
{
    SendOutcome Send(Uri url, string bearer, ReadOnlyMemory<byte> body, CancellationToken ct);
}
