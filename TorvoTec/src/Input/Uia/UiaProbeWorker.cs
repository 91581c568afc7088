using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using TorvoTec.Diagnostics;

namespace TorvoTec.Input.Uia;

/// <summary>
/// The <c>--uia-probe</c> helper process.
///
/// <para>It serves one request at a time over a current-user named pipe until
/// the pipe closes, then exits. Its window is hidden by the parent and any
/// fault dialog is suppressed, because nothing waits on this process.</para>
/// </summary>
internal static class UiaProbeWorker
{
    internal const string Argument = "--uia-probe";
    private const int ConnectTimeoutMs = 15000;
    /// <summary>
    /// Win32 SetErrorMode flags: fail critical errors without prompting, and show no fault box.
    /// </summary>
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoGpFaultErrorBox = 0x0002;

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint mode);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    internal static bool IsProbeLaunch(string[] args)
        => args.Length >= 2 && string.Equals(args[0], Argument, StringComparison.Ordinal);

    /// <summary>
    /// Blocks until the pipe closes. The parent terminates this process if it
    /// needs it gone sooner.
    /// </summary>
    internal static void Run(string[] args)
    {
        var pipeName = args[1];
        // The host's pid lets the helper reap itself if the host is killed by
        // anything that cannot run cleanup code.
        int parentPid = args.Length >= 3 && int.TryParse(args[2], out var pid) ? pid : 0;

        // A fault in the helper must not surface a dialog. Nothing reads a
        // dialog and nothing else waits on the process.
        SuppressCrashUi();
        StartParentReaper(parentPid);

        // A foreground thread keeps the process alive until Serve returns, whatever state the
        // launching thread is in.
        var thread = new Thread(() => Serve(pipeName))
        {
            IsBackground = false,
            Name = "IxvetoUiaProbe",
        };
        // The helper has no message pump, so it stays on the COM MTA.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        thread.Join();
    }

    private static void SuppressCrashUi()
    {
        try
        {
            SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Exits the whole helper when the host that spawned it exits, however it
    /// exits. The pipe alone would leave the helper blocked in
    /// <c>ReadFrame</c> when the host is killed.
    /// </summary>
    private static void StartParentReaper(int parentPid)
    {
        if (parentPid <= 0)
        {
            return;
        }
        var reaper = new Thread(() =>
        {
            try
            {
                if (parentPid > 0)
                {
                    using var parent = Process.GetProcessById(parentPid);
                    parent.WaitForExit();
                }
            }
            catch
            {
                // Parent already gone, or this is not ours to wait on.
            }
            try
            {
                // Kills the whole process rather than returning. Serve may be blocked in a read or
                // inside a provider call that never ends.
                Process.GetCurrentProcess().Kill();
            }
            catch
            {
            }
        })
        {
            // Background so it never holds the process open once Serve has finished normally.
            IsBackground = true,
            Name = "IxvetoUiaProbeReaper",
        };
        reaper.Start();
    }

    private static void Serve(string pipeName)
    {
        long served = 0;
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            // With no connection within 15 s, Connect throws. The catch below logs it and the
            // helper exits.
            pipe.Connect(ConnectTimeoutMs);
            IxvetoLog.LocalOnly("uia-probe", $"uia probe helper connected pipe={pipeName} pid={Environment.ProcessId}");

            while (true)
            {
                // Requests are served strictly in order, one at a time. The host waits for each
                // reply before it writes again.
                var frame = UiaProbeProtocol.ReadFrame(pipe);
                if (frame is null)
                {
                    break; // The host closed the pipe: normal shutdown.
                }
                if (!UiaProbeProtocol.TryDecodeRequest(frame, out var request))
                {
                    // One bad frame ends the channel.
                    IxvetoLog.LocalOnly("uia-probe", "uia probe helper received an undecodable frame; exiting");
                    break;
                }

                var response = Execute(request);
                UiaProbeProtocol.WriteFrame(pipe, UiaProbeProtocol.EncodeResponse(response));
                served++;
            }
            IxvetoLog.LocalOnly("uia-probe", $"uia probe helper channel ended served={served}");
        }
        catch (Exception exception)
        {
            IxvetoLog.LocalOnly("uia-probe", $"uia probe helper stopped served={served}: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// One probe. The provider wait (the slow part) happens here, in the
    /// helper. If the request names a target window that is no longer in the
    /// foreground, the probe is dropped before the focused element is read.
    /// </summary>
    private static UiaProbeResponse Execute(in UiaProbeRequest request)
    {
        // A TargetWindow of 0 skips the foreground check. Any other value must match exactly, and
        // it is compared as a 64-bit handle.
        if (request.TargetWindow != 0 && GetForegroundWindow().ToInt64() != request.TargetWindow)
        {
            return new(request.Seq, UiaProbeStatus.TargetChanged, false, null);
        }

        try
        {
            var element = System.Windows.Automation.AutomationElement.FocusedElement;
            if (element is null)
            {
                return new(request.Seq, UiaProbeStatus.NoFocusedElement, false, null);
            }

            var secure = false;
            if ((request.Reads & UiaProbeReads.SecureField) != 0)
            {
                secure = IsSecureElement(element);
            }

            string? selectedText = null;
            if ((request.Reads & UiaProbeReads.TextSelection) != 0)
            {
                selectedText = ReadSelectedText(element);
            }

            return new(request.Seq, UiaProbeStatus.Ok, secure, selectedText);
        }
        catch
        {
            // Every reply carries the request's Seq, even a failure, so the host can match it.
            return new(request.Seq, UiaProbeStatus.ProviderError, false, null);
        }
    }

    private static bool IsSecureElement(System.Windows.Automation.AutomationElement element)
    {
        try
        {
            // The second argument makes a provider that does not support the property return null
            // rather than a not-supported sentinel. Only a boxed true counts as secure.
            var value = element.GetCurrentPropertyValue(System.Windows.Automation.AutomationElement.IsPasswordProperty, true);
            return value is true;
        }
        catch
        {
            return false;
        }
    }

    private static string? ReadSelectedText(System.Windows.Automation.AutomationElement element)
    {
        if (!element.TryGetCurrentPattern(System.Windows.Automation.TextPattern.Pattern, out var pattern))
        {
            return null;
        }
        var textPattern = (System.Windows.Automation.TextPattern)pattern;
        if (textPattern.SupportedTextSelection == System.Windows.Automation.SupportedTextSelection.None)
        {
            return null;
        }
        var selection = textPattern.GetSelection();
        if (selection.Length == 0)
        {
            return null;
        }
        // Only the first selected range is read, capped at 500 characters. An empty result becomes
        // null, the same as having no selection.
        var text = selection[0].GetText(500);
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
