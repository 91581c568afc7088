using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Text.Json;

using TorvoTec;

using ClientTelemetry;

namespace TorvoTec.Net;

/// <summary>Resolves Ixveto platform control-plane hosts through encrypted DNS when the local resolver
/// fails expected DNS failures.</summary>
internal sealed class DnsFallbackResolver
{
    /// <summary>
    /// Caps the per-host health table; a host seen after 64 entries gets no health record, so its
    /// rescue and exhaustion lines are never emitted.
    /// </summary>
    internal const int MaxTrackedTelemetryHosts = 64;
    internal static readonly TimeSpan DefaultFallbackConnectTimeout = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan DefaultDohQueryTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// One window shared by the degraded, recovered and exhausted lines, each with its own
    /// timestamp, so each kind logs at most once per host every ten minutes.
    /// </summary>
    internal static readonly TimeSpan RemoteDnsLineMinInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Addressed by IP literal so the DoH query itself never depends on the local resolver that has
    /// just failed.
    /// </summary>
    internal static readonly DohResolverEndpoint[] DohResolvers =
    {
        new("1.1.1.1", "https://1.1.1.1/dns-query?name={0}&type=A"),
        new("8.8.8.8", "https://8.8.8.8/resolve?name={0}&type=A")
    };

    // Per-host DNS health for telemetry edges.
    private sealed class HostDnsHealth
    {
        /// <summary>
        /// Set by a rescue or an exhaustion and cleared only by a later local-DNS success, so a
        /// recovery line follows only an earlier failure.
        /// </summary>
        public bool Degraded;
        public long? LastDegradedLineAtMs;
        public long SuppressedRescues;
        public long? LastRecoveredLineAtMs;
        public long SuppressedRecoveries;
        public long? LastExhaustedLineAtMs;
        public long SuppressedFailures;
    }

    private readonly DnsLastGoodCache _cache;
    private readonly Func<string, bool> _isPlatformHost;
    private readonly Func<string, CancellationToken, ValueTask<IPAddress[]>> _resolveHost;
    private readonly Func<IPAddress[], int, CancellationToken, ValueTask<Stream>> _connect;
    private readonly Func<string, int, CancellationToken, ValueTask<Stream>> _connectUnresolved;
    private readonly Func<Uri, CancellationToken, ValueTask<string>> _dohFetch;
    private readonly TimeSpan _fallbackConnectTimeout;
    private readonly TimeSpan _dohQueryTimeout;
    private readonly object _healthLock = new();
    private readonly Dictionary<string, HostDnsHealth> _hostHealth = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The delegates carry all network I/O, so the fallback order and the rate limiting can be
    /// driven with fake resolvers, connectors and clocks.
    /// </summary>
    internal DnsFallbackResolver(
        DnsLastGoodCache cache,
        Func<string, bool> isPlatformHost,
        Func<string, CancellationToken, ValueTask<IPAddress[]>> resolveHost,
        Func<IPAddress[], int, CancellationToken, ValueTask<Stream>> connect,
        Func<string, int, CancellationToken, ValueTask<Stream>> connectUnresolved,
        Func<Uri, CancellationToken, ValueTask<string>> dohFetch,
        TimeSpan? fallbackConnectTimeout = null,
        TimeSpan? dohQueryTimeout = null)
    {
        _cache = cache;
        _isPlatformHost = isPlatformHost;
        _resolveHost = resolveHost;
        _connect = connect;
        _connectUnresolved = connectUnresolved;
        _dohFetch = dohFetch;
        _fallbackConnectTimeout = fallbackConnectTimeout ?? DefaultFallbackConnectTimeout;
        _dohQueryTimeout = dohQueryTimeout ?? DefaultDohQueryTimeout;
    }

