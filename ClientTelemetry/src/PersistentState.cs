using System.Text.Json;

namespace ClientTelemetry;

/// <summary>
/// The small values that must survive restarts: the install's random id, the eventSeq
/// counter and the last device id the ingest resolved. Read once at startup and written
/// through a temporary file that replaces the old one.
/// </summary>
internal sealed class PersistentState
{
    readonly string _path;
    long _seq;
    string? _deviceId;

    PersistentState(string path, Guid installId, long seq, string? deviceId)
    {
        _path = path;
        InstallId = installId;
        _seq = seq;
        _deviceId = deviceId;
    }

    public Guid InstallId { get; }

    /// <summary>
    /// Last device the ingest resolved, in canonical GUID form — or null before one has ever
    /// come back. Volatile rather than under a lock: it is read on one thread and written on
    /// another, and only whole-value reads and writes need to be seen.
    /// </summary>
    public string? DeviceId => Volatile.Read(ref _deviceId);

    /// <summary>
    /// Remembers the device the ingest just resolved. Null or unparseable input is ignored,
    /// leaving whatever was stored before in place; a changed value is stored in canonical
    /// form and saved.
    /// </summary>
    public void RememberDevice(string? deviceId)
    {
        // TryParse returns false on null, so a null id leaves the stored value in place.
        if (!Guid.TryParse(deviceId, out var id))
            return;

        // Canonical on the way in: whatever form yields the same GUID is the same device.
        var canonical = id.ToString();
        // Skipping an unchanged value avoids writing the file after every token refresh.
        if (canonical == Volatile.Read(ref _deviceId)) return;
        Volatile.Write(ref _deviceId, canonical);
        Save();
    }

    /// <summary>
    /// Next <c>eventSeq</c>. <c>Interlocked</c> because seals and events are minted on
    /// different threads (the thread model stands on <see cref="Pipeline.Drain"/>'s own).
    /// </summary>
    public long NextSeq() => Interlocked.Increment(ref _seq);

    /// <summary>
    /// Loads the state file or creates a new one. A corrupt file is replaced rather
    /// than propagated: losing the install_id's continuity is preferable to failing
    /// startup.
    /// </summary>
    public static PersistentState Load(string stateDirectory)
    {
        Directory.CreateDirectory(stateDirectory);
        var path = Path.Combine(stateDirectory, "state.json");

        try
        {
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
                var root = doc.RootElement;
                if (root.TryGetProperty("install_id", out var id)
                    && Guid.TryParse(id.GetString(), out var installId))
                {
                    // A missing or non-integer seq restarts at 0 but keeps the install id.
                    var seq = root.TryGetProperty("seq", out var s) && s.TryGetInt64(out var v) ? v : 0;
                    var device = root.TryGetProperty("device_id", out var d) && Guid.TryParse(d.GetString(), out var dv)
                        ? dv.ToString() // canonical regardless of how the file wrote it
                        : null;        // absent on the first run and on every install before this field existed
                    return new PersistentState(path, installId, seq, device);
                }
            }
        }
        catch (Exception)
        {
            // fall through to fresh state
        }

        // A new random install id starts sequence numbers from 1 again.
        var state = new PersistentState(path, Guid.NewGuid(), seq: 0, deviceId: null);
        state.Save();
        return state;
    }

    public void Save()
    {
        try
        {
            var tmp = _path + ".tmp";
            var device = Volatile.Read(ref _deviceId);
            // Omitted when null, so Load reads it back as absent rather than as an invalid string.
            var devicePart = device is null ? "" : ",\"device_id\":\"" + device + "\"";
            File.WriteAllText(tmp,
                $"{{\"install_id\":\"{InstallId}\",\"seq\":{Interlocked.Read(ref _seq)}{devicePart}}}");
            // The rename replaces the old file in one step, so a crash leaves either the old or
            // the new content, not a half-written file.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception)
        {
            // Non-critical: worst case is a lower next seq or losing the device id this once.
        }
    }
}
