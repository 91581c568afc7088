using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Security.Credentials;

namespace TorvoTec.Auth;

/// <summary>One device re-registration at a time: callers that arrive while one runs share its answer.</summary>
internal sealed class ReregistrationGate
{
    private readonly object _sync = new();
    private Task<bool>? _running;

    public Task<bool> RunAsync(string code, Func<Task<bool>> run, CancellationToken ct)
    {
        Task<bool> task;
        lock (_sync)
        {
            if (_running is { IsCompleted: false })
                IxvetoLog.Auth($"device-check: re-registration trigger={code} joins the one running");
            else
                _running = Task.Run(run);
            task = _running;
        }
        return task.WaitAsync(ct);
    }
}

/// <summary>
/// The signed-in session in the Windows credential vault: one credential per resource, the session
/// JSON as its password.
/// </summary>
internal static class CredentialStore
{
    private const int ElementNotFound = unchecked((int)0x80070490);

    public static string? Load(string resource)
    {
        try
        {
            var credential = new PasswordVault().FindAllByResource(resource).FirstOrDefault();
            if (credential is null) return null;
            credential.RetrievePassword();
            return credential.Password;
        }
        catch (COMException ex) when (ex.HResult == ElementNotFound)
        {
            return null;
        }
    }

    public static void Save(string resource, string key, string json)
    {
        Delete(resource);
        new PasswordVault().Add(new PasswordCredential(resource, key, json));
    }

    public static void Delete(string resource)
    {
        try
        {
            var vault = new PasswordVault();
            foreach (var credential in vault.FindAllByResource(resource)) vault.Remove(credential);
        }
        catch (COMException ex) when (ex.HResult == ElementNotFound)
        {
        }
    }
}

/// <summary>
/// The browser's OAuth redirect over HTTP on the loopback interface: it answers the first request
/// for the redirect path with a short page and hands over the full callback URL. Port 0 takes a free
/// port, which <see cref="RedirectUrl"/> then names.
/// </summary>
internal sealed class LoopbackOAuthCallbackServer : IDisposable
{
    private readonly Uri _redirect;
    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource<string> _callback = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TcpListener? _listener;

    public LoopbackOAuthCallbackServer(string redirectUrl)
    {
        _redirect = new Uri(redirectUrl);
        if (_redirect.Scheme != Uri.UriSchemeHttp || !_redirect.IsLoopback)
            throw new ArgumentException("the loopback redirect must be an http URL on the loopback interface", nameof(redirectUrl));
    }

    public string RedirectUrl => new UriBuilder(_redirect) { Port = (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? _redirect.Port }.Uri.ToString();

    public void Start()
    {
        var address = IPAddress.TryParse(_redirect.Host, out var ip) ? ip : IPAddress.Loopback;
        _listener = new TcpListener(address, _redirect.Port);
        _listener.Start();
        _ = AcceptAsync(_listener, _cts.Token);
    }

    public Task<string> WaitForCallbackAsync(CancellationToken ct) => _callback.Task.WaitAsync(ct);

    private async Task AcceptAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_callback.Task.IsCompleted)
        {
            try
            {
                using var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                // "GET /auth/callback?code=... HTTP/1.1"; the headers that follow are not needed.
                var parts = (await reader.ReadLineAsync(ct).ConfigureAwait(false))?.Split(' ');
                var target = parts is { Length: 3 } && parts[0] == "GET" ? parts[1] : null;
                var ours = target is not null && target.Split('?')[0] == _redirect.AbsolutePath;
                var page = ours ? "<html><body>Signed in. You can close this window.</body></html>" : "Not found";
                var reply = $"HTTP/1.1 {(ours ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\n" +
                            $"Content-Length: {Encoding.UTF8.GetByteCount(page)}\r\nConnection: close\r\n\r\n{page}";
                await stream.WriteAsync(Encoding.UTF8.GetBytes(reply), ct).ConfigureAwait(false);
                if (ours) _callback.TrySetResult(new Uri(new Uri(RedirectUrl), target).ToString());
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or SocketException)
            {
                // A browser that drops the connection does not end the wait.
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener?.Stop();
        _callback.TrySetCanceled();
    }
}
