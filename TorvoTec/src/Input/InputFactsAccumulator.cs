/*
 * Collects per-segment input statistics. Hook callbacks bump atomic event counters and tally
 * nonzero extra-info tags. Raw-input packets record up to six distinct device handles per segment,
 * each described once through HID queries and kept in a bounded handle cache. SnapshotAndReset
 * drains all of this into an InputFactsSnapshot and zeroes it for the next segment. Counters use
 * Interlocked, while the tag table, device list and cache share one lock; _lastSegmentHandle is
 * also read without the lock as a fast path.
 */
using DeviceIdentity;
using TorvoTec.Input.Touchpad;

namespace TorvoTec.Input;

/// <summary>Counters and device/tag facts recorded by the segment-owned RawInput window;
/// event-rate counters atomic.</summary>
internal sealed class InputFactsAccumulator
{
    public const int MaxExtraInfoTags = 4;
    public const int MaxDevices = 6;
    /// <summary>
    /// Once 16 distinct tags are stored, new tags are ignored but existing ones keep counting, so
    /// the top four are chosen only among the first 16 seen.
    /// </summary>
    private const int MaxTrackedTags = 16;
    /// <summary>
    /// On reaching 32 entries, the whole cache is cleared before the new handle is inserted.
    /// </summary>
    private const int MaxCachedHandles = 32;
    private const int MaxDeviceNameChars = 48;

    private readonly object _sync = new();
    private readonly Dictionary<ulong, long> _extraInfo = new();
    /// <summary>
    /// A null value records a failed Describe, so that handle is not queried again. This cache
    /// outlives snapshots, unlike _segmentDevices.
    /// </summary>
    private readonly Dictionary<nint, InputDeviceFact?> _deviceCache = new();
    private List<nint> _segmentDevices = new(MaxDevices);

    private long _events;
    private long _injected;
    private long _injectedMouse;
    private long _injectedKey;
    private long _rawPackets;
    private long _rawNullDevice;
    private long _rawAbsolute;
    private long _rawKeyboard;
    private long _rawFailures;
    private long _rearms;
    private long _gapMs;
    /// <summary>
    /// Holds the handle of the previous packet, so repeated packets from one device skip the lock
    /// entirely.
    /// </summary>
    private nint _lastSegmentHandle;

    public void NoteMouse(bool injected, nint extraInfo)
    {
        Interlocked.Increment(ref _events);
        // Every event counts toward _events; only injected ones reach the injected counters and
        // the tag table.
        if (!injected) return;
        Interlocked.Increment(ref _injected);
        Interlocked.Increment(ref _injectedMouse);
        NoteExtraInfo(extraInfo);
    }

    public void NoteKey(bool injected, nint extraInfo)
    {
        Interlocked.Increment(ref _events);
        if (!injected) return;
        Interlocked.Increment(ref _injected);
        Interlocked.Increment(ref _injectedKey);
        NoteExtraInfo(extraInfo);
    }

    public void NoteRawFailure() => Interlocked.Increment(ref _rawFailures);
    public void NoteRawKeyboard() => Interlocked.Increment(ref _rawKeyboard);
    public void NoteRearm() => Interlocked.Increment(ref _rearms);
    /// <summary>Keeps the largest gap, which is what the segment's gap_ms reports.</summary>
    public void NoteGap(long gapMs)
    {
        // The compare-exchange loop raises the stored maximum without a lock. Example: the stored
        // value is 40 and gapMs is 120; if another thread has meanwhile written 150, seen becomes
        // 150 and the loop stops because 120 is not greater.
        var current = Interlocked.Read(ref _gapMs);
        while (gapMs > current && Interlocked.CompareExchange(ref _gapMs, gapMs, current) is var seen && seen != current) current = seen;
    }

    /// <summary>Drop every device-derived entry for a RIM_REMOVAL hDevice (events are pumped
    /// in order, so the cached Describe answer must not be reused for a later arrival reusing
    /// the handle). The single-slot RawInput cache compares the same raw pointer across
    /// same-pump advances, so clear it as well or a genuine reconnect is invisible.</summary>
    public void ForgetDevice(nint hDevice)
    {
        lock (_sync)
        {
            _deviceCache.Remove(hDevice);
            // The shortcut is cleared too, or the next packet for this handle would return early
            // at the fast path.
            if (hDevice == Volatile.Read(ref _lastSegmentHandle))
                Volatile.Write(ref _lastSegmentHandle, 0);
        }
    }

    public void NoteRawPacket(nint hDevice, bool absolute)
    {
        Interlocked.Increment(ref _rawPackets);
        if (absolute) Interlocked.Increment(ref _rawAbsolute);
        if (hDevice == 0)
        {
            Interlocked.Increment(ref _rawNullDevice);
            return;
        }
        if (hDevice == Volatile.Read(ref _lastSegmentHandle)) return;
        lock (_sync)
        {
            if (!_segmentDevices.Contains(hDevice) && _segmentDevices.Count < MaxDevices)
            {
                if (!_deviceCache.ContainsKey(hDevice))
                {
                    if (_deviceCache.Count >= MaxCachedHandles) _deviceCache.Clear();
                    // Describe performs its device queries while the lock is held.
                    _deviceCache[hDevice] = Describe(hDevice);
                }
                _segmentDevices.Add(hDevice);
            }
            Volatile.Write(ref _lastSegmentHandle, hDevice);
        }
    }

