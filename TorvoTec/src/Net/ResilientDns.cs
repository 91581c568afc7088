using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace TorvoTec.Net;

/// <summary>
/// The app's HTTP connect path. Hosts registered here are the platform's own; a handler from
/// <see cref="CreateHandler"/> connects to them through <see cref="DnsFallbackResolver"/> (local DNS,
/// then the last-good addresses, then DNS over HTTPS), and to every other host directly.
/// </summary>
internal static class ResilientDns
{
    private static readonly ConcurrentDictionary<string, byte> PlatformHosts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HttpClient DohClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly Lazy<DnsFallbackResolver> Resolver = new(() => new DnsFallbackResolver(
        new DnsLastGoodCache(), PlatformHosts.ContainsKey, ResolveAsync, ConnectAsync, ConnectUnresolvedAsync, DohFetchAsync));

    public static void RegisterEndpointHost(string host)
    {
        if (!string.IsNullOrWhiteSpace(host)) PlatformHosts.TryAdd(host, 0);
    }

    /// <summary>The object store behind a presigned URL is a platform host too.</summary>
    public static void RegisterPresignedAuthority(string presignedUrl)
    {
        if (Uri.TryCreate(presignedUrl, UriKind.Absolute, out var uri)) RegisterEndpointHost(uri.Host);
    }

    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        ConnectCallback = (context, ct) => Resolver.Value.GetConnectionAsync(context.DnsEndPoint.Host, context.DnsEndPoint.Port, ct),
        // Pooled connections are renewed, so a host that moved is looked up again.
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    internal static async ValueTask<IPAddress[]> ResolveAsync(string host, CancellationToken ct) =>
        await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);

    internal static ValueTask<Stream> ConnectAsync(IPAddress[] addresses, int port, CancellationToken ct) =>
        OpenAsync(socket => socket.ConnectAsync(addresses, port, ct));

    private static ValueTask<Stream> ConnectUnresolvedAsync(string host, int port, CancellationToken ct) =>
        OpenAsync(socket => socket.ConnectAsync(new DnsEndPoint(host, port), ct));

    /// <summary>A TCP stream over a socket the given connect opened; the socket is closed if it fails.</summary>
    private static async ValueTask<Stream> OpenAsync(Func<Socket, ValueTask> connect)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await connect(socket).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    internal static async ValueTask<string> DohFetchAsync(Uri query, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, query);
        request.Headers.TryAddWithoutValidation("Accept", "application/dns-json");
        using var response = await DohClient.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>The addresses each platform host last connected on, the one that worked first.</summary>
internal sealed class DnsLastGoodCache
{
    private const int MaxAddressesPerHost = 8;
    private readonly ConcurrentDictionary<string, IPAddress[]> _hosts = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<IPAddress> Get(string host) => _hosts.TryGetValue(host, out var addresses) ? addresses : [];

    /// <summary>The local resolver's answer, after a connect on it succeeded.</summary>
    public void Refresh(string host, IReadOnlyList<IPAddress> addresses) => _hosts[host] = Bounded(addresses);

    /// <summary>A DNS-over-HTTPS answer set, with the address that connected first.</summary>
    public void Refresh(string host, IReadOnlyList<IPAddress> answers, IPAddress connected) =>
        _hosts[host] = Bounded(answers.Prepend(connected));

    /// <summary>A cached address that connected moves to the front.</summary>
    public void Promote(string host, IPAddress ip) =>
        _hosts.AddOrUpdate(host, [ip], (_, old) => Bounded(old.Prepend(ip)));

    private static IPAddress[] Bounded(IEnumerable<IPAddress> addresses) => addresses.Distinct().Take(MaxAddressesPerHost).ToArray();
}

/// <summary>A DNS-over-HTTPS resolver: its name and a JSON-API query template, {0} the host.</summary>
internal sealed record DohResolverEndpoint(string Name, string QueryTemplate)
{
    public Uri QueryUri(string host) => new(string.Format(CultureInfo.InvariantCulture, QueryTemplate, Uri.EscapeDataString(host)));
}
