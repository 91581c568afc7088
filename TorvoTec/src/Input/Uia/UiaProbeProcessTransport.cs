/*
 * Starts a copy of the running executable as a helper process. The helper gets the probe argument,
 * a new pipe name and this process's id, and must connect back to a current-user named pipe
 * server. TryStart waits for whichever comes first: the connection, the helper exiting, or the
 * timeout. On success the pipe and process are handed to a transport instance, and each
 * TryExchange call writes one encoded request frame and reads one response frame within a
 * caller-given budget. Failures come back as short reason strings instead of exceptions. Each
 * recorded spawn gets a matching exit record, either in TryStart's cleanup on failure or in
 * Dispose.
 */
using System.Diagnostics;
using System.IO.Pipes;
using TorvoTec.Diagnostics;

namespace TorvoTec.Input.Uia;

/// <summary>
/// Owns one <c>--uia-probe</c> helper process and the current-user pipe to it.
/// </summary>
internal sealed class UiaProbeProcessTransport : IUiaProbeTransport, IDisposable
{
    /// <summary>
    /// This value is passed as DOTNET_GCHeapHardLimit, which the runtime reads as hex, so 0x4000000
    /// caps the helper's GC heap at 67,108,864 bytes.
    /// </summary>
    private const string HeapHardLimitBytesHex = "0x4000000"; // 64 MB

    private readonly NamedPipeServerStream _pipe;
    private readonly Process _process;
    private int _disposed;

    private UiaProbeProcessTransport(NamedPipeServerStream pipe, Process process)
    {
        _pipe = pipe;
        _process = process;
        Pid = process.Id;
    }

    public int Pid { get; }

    internal static (IUiaProbeTransport? Transport, string Failure) TryStart(int connectTimeoutMs)
    {
        // The GUID "N" format gives 32 hex digits with no dashes, so each start attempt uses a
        // pipe name no earlier helper knows.
        var pipeName = $"{AppConfig.UiaProbePipeNamePrefix}{Guid.NewGuid():N}";
        NamedPipeServerStream? pipe = null;
        Process? process = null;
        CancellationTokenSource? exitWatch = null;
        try
        {
            pipe = LocalPipes.CreateCurrentUserServer(pipeName, PipeDirection.InOut);
            // `ProcessPath` keeps the helper on the same executable Ixveto is running as.
            var exe = Environment.ProcessPath
                      ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exe))
            {
                return (null, "no_exe_path");
            }

            var startInfo = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                ArgumentList = { "--uia-probe", pipeName, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            };
            // Only the child's environment gets this limit; this process's heap is unaffected.
            startInfo.Environment["DOTNET_GCHeapHardLimit"] = HeapHardLimitBytesHex;

            process = Process.Start(startInfo);
            if (process is null)
            {
                return (null, "start_returned_null");
            }
            // The exit matching this spawn is recorded in the finally block unless ownership
            // passes to a transport, in which case Dispose records it.
            UiaProbeRegistry.RecordSpawn(process.Id);

            var connect = pipe.WaitForConnectionAsync();
            exitWatch = new CancellationTokenSource();
            var exited = process.WaitForExitAsync(exitWatch.Token);
            // WaitAny returns -1 on timeout, 0 when the connect task finished (successfully or
            // faulted), and 1 when the helper exited first. For example, a helper that dies after
            // 200 ms under a 5000 ms budget yields 1 and the failure "exited_before_connect:" plus
            // its exit code.
            var first = Task.WaitAny([connect, exited], connectTimeoutMs);
            if (first < 0)
            {
                // Both tasks may still be running. Observe keeps a later fault, such as when the
                // pipe is disposed in finally, from surfacing as an unobserved task exception.
                Observe(connect);
                Observe(exited);
                return (null, "connect_timeout");
            }
            if (first == 1)
            {
                Observe(connect);
                var code = TryReadExitCode(process);
                return (null, $"exited_before_connect:{code}");
            }
            if (connect.IsFaulted)
            {
                Observe(exited);
                return (null, $"connect_faulted:{connect.Exception?.InnerException?.GetType().Name}");
            }

