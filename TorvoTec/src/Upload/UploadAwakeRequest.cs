/*
 * Keeps the system awake during uploads by holding a Windows system-required power request.
 * Acquire lazily creates a request handle and sets the request, and Release clears it. The handle
 * is then kept for later Acquire and Release cycles. Every state change happens under one lock,
 * and each log line is built inside the lock but written after the lock is released. The first
 * failure after a new handle goes to the upload log, and later failures go only to the local log.
 */
using System.Runtime.InteropServices;

namespace TorvoTec.Upload;

internal sealed class UploadAwakeRequest
{
    /// <summary>
    /// These values match the Windows power request type for system-required, context version 0 and
    /// the simple-string reason flag.
    /// </summary>
    private const int PowerRequestSystemRequired = 1;
    private const uint PowerRequestContextVersion = 0;
    private const uint PowerRequestContextSimpleString = 0x00000001;
    private readonly object _sync = new();
    private Microsoft.Win32.SafeHandles.SafeFileHandle? _handle;
    /// <summary>
    /// Tracks whether the request is in force, so repeated Acquire calls do not stack and a Release
    /// without an Acquire does nothing.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Picks which log a failure goes to, and is reset only when a new handle is created.
    /// </summary>
    private bool _unavailableLogged;
    private string? _unavailableMessage;

    public void Acquire(string detail)
    {
        PendingLog? log = null;
        lock (_sync)
        {
            if (_active) return;
            var handle = EnsureHandle();
            if (handle is null)
            {
                log = TakeUnavailableLog();
            }
            else if (!PowerSetRequest(handle, PowerRequestSystemRequired))
            {
                // GetLastWin32Error gives a meaningful code because the import sets SetLastError.
                // It is read inside the lock, directly after the failing call.
                SetUnavailable($"PowerSetRequest failed win32={Marshal.GetLastWin32Error()}");
                log = TakeUnavailableLog();
            }
            else
            {
                _active = true;
                log = new PendingLog(
                    $"Upload awake request acquired detail={detail}",
                    LocalOnly: false);
            }
        }
        // Written outside the lock, so logging never runs while _sync is held.
        Log(log);
    }

    public void Release(string reason)
    {
        PendingLog? log = null;
        lock (_sync)
        {
            if (!_active || _handle is null || _handle.IsInvalid) return;
            // If clearing fails, _active stays true, so a later Release tries to clear the request
            // again.
            if (!PowerClearRequest(_handle, PowerRequestSystemRequired))
            {
                SetUnavailable($"PowerClearRequest failed win32={Marshal.GetLastWin32Error()}");
                log = TakeUnavailableLog();
            }
            else
            {
                _active = false;
                log = new PendingLog(
                    $"Upload awake request released reason={reason}",
                    LocalOnly: false);
            }
        }
        Log(log);
    }

    private Microsoft.Win32.SafeHandles.SafeFileHandle? EnsureHandle()
    {
        if (_handle is not null && !_handle.IsInvalid) return _handle;
        var context = new ReasonContext
        {
            Version = PowerRequestContextVersion,
            Flags = PowerRequestContextSimpleString,
            SimpleReasonString = "Ixveto is uploading queued recording segments",
        };
        // A failed create leaves _handle as it was and returns null, so the next Acquire tries to
        // create a handle again.
        var created = PowerCreateRequest(ref context);
        if (created.IsInvalid)
        {
            SetUnavailable($"PowerCreateRequest failed win32={Marshal.GetLastWin32Error()}");
            created.Dispose();
            return null;
        }
        _handle = created;
        _unavailableLogged = false;
        return _handle;
    }

    private void SetUnavailable(string message)
    {
        _unavailableMessage = message;
    }

    private PendingLog? TakeUnavailableLog()
    {
        if (_unavailableMessage is null) return null;
        var message = $"Upload awake request unavailable: {_unavailableMessage}";
        _unavailableMessage = null;
        // Once one failure has reached the upload log, later failures go only to the local log
        // until a handle is created again.
        if (_unavailableLogged) return new PendingLog(message, LocalOnly: true);
        _unavailableLogged = true;
        return new PendingLog(message, LocalOnly: false);
    }

    private static void Log(PendingLog? log)
    {
        if (log is null) return;
        if (log.Value.LocalOnly) IxvetoLog.LocalOnly("upload", log.Value.Message);
        else IxvetoLog.Upload(log.Value.Message);
    }

    /// <summary>
    /// Sequential Unicode layout places the string as a wide-character pointer after the two uint
    /// fields, matching the native reason context with the simple-string flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    private readonly record struct PendingLog(string Message, bool LocalOnly);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle PowerCreateRequest(
        ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(
        Microsoft.Win32.SafeHandles.SafeFileHandle powerRequest, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(
        Microsoft.Win32.SafeHandles.SafeFileHandle powerRequest, int requestType);
}