    public async ValueTask<Stream> GetConnectionAsync(string host, int port, CancellationToken ct)
    {
        // Non-platform hosts and literal IPs keep the existing path: a socket connect alone cannot
        // prove Ixveto DNS is failing, and unrelated apps must not trigger Ixveto-specific event flood.
        if (IPAddress.TryParse(host, out _) || !_isPlatformHost(host))
        {
            return await _connectUnresolved(host, port, ct).ConfigureAwait(false);
        }

        // Captured rather than thrown, so that after the cache and DoH attempts fail the caller
        // gets the original local-DNS error with its stack trace.
        ExceptionDispatchInfo? resolutionFailure = null;
        var addresses = Array.Empty<IPAddress>();
        try
        {
            addresses = await _resolveHost(host, ct).ConfigureAwait(false);
            // An empty or null answer is treated as a host-not-found failure, so it goes through
            // the same fallback path as a resolver exception.
            if (addresses == null || addresses.Length == 0)
            {
                resolutionFailure = ExceptionDispatchInfo.Capture(
                    new SocketException((int)SocketError.HostNotFound));
            }
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation must surface as-is, not be mistaken for a DNS failure and start
            // the fallback.
            throw;
        }
        catch (Exception ex)
        {
            resolutionFailure = ExceptionDispatchInfo.Capture(ex);
        }

        if (resolutionFailure == null)
        {
            // Recovery is noted before connecting, so a host whose name resolves again is cleared
            // even if the connect then fails.
            var recovered = NoteRecovered(host, Environment.TickCount64);
            if (recovered != null)
            {
                IxvetoLog.App(recovered);
                Count.DnsFallback(DnsEvent.Recovered, 1);
            }
            // The cache is refreshed only after a connect succeeds, so a connect exception leaves
            // the last-good addresses untouched.
            var stream = await _connect(addresses, port, ct).ConfigureAwait(false);
            _cache.Refresh(host, addresses);
            return stream;
        }

        var cached = _cache.Get(host);
        // At most three cached addresses, each bounded by the fallback connect timeout, so a stale
        // cache costs about 15 s at the 5 s default before DoH is tried.
        foreach (var ip in cached.Take(3))
        {
            var stream = await TryConnectBoundedAsync(ip, port, ct).ConfigureAwait(false);
            if (stream != null)
            {
                _cache.Promote(host, ip);
                IxvetoLog.LocalOnly("app", $"dns fallback connected host={host} path=cache ip={ip}");
                var rescued = NoteRescue(host, "cache", resolutionFailure!.SourceException.GetType().Name,
                                         Environment.TickCount64);
                if (rescued != null)
                {
                    IxvetoLog.App(rescued);
                    Count.DnsFallback(DnsEvent.Rescued, 1);
                }
                return stream;
            }
        }

        // Resolvers are tried in array order; a resolver that fails or times out is skipped and
        // the next one is tried.
        foreach (var resolver in DohResolvers)
        {
            List<IPAddress> answers;
            try
            {
                using var dohCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each resolver gets its own 3 s budget, linked to the caller token so an outer
                // cancel still stops the query.
                dohCts.CancelAfter(_dohQueryTimeout);
                var json = await _dohFetch(resolver.QueryUri(host), dohCts.Token).ConfigureAwait(false);
                answers = ParseDohAnswers(json);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                continue;
            }

            foreach (var ip in answers)
            {
                var stream = await TryConnectBoundedAsync(ip, port, ct).ConfigureAwait(false);
                if (stream != null)
                {
                    // Stores the full DoH answer set and marks the address that connected.
                    _cache.Refresh(host, answers, ip);
                    IxvetoLog.LocalOnly("app", $"dns fallback connected host={host} path=doh resolver={resolver.Name} ip={ip}");
                    var rescued = NoteRescue(host, "doh", resolutionFailure!.SourceException.GetType().Name,
                                             Environment.TickCount64);
                    if (rescued != null)
                    {
                        IxvetoLog.App(rescued);
                        Count.DnsFallback(DnsEvent.Rescued, 1);
                    }
                    return stream;
                }
            }
        }

        var resolutionException = resolutionFailure!.SourceException;
        IxvetoLog.LocalOnly("app", $"dns fallback exhausted host={host} cached_ips={cached.Count} error={resolutionException.GetType().Name}: {resolutionException.Message}");
        var exhausted = NoteExhausted(host, cached.Count, resolutionException.GetType().Name,
                                       Environment.TickCount64);
        if (exhausted != null)
        {
            IxvetoLog.App(exhausted);
            Count.DnsFallback(DnsEvent.Exhausted, 1);
            // A host that resolves via neither the local resolver nor the DoH resolvers is a
            // connection edge worth one retrospective trace.
            Telemetry.Emit(Ev.DnsFallbackExhausted(TelemetryMap.EndpointFor(host),
                resolutionException.GetType().Name + ": " + resolutionException.Message));
        }
        // Rethrows the original local-DNS exception; the throw below only satisfies flow analysis,
        // because Throw never returns.
        resolutionFailure!.Throw();
        throw resolutionException;
    }

