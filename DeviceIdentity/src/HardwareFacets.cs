using System.Text.Json;

namespace DeviceIdentity;

/// <summary>
/// The machine's hardware facets sent with the device registration: system, board, CPU and BIOS
/// values from WMI and the display facts, as one JSON object of at most
/// <see cref="DeviceIdentitySettings.HardwareFacetsMaxBytes"/> bytes. Collection runs inside a
/// budget; a timeout, an empty collection or a failure gives null, never a throw.
/// </summary>
public static class HardwareFacets
{
    private const int MaxValueChars = 128;
    private static int _lastBytes;

    /// <summary>UTF-8 size of the last collected facets; 0 when the last collection gave none.</summary>
    public static int LastBytes => Volatile.Read(ref _lastBytes);

    public static async Task<JsonElement?> CollectAsync(TimeSpan budget)
    {
        var collect = Task.Run(Collect);
        var done = await Task.WhenAny(collect, Task.Delay(budget)).ConfigureAwait(false);
        JsonElement? facets = null;
        if (ReferenceEquals(done, collect))
        {
            try { facets = collect.Result; }
            catch (Exception ex) { Log.Auth("hardware facets failed: " + ex.GetType().Name); }
        }
        else
        {
            Log.Auth($"hardware facets not collected within budget_ms={(int)budget.TotalMilliseconds}");
        }
        Volatile.Write(ref _lastBytes, facets is { } f ? JsonSerializer.SerializeToUtf8Bytes(f).Length : 0);
        return facets;
    }

    /// <summary>
    /// A value bounded for the wire: control characters become spaces, the ends are trimmed, and the
    /// rest is cut to <paramref name="maxChars"/>. Null when nothing is left.
    /// </summary>
    public static string? Text(string? value, int maxChars)
    {
        if (value is null) return null;
        var clean = new string(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        if (clean.Length == 0) return null;
        return clean.Length <= maxChars ? clean : clean[..maxChars].TrimEnd();
    }

    private static JsonElement? Collect()
    {
        var facets = new Dictionary<string, object?>();
        void Add(string name, string className, string property)
        {
            if (Text(Wmi.FirstValue(className, property), MaxValueChars) is { } value) facets[name] = value;
        }
        Add("manufacturer", "Win32_ComputerSystem", "Manufacturer");
        Add("model", "Win32_ComputerSystem", "Model");
        Add("board", "Win32_BaseBoard", "Product");
        Add("cpu", "Win32_Processor", "Name");
        Add("bios", "Win32_BIOS", "SMBIOSBIOSVersion");
        if (Display() is { } display) facets["displays"] = new[] { display.ToWire() };
        if (facets.Count == 0) return null;

        var max = Settings.HardwareFacetsMaxBytes;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(facets);
        // Over the cap the display list goes first; the WMI values alone are a few hundred bytes.
        if (bytes.Length > max && facets.Remove("displays"))
            bytes = JsonSerializer.SerializeToUtf8Bytes(facets);
        if (facets.Count == 0 || bytes.Length > max) return null;
        return JsonDocument.Parse(bytes).RootElement.Clone();
    }

    /// <summary>
    /// The primary display from its plug-and-play id, DISPLAY\MMMPPPP\...: the three-letter
    /// manufacturer and the four-digit product code, with the adapter it hangs off. The default WMI
    /// namespace does not tell the connection type, so tech stays "unknown" and builtin false.
    /// </summary>
    private static DisplayFact? Display()
    {
        var pnp = Wmi.FirstValue("Win32_DesktopMonitor", "PNPDeviceID");
        var parts = pnp?.Split('\\');
        if (parts is not { Length: >= 2 } || parts[1].Length != 7) return null;
        return new DisplayFact(
            Tech: "unknown",
            Mfr: parts[1][..3],
            Pid: parts[1][3..],
            Serial: parts.Length > 2 && !string.IsNullOrWhiteSpace(parts[2]),
            Adapter: Text(Wmi.FirstValue("Win32_VideoController", "Name"), MaxValueChars) ?? "unknown",
            Builtin: false);
    }
}
