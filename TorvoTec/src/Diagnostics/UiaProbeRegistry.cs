/*
 * Keeps a JSON list of helper process lifetimes, each a pid with its spawn time and, once seen,
 * its exit time. It uses that list to decide whether a crash record's pid and time fall inside a
 * helper's lifetime. RecordSpawn and RecordExit go through Mutate, which rereads the file under a
 * lock and applies the change. It then drops entries spawned more than seven days ago, keeps the
 * newest 64 and replaces the file through a temporary copy. The matching methods take an entry
 * list from Read, and they try pids given as event text as both decimal and hex.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTec.Diagnostics;

/// <summary>
/// Persistent record of UIA helper process lifetimes. Crash records are
/// attributed to the helper by OS process identity and a time window around
/// each recorded spawn and exit.
/// </summary>
internal static class UiaProbeRegistry
{
    private const int MaxEntries = 64;
    private static readonly TimeSpan MaxEntryAge = TimeSpan.FromDays(7);
    /// <summary>
    /// An entry with no exit counts as running for at most 12 hours after spawn; WindowSlack widens
    /// every window by 60 seconds on both sides.
    /// </summary>
    private static readonly TimeSpan OpenWindowCap = TimeSpan.FromHours(12);
    private static readonly TimeSpan WindowSlack = TimeSpan.FromSeconds(60);
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };
    private static string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName,
        "diagnostics",
        "uia-probe-runs.json");

    internal static void OverridePathForTests(string path)
    {
        lock (Sync)
        {
            _filePath = path;
        }
    }

    internal static void RecordSpawn(int pid)
    {
        if (pid <= 0)
        {
            return;
        }

        Mutate(entries =>
        {
            // An open entry with the same pid is replaced, so a spawn whose exit was never
            // recorded does not leave a second open window for that pid.
            entries.RemoveAll(entry => entry.Pid == pid && entry.ExitedAt == null);
            entries.Add(new Entry { Pid = pid, SpawnedAt = DateTimeOffset.UtcNow });
        });
    }

    internal static void RecordExit(int pid)
    {
        if (pid <= 0)
        {
            return;
        }

        Mutate(entries =>
        {
            // Every open entry for the pid is closed; entries that already have an exit time keep
            // it.
            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i].Pid != pid)
                {
                    continue;
                }

                if (entries[i].ExitedAt == null)
                {
                    entries[i] = entries[i] with { ExitedAt = DateTimeOffset.UtcNow };
                }
            }
        });
    }

    /// <summary>
    /// Each call rereads the file, so the result is a snapshot that later writes do not change.
    /// </summary>
    internal static IReadOnlyList<Entry> Read()
    {
        lock (Sync)
        {
            return ReadLocked();
        }
    }

    internal static bool IsHelperRecord(
        IReadOnlyList<Entry> entries,
        int? pid,
        DateTimeOffset? recordTime,
        int? priorRunPid)
    {
        // A missing or non-positive pid, or a missing time, never matches.
        if (pid is not > 0 || recordTime is not { } timestamp)
        {
            return false;
        }

        // A record from the prior run's own process is never a helper record.
        if (priorRunPid is > 0 && pid == priorRunPid)
        {
            return false;
        }

        foreach (var entry in entries)
        {
            if (entry.Pid != pid)
            {
                continue;
            }

            var start = entry.SpawnedAt - WindowSlack;
            // An open-window entry can become stale after a helper hang without
            // an observable exit edge; cap that interval instead of forever
            // accusing Ixveto for later unrelated crashes that reuse the PID.
            var end = (entry.ExitedAt ?? entry.SpawnedAt + OpenWindowCap) + WindowSlack;
            // Example: an entry spawned at T and exited at T+5 min gives the window T-60 s to T+6
            // min; with no exit, the window runs to T+12 h 1 min. Any one matching entry for the
            // pid is enough.
            if (timestamp >= start && timestamp <= end)
            {
                return true;
            }
        }

        return false;
    }

    internal static bool IsHelperEventRecord(
        IReadOnlyList<Entry> entries,
        string? eventPid,
        DateTimeOffset? recordTime,
        int? priorRunPid)
    {
        var candidates = EventPidReadings(eventPid);
        // If any reading equals the prior run's pid, the record is rejected even when another
        // reading would match a helper. For example, text 10 with prior pid 16 is rejected,
        // because 10 read as hex is 16.
        return (priorRunPid is not > 0 || !candidates.Contains(priorRunPid.Value)) &&
            candidates.Any(pid => IsHelperRecord(entries, pid, recordTime, priorRunPid));
    }

    internal static IReadOnlyList<int> EventPidReadings(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<int>();
        }

        var text = value.Trim();
        // A 0x prefix is read as hex only; bare text may be either decimal
        // or hex, so both readings are kept.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // HexNumber parsing does not accept a 0x prefix, so the prefix is stripped first; 0x1A
            // gives only [26].
            if (!TryParseHexPid(text.Substring(2), out var hexPid))
            {
                return Array.Empty<int>();
            }

            return new[] { hexPid };
        }

        // Example: 1234 gives [1234, 4660]; 1a2b fails as decimal and gives [6699]; 7 reads the
        // same both ways and gives [7]; 0 gives nothing.
        var readings = new List<int>(2);
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var decimalPid) && decimalPid > 0)
        {
            readings.Add(decimalPid);
        }

        if (TryParseHexPid(text, out var bareHexPid) && !readings.Contains(bareHexPid))
        {
            readings.Add(bareHexPid);
        }

        return readings;
    }

    internal static int? ParseDumpPid(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        // Segments are tried from the last one, and the first positive integer wins: app.4321.dmp
        // gives 4321, and a name with no numeric segment gives null.
        var parts = Path.GetFileName(fileName).Split('.');
        for (var i = parts.Length - 1; i >= 0; i--)
        {
            if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) && pid > 0)
            {
                return pid;
            }
        }

        return null;
    }

    /// <summary>
    /// Zero, and hex text that parses to a negative int such as FFFFFFFF, are rejected.
    /// </summary>
    internal static bool TryParseHexPid(string digits, out int pid)
    {
        return int.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid) && pid > 0;
    }

    private static void Mutate(Action<List<Entry>> mutate)
    {
        try
        {
            lock (Sync)
            {
                var entries = ReadLocked().ToList();
                mutate(entries);
                var cutoff = DateTimeOffset.UtcNow - MaxEntryAge;
                // Pruning runs after the change, so an entry RecordSpawn just appended is kept;
                // TakeLast keeps the newest entries because new ones are appended at the end.
                WriteLocked(entries
                    .Where(entry => entry.SpawnedAt >= cutoff)
                    .TakeLast(MaxEntries)
                    .ToArray());
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged locally, so recording a spawn or exit does not throw to its
            // caller.
            IxvetoLog.LocalOnly("crash", "uia probe registry write failed: " + ex.Message);
        }
    }

    private static List<Entry> ReadLocked()
    {
        // A missing, unreadable or corrupt file, or a JSON null, yields an empty list, so the next
        // Mutate overwrites a bad file instead of failing on it.
        try
        {
            if (!File.Exists(_filePath))
            {
                return new List<Entry>();
            }

            using var stream = File.OpenRead(_filePath);
            return JsonSerializer.Deserialize<List<Entry>>(stream, JsonOptions) ?? new List<Entry>();
        }
        catch
        {
            return new List<Entry>();
        }
    }

    private static void WriteLocked(Entry[] entries)
    {
        var directory = Path.GetDirectoryName(_filePath);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The process id in the temporary name keeps separate processes off the same temp file,
        // and the overwriting move then puts the complete file in place of the old one.
        var tempPath = $"{_filePath}.{Environment.ProcessId}.tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(entries, JsonOptions));
        File.Move(tempPath, _filePath, true);
    }

    internal sealed record Entry
    {
        [JsonPropertyName("pid")]
        public int Pid { get; init; }

        [JsonPropertyName("spawned_at")]
        public DateTimeOffset SpawnedAt { get; init; }

        /// <summary>
        /// Null while the helper is still running, and then left out of the JSON because of
        /// WhenWritingNull.
        /// </summary>
        [JsonPropertyName("exited_at")]
        public DateTimeOffset? ExitedAt { get; init; }
    }
}