    private async ValueTask<Stream?> TryConnectBoundedAsync(IPAddress ip, int port, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_fallbackConnectTimeout);
        try
        {
            return await _connect(new[] { ip }, port, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A local-DNS failure this request rescued through the cache or a DoH resolver: mark
    /// the host degraded and log the onset, rate-limited like the remote reports. Returns null when
    /// the line was suppressed by the rate limit.</summary>
    internal string? NoteRescue(string host, string path, string errorType, long nowMs)
    {
        lock (_healthLock)
        {
            var health = GetOrAddHealthLocked(host);
            if (health == null)
                return null;
            health.Degraded = true;
            // Degraded is set even when the line is suppressed, so a later local success still
            // reports recovery.
            if (health.LastDegradedLineAtMs is long at
                && nowMs - at < (long)RemoteDnsLineMinInterval.TotalMilliseconds)
            {
                health.SuppressedRescues++;
                return null;
            }
            // The count carries how many rescues were hidden since the last logged line, for
            // example 4 when four rescues fell inside the window.
            var line = $"dns fallback degraded host={host} path={path} error={errorType} " +
                       $"suppressed_rescues={health.SuppressedRescues}";
            health.LastDegradedLineAtMs = nowMs;
            health.SuppressedRescues = 0;
            return line;
        }
    }

    /// <summary>A local-DNS success on a host that had been degraded: clear the flag and log the
    /// recovery, rate-limited like the rescue line.</summary>
    internal string? NoteRecovered(string host, long nowMs)
    {
        lock (_healthLock)
        {
            // Untracked hosts and hosts that were never degraded produce nothing, so routine
            // successes stay silent.
            if (!_hostHealth.TryGetValue(host, out var health) || !health.Degraded)
                return null;
            health.Degraded = false;
            if (health.LastRecoveredLineAtMs is long at
                && nowMs - at < (long)RemoteDnsLineMinInterval.TotalMilliseconds)
            {
                health.SuppressedRecoveries++;
                return null;
            }
            var line = $"dns fallback recovered host={host} " +
                       $"suppressed_recoveries={health.SuppressedRecoveries}";
            health.LastRecoveredLineAtMs = nowMs;
            health.SuppressedRecoveries = 0;
            return line;
        }
    }

    // Local DNS, the cache and every DoH resolver failed: mark the host degraded and log the
    // exhaustion, rate-limited. Returns null when the line was suppressed.
    internal string? NoteExhausted(string host, int cachedIps, string errorType, long nowMs)
    {
        lock (_healthLock)
        {
            var health = GetOrAddHealthLocked(host);
            if (health == null)
                return null;
            health.Degraded = true;
            if (health.LastExhaustedLineAtMs is long at
                && nowMs - at < (long)RemoteDnsLineMinInterval.TotalMilliseconds)
            {
                health.SuppressedFailures++;
                return null;
            }

            var line = $"dns fallback exhausted host={host} cached_ips={cachedIps} " +
                       $"error={errorType} suppressed_failures={health.SuppressedFailures}";
            health.LastExhaustedLineAtMs = nowMs;
            health.SuppressedFailures = 0;
            return line;
        }
    }

    /// <summary>
    /// Caller must hold _healthLock. Returns null once 64 hosts are tracked, and the callers then
    /// drop the line.
    /// </summary>
    private HostDnsHealth? GetOrAddHealthLocked(string host)
    {
        if (_hostHealth.TryGetValue(host, out var existing))
            return existing;
        if (_hostHealth.Count >= MaxTrackedTelemetryHosts)
            return null;
        var health = new HostDnsHealth();
        _hostHealth[host] = health;
        return health;
    }

    // Positive A-record answers from one DoH JSON response: only Status == 0 answers that
    // parse as IPv4 addresses (never a reposted name or AAAA answer), order-preserving and
    // deduplicated.
    internal static List<IPAddress> ParseDohAnswers(string json)
    {
        var answers = new List<IPAddress>();
        try
        {
            // Only JsonException is caught; an out-of-range number in Status or type would make
            // GetInt32 throw past this method, and the caller then skips that resolver.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return answers;
            if (!root.TryGetProperty("Status", out var statusEl) ||
                statusEl.ValueKind != JsonValueKind.Number || statusEl.GetInt32() != 0)
                return answers;
            if (!root.TryGetProperty("Answer", out var arr) ||
                arr.ValueKind != JsonValueKind.Array)
                return answers;
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Type 1 is the A record, so CNAME entries in the chain are skipped.
                if (!item.TryGetProperty("type", out var typeEl) ||
                    typeEl.ValueKind != JsonValueKind.Number || typeEl.GetInt32() != 1)
                    continue;
                if (!item.TryGetProperty("data", out var dataEl) ||
                    dataEl.ValueKind != JsonValueKind.String)
                    continue;
                // The IPv4 check repeats the type filter in case a record with type 1 carries
                // non-IPv4 data; Contains removes duplicates without changing the resolver's
                // order.
                if (IPAddress.TryParse(dataEl.GetString(), out var ip) &&
                    ip.AddressFamily == AddressFamily.InterNetwork &&
                    !answers.Contains(ip))
                    answers.Add(ip);
            }
        }
        catch (JsonException)
        {
            // Malformed answer: contribute nothing, avoid losing the whole fallback pass.
        }
        return answers;
    }
}
