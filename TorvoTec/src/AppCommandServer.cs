/*
 * Receives commands from another process over a named pipe and passes them to the callback given
 * to the constructor. The listener reads one text line per connection, replies "ok", and then runs
 * the callback. The static sender connects to the same pipe name, writes one line and waits for
 * that reply, retrying if it fails. Start launches the loop without awaiting it, and Dispose
 * cancels the shared token to end it. In a run of listen errors, only the first is logged in full;
 * the rest are counted and reported once a client connects again.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using ClientTelemetry;

namespace TorvoTec;

internal sealed class AppCommandServer : IDisposable
{
    public const string ShowSettingsCommand = "show-settings";
    public const string QuitCommand = "quit";

    private readonly Action<string> _handleCommand;
    private readonly CancellationTokenSource _cts = new();
    private bool _listenErrorLogged;
    private long _suppressedListenErrors;

    public AppCommandServer(Action<string> handleCommand)
    {
        _handleCommand = handleCommand;
    }

    public void Start()
    {
        // The task is discarded, so the loop must handle its own failures. Each call starts
        // another loop.
        _ = ListenLoopAsync(_cts.Token);
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each iteration creates a new server instance and disposes it at the end, so
                // every connection carries exactly one command exchange.
                using var server = LocalPipes.CreateCurrentUserServer(AppConfig.AppCommandPipeName, PipeDirection.InOut);

                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // A connection succeeded after failures. Log how many errors were suppressed and
                // reset both fields, so the next failure is logged in full again.
                if (_listenErrorLogged)
                {
                    IxvetoLog.App($"App command server accepting again suppressed_listen_errors={_suppressedListenErrors}");
                    _listenErrorLogged = false;
                    _suppressedListenErrors = 0;
                }

                using var reader = new StreamReader(server, Encoding.UTF8);
                var command = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                // A blank line gets no "ok". The sender then reads no acknowledgement and retries.
                if (string.IsNullOrWhiteSpace(command)) continue;

                using var writer = new StreamWriter(server, Encoding.UTF8) { AutoFlush = true };
                // The acknowledgement is sent before the callback runs. The sender returns without
                // waiting for the command to be handled and never sees a callback exception.
                await writer.WriteLineAsync("ok").ConfigureAwait(false);

                IxvetoLog.LocalOnly("app", $"App command received: {command}");
                // An exception thrown here goes to the general catch below, like a pipe error.
                _handleCommand(command);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Example: three failures in a row log the first one and leave the counter at 2.
                if (!_listenErrorLogged)
                {
                    _listenErrorLogged = true;
                    IxvetoLog.App($"App command server error: {ex}");
                }
                else
                {
                    _suppressedListenErrors++;
                }
                try
                {
                    // The one-second pause keeps repeated pipe-creation failures from spinning in
                    // a tight loop. Cancellation during the pause also ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    public static void SendCommandToRunningInstance(string command)
    {
        // Blocks the calling thread. In the worst case, 8 attempts each wait up to 1 s to connect
        // and 2 s for the reply, plus seven 250 ms sleeps, about 25.75 s in all.
        const int maxAttempts = 8;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", AppConfig.AppCommandPipeName, PipeDirection.InOut);
                client.Connect(timeout: 1_000);
                using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
                using var reader = new StreamReader(client, Encoding.UTF8);
                writer.WriteLine(command);

                var ackTask = reader.ReadLineAsync();
                // The read has no timeout of its own, so a bounded wait keeps a listener that
                // never replies from hanging this thread.
                if (!ackTask.Wait(TimeSpan.FromMilliseconds(2_000)))
                {
                    throw new TimeoutException("Timed out waiting for app command acknowledgement.");
                }
                var ack = ackTask.Result;
                if (string.Equals(ack, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    IxvetoLog.LocalOnly("app", $"App command forwarded: {command}");
                    return;
                }
                throw new IOException($"Unexpected app command acknowledgement: {ack ?? "<none>"}");
            }
            catch (Exception ex)
            {
                IxvetoLog.LocalOnly("app", $"App command forward attempt {attempt}/{maxAttempts} failed: {ex.Message}");
                if (attempt < maxAttempts)
                {
                    Thread.Sleep(250);
                    continue;
                }
            }
        }
        // Reached only after every attempt failed, since success returns from inside the loop.
        IxvetoLog.App($"App command forward failed after {maxAttempts} attempts: {command}");
        Telemetry.Emit(Ev.UiCommandForwardFailed(maxAttempts, command));
        Telemetry.FlushToDisk();
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
