using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32;

namespace TorvoTec.Auth;

/// <summary>
/// Receives sign-in callback URLs from other app instances over a current-user named pipe, and
/// falls back to a pending file when no one is waiting or the pipe is unreachable.
/// </summary>
public sealed class OAuthCallbackServer : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly object _pendingLock = new();
    private TaskCompletionSource<string>? _pending;
    private string? _lastDeliveredUrl;
    private DateTimeOffset _lastDeliveredAt;
    private static readonly TimeSpan PendingCallbackMaxAge = TimeSpan.FromMinutes(5);
    private static readonly string PendingCallbackDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName,
        "auth");
    private static readonly string PendingCallbackPath = Path.Combine(PendingCallbackDir, "pending-oauth-callback.txt");

    /// <summary>
    /// Counts listen failures in a row so only the first error in a streak is logged in full, and
    /// the recovery log reports how many were suppressed.
    /// </summary>
    private int _consecutiveListenFailures;

    public bool IsUrlSchemeRegistered { get; internal set; }

    public void Start()
    {
        _ = ListenLoopAsync(_cts.Token);
    }

    /// <summary>
    /// Each pass accepts one connection and reads one line, then disposes the server and creates a
    /// new one, so a bad client cannot stall later callbacks.
    /// </summary>
    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var server = LocalPipes.CreateCurrentUserServer(
                    AppConfig.OAuthCallbackPipeName,
                    PipeDirection.In);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // A count of 1 means only the first error happened and it was already logged, so
                // there is nothing suppressed to report.
                if (_consecutiveListenFailures > 1)
                {
                    Log($"callback-server: listen loop recovered; suppressed_count={_consecutiveListenFailures - 1}");
                }
                _consecutiveListenFailures = 0;

                using var reader = new StreamReader(server, Encoding.UTF8);
                var url = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (url is not null)
                {
                    Log($"callback-server: received callback over pipe: {DescribeForLog(url)}");
                    CompleteOrPersistCallback(url);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                if (_consecutiveListenFailures++ == 0)
                {
                    Log($"callback-server: listen loop error: {ex}");
                }
                try
                {
                    // The one-second pause keeps a pipe that fails on every attempt from spinning
                    // the loop.
                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Each call replaces any earlier waiter, so only the latest sign-in attempt receives a
    /// callback.
    /// </summary>
    public Task<string> WaitForCallbackAsync(CancellationToken ct)
    {
        Log("callback-server: waiting for next callback");
        // Clears the file before the wait starts, so a callback left from an earlier attempt
        // cannot complete this one.
        ClearPendingCallbackFile();
        var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pendingLock)
        {
            _pending = pending;
        }
        ct.Register(() => pending.TrySetCanceled(ct));
        // Polls the pending file as well as the pipe, because a forwarding instance writes the
        // file before it tries the pipe.
        _ = PollPendingCallbackFileAsync(pending, DateTimeOffset.UtcNow, ct);
        // Clears _pending only if it still points to this waiter, so a newer waiter set in the
        // meantime is kept.
        _ = pending.Task.ContinueWith(_ =>
        {
            lock (_pendingLock)
            {
                if (ReferenceEquals(_pending, pending))
                {
                    _pending = null;
                }
            }
        }, TaskScheduler.Default);
        return pending.Task;
    }

    public static void ForwardCallbackToRunningInstance(string url)
    {
        // Writes the file first, so the callback survives even if every pipe attempt fails.
        PersistPendingCallback(url);
        // Retry up to 3×1s: a second launch can race the already-running instance's own
        // protocol-handler launch, both hitting a momentarily-busy pipe.
        const int forwardAttempts = 3;
        for (var attempt = 1; attempt <= forwardAttempts; attempt++)
        {
            try
            {
                Log($"callback-server: forwarding callback (attempt {attempt}/{forwardAttempts}): {DescribeForLog(url)}");
                using var client = new NamedPipeClientStream(".", AppConfig.OAuthCallbackPipeName, PipeDirection.Out);
                client.Connect(timeout: 10000);
                using var writer = new StreamWriter(client, Encoding.UTF8)
                {
                    AutoFlush = true
                };
                writer.WriteLine(url);
                Log("callback-server: callback forwarded successfully");
                return;
            }
            catch (Exception ex)
            {
                Log($"callback-server: forward attempt {attempt}/{forwardAttempts} failed: {ex.Message}");
                if (attempt < forwardAttempts)
                {
                    Thread.Sleep(1000);
                }
            }
        }
        Log("callback-server: all forward attempts failed; callback left in pending file");
    }

    public static bool IsAuthCallbackUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, AppConfig.AuthCallbackScheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "auth-callback", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(ExtractCode(url));
    }

    internal static string DescribeForLog(string callbackUrl)
    {
        var queryStart = callbackUrl.IndexOf('?');
        var raw = queryStart < 0 ? callbackUrl : callbackUrl[..queryStart];
        // Drops the query, where the code travels, and caps the result at 120 characters so logs
        // never hold the secret.
        return raw.Length > 120 ? raw[..120] : raw;
    }

    internal static string? ExtractCode(string callbackUrl)
    {
        var queryStart = callbackUrl.IndexOf('?');
        if (queryStart < 0)
        {
            return null;
        }
        // Returns the first "code" parameter, and skips pairs that have no '='.
        foreach (var param in callbackUrl[(queryStart + 1)..].Split('&'))
        {
            var eq = param.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }
            var key = Uri.UnescapeDataString(param[..eq]);
            var value = Uri.UnescapeDataString(param[(eq + 1)..]);
            switch (key)
            {
                case "code":
                    return value;
            }
        }
        return null;
    }

    private void CompleteOrPersistCallback(string url)
    {
        // The same URL can come in through both the pipe and the file. Repeats within five minutes
        // of delivery are dropped.
        if (IsRecentlyDelivered(url))
        {
            Log("callback-server: duplicate callback ignored");
            return;
        }
        TaskCompletionSource<string>? pending;
        lock (_pendingLock)
        {
            pending = _pending;
        }
        if (pending is not null)
        {
            // TrySetResult fails if the waiter was cancelled or already completed. In that case
            // the file is not cleared and nothing is marked delivered.
            if (pending.TrySetResult(url))
            {
                MarkDelivered(url);
                ClearPendingCallbackFile();
            }
            else
            {
                Log("callback-server: callback ignored because wait task already completed");
            }
            return;
        }
        // No one is waiting, so the callback is saved for a WaitForCallbackAsync call that starts
        // within the next second.
        PersistPendingCallback(url);
    }

    private async Task PollPendingCallbackFileAsync(
        TaskCompletionSource<string> pending,
        DateTimeOffset waitStartedAt,
        CancellationToken ct)
    {
        var readFailureLogged = false;
        while (!ct.IsCancellationRequested && !pending.Task.IsCompleted)
        {
            if (TryReadPendingCallback(waitStartedAt, out var url, ref readFailureLogged))
            {
                if (pending.TrySetResult(url))
                {
                    MarkDelivered(url);
                    ClearPendingCallbackFile();
                }
                break;
            }
            try
            {
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static void PersistPendingCallback(string url)
    {
        try
        {
            Directory.CreateDirectory(PendingCallbackDir);
            // Writes to a temp file named by process ID, then moves it into place, so a reader
            // never sees a half-written file and two writers don't clash.
            var tempPath = Path.Combine(
                PendingCallbackDir,
                $"pending-oauth-callback.{Environment.ProcessId}.tmp");
            // Line 1 holds the save time in Unix milliseconds and line 2 holds the URL.
            // TryReadPendingCallback expects this layout.
            var content = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}\n{url}";
            File.WriteAllText(tempPath, content, Encoding.UTF8);
            File.Move(tempPath, PendingCallbackPath, overwrite: true);
            Log("callback-server: callback persisted for running instance");
        }
        catch (Exception ex)
        {
            Log($"callback-server: failed to persist callback: {ex.Message}");
        }
    }

    private static bool TryReadPendingCallback(DateTimeOffset waitStartedAt, out string url, ref bool readFailureLogged)
    {
        url = "";
        try
        {
            if (!File.Exists(PendingCallbackPath))
            {
                return false;
            }
            var lines = File.ReadAllLines(PendingCallbackPath, Encoding.UTF8);
            if (lines.Length < 2 || !long.TryParse(lines[0], out var ticks) || string.IsNullOrWhiteSpace(lines[1]))
            {
                Log("callback-server: pending callback file malformed; discarded");
                ClearPendingCallbackFile();
                return false;
            }
            var savedAt = DateTimeOffset.FromUnixTimeMilliseconds(ticks);
            // Accepts a file saved up to 1 s before the wait began, to allow for a race at
            // startup, and rejects anything older than five minutes. For example, a wait starting
            // at 10:00:00.000 accepts a file saved at 09:59:59.500.
            if (savedAt < waitStartedAt.AddSeconds(-1) || DateTimeOffset.UtcNow - savedAt > PendingCallbackMaxAge)
            {
                Log("callback-server: stale pending callback discarded");
                ClearPendingCallbackFile();
                return false;
            }
            url = lines[1];
            Log($"callback-server: received callback from pending file: {DescribeForLog(url)}");
            return true;
        }
        catch (IOException)
        {
            // An IOException usually means a writer is moving the file right now, so the next 200
            // ms poll tries again without logging.
            return false;
        }
        catch (Exception ex)
        {
            if (!readFailureLogged)
            {
                readFailureLogged = true;
                Log($"callback-server: failed to read pending callback: {ex.Message}");
            }
            return false;
        }
    }

    private static void ClearPendingCallbackFile()
    {
        try
        {
            if (File.Exists(PendingCallbackPath))
            {
                File.Delete(PendingCallbackPath);
            }
        }
        catch (Exception ex)
        {
            Log($"callback-server: failed to clear pending callback: {ex.Message}");
        }
    }

    private bool IsRecentlyDelivered(string url)
    {
        return string.Equals(_lastDeliveredUrl, url, StringComparison.Ordinal)
            && DateTimeOffset.UtcNow - _lastDeliveredAt < PendingCallbackMaxAge;
    }

    private void MarkDelivered(string url)
    {
        _lastDeliveredUrl = url;
        _lastDeliveredAt = DateTimeOffset.UtcNow;
    }

    public static bool RegisterUrlScheme()
    {
        try
        {
            var exe = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
            Log($"callback-server: registering protocol handler to {exe}");
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{AppConfig.AuthCallbackScheme}");
            key.SetValue("", $"URL:{AppConfig.LocalAppName} Protocol");
            key.SetValue("URL Protocol", "");
            using var shellKey = key.CreateSubKey(@"shell\open\command");
            // "%1" is replaced by the launched URL, and "--auth-callback" tells the new process to
            // forward it.
            shellKey.SetValue("", $"\"{exe}\" --auth-callback \"%1\"");
            return true;
        }
        catch (Exception ex)
        {
            Log($"callback-server: protocol registration failed: {ex}");
            return false;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    static void Log(string message, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string filePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0) => IxvetoLog.Auth(message, memberName, filePath, lineNumber);
}