    public InputFactsSnapshot SnapshotAndReset()
    {
        List<InputExtraInfoFact> extra;
        List<InputDeviceFact> devices;
        lock (_sync)
        {
            // Top-N prefers the highest counts; the lower tag value breaks ties.
            extra = _extraInfo
                .OrderByDescending(static pair => pair.Value)
                .ThenBy(static pair => pair.Key)
                .Take(MaxExtraInfoTags)
                .Select(static pair => new InputExtraInfoFact(pair.Key.ToString("x"), pair.Value))
                .ToList();
            // Tag counts restart every segment, unlike the device cache.
            _extraInfo.Clear();
            devices = new List<InputDeviceFact>(_segmentDevices.Count);
            foreach (var handle in _segmentDevices)
                if (_deviceCache.TryGetValue(handle, out var fact) && fact is not null) devices.Add(fact);
            _segmentDevices = new List<nint>(MaxDevices);
            // Resetting the shortcut makes the first packet of the next segment take the lock and
            // re-list its device.
            Volatile.Write(ref _lastSegmentHandle, 0);
        }

        // Each Exchange reads and zeroes a counter atomically, so an increment racing with the
        // snapshot lands in exactly one segment.
        return new InputFactsSnapshot(
            Interlocked.Exchange(ref _events, 0),
            Interlocked.Exchange(ref _injected, 0),
            Interlocked.Exchange(ref _injectedMouse, 0),
            Interlocked.Exchange(ref _injectedKey, 0),
            extra,
            Interlocked.Exchange(ref _rawPackets, 0),
            Interlocked.Exchange(ref _rawNullDevice, 0),
            Interlocked.Exchange(ref _rawAbsolute, 0),
            devices,
            Interlocked.Exchange(ref _rawKeyboard, 0),
            Interlocked.Exchange(ref _rawFailures, 0),
            Interlocked.Exchange(ref _rearms, 0),
            Interlocked.Exchange(ref _gapMs, 0),
            0,
            null);
    }

    private void NoteExtraInfo(nint extraInfo)
    {
        // The unchecked cast maps negative pointer values to large unsigned keys. Zero means no
        // tag and is not counted.
        var key = unchecked((ulong)extraInfo.ToInt64());
        if (key == 0) return;
        lock (_sync)
        {
            if (_extraInfo.TryGetValue(key, out var count)) _extraInfo[key] = count + 1;
            else if (_extraInfo.Count < MaxTrackedTags) _extraInfo[key] = 1;
        }
    }

    private static InputDeviceFact? Describe(nint hDevice)
    {
        try
        {
            // This stays "hid" if the info query fails.
            var kind = "hid";
            string? vid = null;
            string? pid = null;
            if (HidInterop.TryDeviceInfo(hDevice, out var info))
            {
                kind = info.Type switch
                {
                    HidInterop.RIM_TYPEMOUSE => "mouse",
                    HidInterop.RIM_TYPEKEYBOARD => "keyboard",
                    _ => "hid",
                };
                // Only HID-type devices take VID/PID from the info query; mice and keyboards rely
                // on the name tokens below.
                if (info.Type == HidInterop.RIM_TYPEHID)
                {
                    vid = Hex4(info.VendorId);
                    pid = Hex4(info.ProductId);
                }
            }
            // Fall back to the VID/PID tokens of the hardware name.
            var name = HidInterop.DeviceName(hDevice);
            vid ??= HexToken(name, "VID_");
            pid ??= HexToken(name, "PID_");
            return new InputDeviceFact(vid, pid, kind, TrimDeviceName(name));
        }
        catch
        {
            // Any failure yields null, which the cache then keeps for that handle.
            return null;
        }
    }

    internal static string? TrimDeviceName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var value = path;
        if (value.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            value.StartsWith(@"\??\", StringComparison.Ordinal))
            value = value[4..];
        // Example: "HID#VID_1234&PID_5678#7&abc#{guid}" is cut to "HID#VID_1234&PID_5678#7&abc". A
        // match at index 0 is left untouched.
        var guid = value.LastIndexOf("#{", StringComparison.Ordinal);
        if (guid > 0) value = value[..guid];
        return HardwareFacets.Text(value, MaxDeviceNameChars);
    }

    internal static string? HexToken(string? path, string token)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var i = path.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        // Exactly four characters must follow the token. For example, "vid_04f3&" gives "04F3",
        // while a non-hex or short tail gives null.
        if (i < 0 || i + token.Length + 4 > path.Length) return null;
        var candidate = path.Substring(i + token.Length, 4);
        return candidate.All(Uri.IsHexDigit) ? candidate.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Masks to the low 16 bits and pads to four uppercase digits, so 0x1A2B becomes "1A2B".
    /// </summary>
    private static string Hex4(int value) => (value & 0xFFFF).ToString("X4");
}
