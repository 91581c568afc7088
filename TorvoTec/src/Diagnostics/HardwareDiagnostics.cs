/*
 * Collects a one-time hardware snapshot and writes it as a single system event line of key="value"
 * pairs. The snapshot covers the OS version, machine model, CPU, logical processor count, rounded
 * physical memory, displays and video controllers. LogSnapshotInBackground is the entry point: it
 * runs LogSnapshot on a thread-pool task at most once per process, guarded by _started.
 * LogSnapshot reads memory through a kernel32 call, screens through Input.MonitorTable, and CPU,
 * model and GPUs through WMI queries. Every text value passes through Clean so that quotes and
 * line breaks cannot split the log line, and any exception is logged as a failure event instead.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TorvoTec.Diagnostics;

internal static class HardwareDiagnostics
{
    /// <summary>
    /// Stays 0 until the first LogSnapshotInBackground call swaps it to 1; every later call sees 1
    /// and returns without starting another task.
    /// </summary>
    private static int _started;

    /// <summary>
    /// Field order and types must match the native MEMORYSTATUSEX layout, because
    /// GlobalMemoryStatusEx fills this struct in place by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    public static void LogSnapshotInBackground()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        Task.Run(LogSnapshot);
    }

    private static void LogSnapshot()
    {
        try
        {
            var memoryBytes = GetTotalPhysicalMemoryBytes();
            // Converts bytes to GiB rounded to the nearest whole number, e.g. 17,179,869,184 bytes
            // gives 16; a failed native call gives 0.
            var memoryGbRounded = memoryBytes > 0 ? (long)Math.Round(memoryBytes / 1024d / 1024d / 1024d) : 0;
            var screens = Input.MonitorTable.Refresh().Screens;
            var displays = string.Join("|", screens.Select(s => DescribeDisplay(s.Screen)));
            // Keeps at most six adapters joined with '|'; Take stops the lazy WMI enumeration
            // after the sixth item.
            var gpus = string.Join("|", QueryVideoControllers().Take(6));
            var cpu = FirstWmiValue("Win32_Processor", "Name") ?? "unknown";
            var model = FirstWmiValue("Win32_ComputerSystem", "Model") ?? "unknown";
            IxvetoLog.SystemEvent(
                $"Hardware snapshot os=\"{Clean($"Windows {Environment.OSVersion.Version}")}\" " +
                $"machine_model=\"{Clean(model)}\" " +
                $"cpu=\"{Clean(cpu)}\" " +
                $"logical_processors={Environment.ProcessorCount} " +
                $"physical_memory_gb={memoryGbRounded} " +
                $"display_count={screens.Count} " +
                $"displays=\"{Clean(displays)}\" " +
                $"gpus=\"{Clean(gpus)}\"");
        }
        catch (Exception ex)
        {
            IxvetoLog.SystemEvent($"Hardware snapshot failed: {ex.Message}");
        }
    }

    private static IEnumerable<string> QueryVideoControllers()
    {
        // Adapters with a blank name are skipped; a missing driver or processor shows as '-', and
        // vram_mb shows '-' when AdapterRamMb returns 0.
        using var searcher = new System.Management.ManagementObjectSearcher("SELECT Name,DriverVersion,AdapterRAM,VideoProcessor FROM Win32_VideoController");
        foreach (System.Management.ManagementObject gpu in searcher.Get())
        {
            using (gpu)
            {
                var name = gpu["Name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name)) continue;
                var driver = gpu["DriverVersion"]?.ToString();
                var processor = gpu["VideoProcessor"]?.ToString();
                var ramMb = AdapterRamMb(gpu["AdapterRAM"]);
                yield return $"name={Clean(name)},driver={Clean(driver ?? "-")},vram_mb={(ramMb > 0 ? ramMb.ToString() : "-")},processor={Clean(processor ?? "-")}";
            }
        }
    }

    internal static string? FirstWmiValue(string className, string propertyName)
    {
        try
        {
            // The class and property names go straight into the WQL text, so callers must pass
            // plain identifiers; the first non-blank value of any returned object wins, and any
            // failure gives null.
            using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    var value = obj[propertyName]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
        }
        catch
        {
            // Optional context only; newer hardware may not expose every WMI class.
        }
        return null;
    }

    private static string DescribeDisplay(System.Windows.Forms.Screen screen)
    {
        var b = screen.Bounds;
        return $"device={Clean(screen.DeviceName)}," +
               $"primary={screen.Primary}," +
               $"bounds={b.Width}x{b.Height}@{b.X},{b.Y}";
    }

    /// <summary>
    /// Converts the WMI AdapterRAM value to whole MiB by integer division, e.g. 4,294,967,296 gives
    /// 4096; null, non-positive or unconvertible values give 0.
    /// </summary>
    private static long AdapterRamMb(object? value)
    {
        try
        {
            if (value == null) return 0;
            var bytes = Convert.ToInt64(value);
            return bytes > 0 ? bytes / 1024 / 1024 : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Makes a value fit inside a quoted log field: CR, LF and tab become spaces, double quotes
    /// become single quotes, runs of spaces collapse to one, and anything over 180 characters is
    /// cut to 180 plus "...".
    /// </summary>
    private static string Clean(string value)
    {
        var cleaned = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Replace('"', '\'').Trim();
        while (cleaned.Contains("  ", StringComparison.Ordinal)) cleaned = cleaned.Replace("  ", " ");
        return cleaned.Length <= 180 ? cleaned : cleaned[..180] + "...";
    }

    private static long GetTotalPhysicalMemoryBytes()
    {
        var status = new MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>()
        };
        // dwLength must be set before the call; on failure this returns 0, which LogSnapshot
        // reports as 0 GB.
        return GlobalMemoryStatusEx(ref status) ? (long)status.ullTotalPhys : 0;
    }
}