            // The exit watch is canceled below and nothing waits on it.
            Observe(exited);
            var transport = new UiaProbeProcessTransport(pipe, process);
            // Clearing the locals transfers ownership, so the finally block neither kills the
            // helper nor disposes the pipe on success.
            pipe = null;
            process = null;
            return (transport, "");
        }
        catch (Exception ex)
        {
            return (null, $"start_failed:{ex.GetType().Name}");
        }
        finally
        {
            // Runs on every path. Canceling the exit watch ends WaitForExitAsync, and any helper
            // still owned here is killed with its process tree.
            try
            {
                exitWatch?.Cancel();
                exitWatch?.Dispose();
            }
            catch
            {
            }
            if (process is not null)
            {
                TryKill(process);
                UiaProbeRegistry.RecordExit(process.Id);
                process.Dispose();
            }
            pipe?.Dispose();
        }
    }

    public bool TryExchange(in UiaProbeRequest request, int timeoutMs, out UiaProbeResponse response, out string failure)
    {
        response = default;
        // A zero or negative budget fails before anything is written to the pipe.
        if (timeoutMs <= 0)
        {
            failure = "no_budget";
            return false;
        }

        var payload = UiaProbeProtocol.EncodeRequest(request);
        var cancel = new CancellationTokenSource();
        var pending = ExchangeAsync(payload, cancel.Token);
        // On timeout the exchange task is left running and only asked to cancel, so the caller is
        // not blocked by a stuck helper.
        if (!TryWait(pending, timeoutMs))
        {
            // Abandon rather than block.
            try
            {
                cancel.Cancel();
            }
            catch
            {
            }
            failure = "timeout";
            return false;
        }

        cancel.Dispose();
        if (pending.IsFaulted || pending.IsCanceled)
        {
            // A faulted task reports its inner exception's type name. A canceled task has no
            // Exception, so it reports "canceled".
            failure = "io:" + (pending.Exception?.InnerException?.GetType().Name ?? "canceled");
            return false;
        }
        if (!UiaProbeProtocol.TryDecodeResponse(pending.Result, out response))
        {
            failure = "decode";
            return false;
        }
        // A decoded reply whose Seq differs from the request's is rejected rather than returned as
        // this request's answer.
        if (response.Seq != request.Seq)
        {
            failure = "seq_mismatch";
            return false;
        }

        failure = "";
        return true;
    }

    private async Task<byte[]> ExchangeAsync(byte[] payload, CancellationToken cancellationToken)
    {
        await UiaProbeProtocol.WriteFrameAsync(_pipe, payload, cancellationToken).ConfigureAwait(false);
        return await UiaProbeProtocol.ReadFrameAsync(_pipe, cancellationToken).ConfigureAwait(false);
    }

    public int? Terminate()
    {
        try
        {
            if (!_process.HasExited)
            {
                // Kills the helper and its children, then allows up to one second for exit. The
                // method returns null if the helper is still running or any step throws.
                _process.Kill(entireProcessTree: true);
            }
            _process.WaitForExit(1000);
            return _process.HasExited ? _process.ExitCode : null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first caller through, even under concurrent calls, so
        // RecordExit runs once. Disposing the Process object only releases the handle; Terminate
        // is what stops the helper.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _pipe.Dispose();
        }
        catch
        {
        }
        try
        {
            _process.Dispose();
        }
        catch
        {
        }
        UiaProbeRegistry.RecordExit(Pid);
    }

    private static string TryReadExitCode(Process process)
    {
        try
        {
            // The exit code is formatted as eight hex digits; for example, exit code 1 prints as
            // 0x00000001.
            return process.HasExited ? $"0x{process.ExitCode:x8}" : "-";
        }
        catch
        {
            return "-";
        }
    }

    /// <summary>
    /// Marks <paramref name="task"/> observed so a later fault is not reported
    /// as an unobserved exception.
    /// </summary>
    private static void Observe(Task task)
    {
        // A completed task's Exception is read at once. Otherwise a continuation reads it only if
        // the task later faults.
        if (task.IsCompleted)
        {
            _ = task.Exception;
        }
        else
        {
            _ = task.ContinueWith(
                static t => _ = t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }

    private static bool TryWait(Task task, int timeoutMs)
    {
        bool completed;
        try
        {
            // Wait throws AggregateException when the task faulted or was canceled. That still
            // counts as completed, and the caller inspects the task's state. If the wait times
            // out, a continuation observes any later fault.
            completed = task.Wait(timeoutMs);
        }
        catch (AggregateException)
        {
            return true;
        }
        if (!completed)
        {
            _ = task.ContinueWith(
                static t => _ = t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        return completed;
    }

    bool IUiaProbeTransport.TryExchange(in UiaProbeRequest request, int timeoutMs, out UiaProbeResponse response, out string failure)
        => TryExchange(request, timeoutMs, out response, out failure);
}
