namespace TorvoTec.Input;

using Microsoft.Win32;
using System;
using System.Threading;
using System.Timers;

/// <summary>
/// Watches a Windows capability privacy consent store and reports whether
/// usage is currently active. The probe is best-effort and must not depend
/// on an elevated process token.
/// </summary>
internal abstract class CapabilityUsageMonitor : IDisposable
{
    private readonly string _capabilityName;
    private readonly string _eventType;
    private readonly int _pollIntervalMs;
    private IEventSink? _eventSink;
    private System.Timers.Timer? _pollTimer;
    private bool? _lastActive;
    private int _pollInProgress;
    // Throttle key for the consent-store read failure: 1 once logged.
    private int _consentReadFailureLogged;
    // Throttle key for consent-key-absent branch: true once logged.
    private bool _consentKeyAbsentLogged;

    public Action<bool>? ActiveChanged { get; set; }

    public bool IsActive => _lastActive ?? false;

    protected CapabilityUsageMonitor(string capabilityName, string eventType, int pollIntervalMs)
    {
        _capabilityName = capabilityName;
        _eventType = eventType;
        // A floor of 100 ms keeps a zero or negative configured interval from creating a busy
        // timer.
        _pollIntervalMs = Math.Max(100, pollIntervalMs);
    }

    public void SetEventSink(IEventSink sink)
    {
        Volatile.Write(ref _eventSink, sink);
    }

    public void Start()
    {
        _pollTimer = new System.Timers.Timer(_pollIntervalMs);
        // Timer ticks run on pool threads and can overlap with the first Poll below, hence the
        // reentrancy gate in Poll.
        _pollTimer.Elapsed += (_, _) => Poll();
        _pollTimer.Start();
        // Polls once right away so the first state is known without waiting one interval.
        Poll();
    }

    private void Poll()
    {
        // A tick that arrives while a poll is still running is dropped rather than queued.
        if (Interlocked.Exchange(ref _pollInProgress, 1) != 0) return;

        try
        {
            var active = IsCapabilityActive(_capabilityName);
            // The first poll always reports, because _lastActive starts null; after that only
            // state flips are reported.
            if (_lastActive == active) return;

            _lastActive = active;
            // A failing subscriber is logged and does not stop the event-sink record below.
            try { ActiveChanged?.Invoke(active); }
            catch (Exception ex) { IxvetoLog.SystemEvent($"{_eventType} ActiveChanged failed: {ex}"); }

            var now = (long)TorvoTec.RecorderCore.Clock.RecordingClock.Shared.NowMs();
            var detail = new { type = _eventType, active, timestamp = now };
            // The sink may be attached after Start; polls before that only update the state.
            Volatile.Read(ref _eventSink)?.Log(detail, now);
        }
        catch (Exception ex)
        {
            IxvetoLog.SystemEvent($"{_eventType} poll failed: {ex}");
        }
        finally
        {
            Interlocked.Exchange(ref _pollInProgress, 0);
        }
    }

    private bool IsCapabilityActive(string capabilityName)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + capabilityName);
            // A missing key reads as inactive and is logged once per instance.
            if (key == null)
            {
                if (!_consentKeyAbsentLogged)
                {
                    _consentKeyAbsentLogged = true;
                    IxvetoLog.LocalOnly("system", _eventType + " consent store key absent; capability detection reports inactive");
                }
                return false;
            }

            // The lower bound is computed once per poll and passed down through the whole
            // child-key walk.
            return HasActiveUsage(key, MinLiveUsageStartFileTime());
        }
        catch (Exception ex)
        {
            // Log the first failure with the exception type so an empty capture header explains
            // itself; repeat failures stay silent to avoid flooding the log on recurring faults.
            if (Interlocked.Exchange(ref _consentReadFailureLogged, 1) == 0)
            {
                IxvetoLog.SystemEvent($"{_eventType} consent store read failed: {ex.GetType().Name}: {ex.Message}");
            }
            return false;
        }
    }

    // LastUsedTimeStart can go stale when the shell or audio host dies without clearing it;
    // a claim older than the start of this boot cannot be live.
    private static long MinLiveUsageStartFileTime() =>
        DateTime.UtcNow.ToFileTimeUtc()
        - Environment.TickCount64 * 10000L
        - 150000000L; // 15 s clock-rate slack

    private static bool HasActiveUsage(RegistryKey key, long minLiveStartFileTime)
    {
        // Usage is live when a start exists after boot and either there is no stop or the start is
        // later than the stop. Both values must be readable.
        if (TryReadTimestamp(key, "LastUsedTimeStart", out var start) &&
            TryReadTimestamp(key, "LastUsedTimeStop", out var stop) &&
            start >= minLiveStartFileTime &&
            (stop == 0 || start > stop))
        {
            return true;
        }

        // The recursion goes through all child keys; the first live entry at any depth ends the
        // search.
        foreach (var childName in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(childName);
            if (child != null && HasActiveUsage(child, minLiveStartFileTime)) return true;
        }

        return false;
    }

    private static bool TryReadTimestamp(RegistryKey key, string valueName, out long value)
    {
        value = 0;
        switch (key.GetValue(valueName))
        {
            case long l:
                value = l;
                return true;
            case int i:
                value = i;
                return true;
            // Binary values are read as little-endian FILETIME from the first 8 bytes, and shorter
            // blobs are ignored.
            case byte[] bytes when bytes.Length >= 8:
                value = BitConverter.ToInt64(bytes, 0);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Stopping the timer does not wait for a poll already in progress, so ActiveChanged can still
    /// fire once after Dispose.
    /// </summary>
    public void Dispose()
    {
        _pollTimer?.Stop();
        _pollTimer?.Dispose();
        _pollTimer = null;
    }
}
