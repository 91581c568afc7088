/*
 * Keeps in-memory failure counts for each display topology and moves a topology to the next
 * capture profile index after repeated failures. Callers report failures through RecordFailure and
 * successes through MarkStable, and read the current choice through GetSelection. All three hash
 * the topology signature into the dictionary key and run under one lock.
 * ResetForNewRecordingSession empties the dictionary, and construction deletes an old state file
 * from the application data folder.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorvoTec.RecorderCore.Capture;

internal sealed class AdaptiveCaptureProfileStore
{
    /// <summary>
    /// Three consecutive failures at one profile index move the topology to the next index.
    /// </summary>
    private const int FailureThreshold = 3;
    /// <summary>
    /// Highest index a downgrade can reach; at this index failures keep counting but trigger no
    /// further step.
    /// </summary>
    private const int MaxProfileIndex = 5;

    private readonly object _sync = new();
    /// <summary>
    /// Keyed by StableKey rather than the raw signature and only touched while _sync is held.
    /// </summary>
    private readonly Dictionary<string, Entry> _topologies = new();

    public AdaptiveCaptureProfileStore()
    {
        DeleteLegacyStateFile();
    }

    public AdaptiveCaptureProfileSelection GetSelection(string topologySignature)
    {
        lock (_sync)
        {
            // An unknown topology gets profile 0, reason "default" and zero failures, and no entry
            // is added.
            if (!_topologies.TryGetValue(StableKey(topologySignature), out var entry))
            {
                return new AdaptiveCaptureProfileSelection(
                    DisplayTopologyPolicy.ProfileForIndex(0),
                    "default",
                    0);
            }

            // The reason falls back to "sticky_local_fallback" when an entry sits above index 0
            // with no recorded downgrade. That happens when RecordFailure adopted a nonzero index
            // from the caller's policy.
            return new AdaptiveCaptureProfileSelection(
                DisplayTopologyPolicy.ProfileForIndex(Math.Clamp(entry.ProfileIndex, 0, MaxProfileIndex)),
                entry.LastDowngradeReason ?? (entry.ProfileIndex > 0 ? "sticky_local_fallback" : "default"),
                entry.ConsecutiveFailures);
        }
    }

    public AdaptiveCaptureProfile RecordFailure(DisplayTopologyPolicyResult policy, string reason)
    {
        lock (_sync)
        {
            var key = StableKey(policy.TopologySignature);
            if (!_topologies.TryGetValue(key, out var entry))
            {
                entry = new Entry();
                _topologies[key] = entry;
            }

            // Adopts the caller's profile index when it differs from the stored one and restarts
            // the count, so failures seen under another profile do not count toward this one.
            if (entry.ProfileIndex != policy.Profile.Index)
            {
                entry.ProfileIndex = policy.Profile.Index;
                entry.ConsecutiveFailures = 0;
            }

            entry.ConsecutiveFailures++;
            // Example: starting at index 0, the third failure makes the count 3, so the index
            // becomes 1 and the count restarts at 0.
            if (entry.ConsecutiveFailures >= FailureThreshold && entry.ProfileIndex < MaxProfileIndex)
            {
                entry.ProfileIndex++;
                entry.ConsecutiveFailures = 0;
                entry.LastDowngradeReason = reason;
                IxvetoLog.Capture(
                    $"Adaptive capture profile downgraded topology={key} " +
                    $"profile={entry.ProfileIndex} reason={reason}");
            }
            else
            {
                IxvetoLog.Capture(
                    $"Adaptive capture failure recorded topology={key} profile={entry.ProfileIndex} " +
                    $"failures={entry.ConsecutiveFailures}/{FailureThreshold} reason={reason}");
            }

            return DisplayTopologyPolicy.ProfileForIndex(entry.ProfileIndex);
        }
    }

    public void MarkStable(DisplayTopologyPolicyResult policy)
    {
        lock (_sync)
        {
            var key = StableKey(policy.TopologySignature);
            // Only the failure count is cleared; a downgraded profile index stays until the
            // session reset.
            if (_topologies.TryGetValue(key, out var entry) && entry.ConsecutiveFailures > 0)
            {
                IxvetoLog.Capture(
                    $"Adaptive capture failures cleared topology={key} profile={entry.ProfileIndex} " +
                    $"previous_failures={entry.ConsecutiveFailures}");
                entry.ConsecutiveFailures = 0;
            }
        }
    }

    // Adaptive fallback is a per-session safety mechanism, not a durable topology
    // cache. Discard downgraded entries when a new recording session starts so a
    // prior session's worst case cannot keep forcing that codepath on the next,
    // unrelated session. Normal-profile entries carry no failure history and are
    // dropped too.
    public void ResetForNewRecordingSession()
    {
        lock (_sync)
        {
            if (_topologies.Count == 0)
            {
                return;
            }

            // Counted before Clear so the log line can report how many downgraded entries were
            // dropped.
            var downgradedCount = _topologies.Values.Count(entry => entry.ProfileIndex > 0);
            _topologies.Clear();
            IxvetoLog.Capture(
                $"Adaptive capture profile state reset for new recording session " +
                $"(cleared {downgradedCount} downgraded topology entr{(downgradedCount == 1 ? "y" : "ies")})");
        }
    }

    private static string StableKey(string topologySignature)
    {
        // The key is the first 16 hex characters of the SHA-256 of the UTF-8 signature,
        // lowercased, and the log lines print this token.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(topologySignature));
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    private static void DeleteLegacyStateFile()
    {
        try
        {
            // The path is under the roaming application data folder; any exception from the lookup
            // or the delete is swallowed below.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppConfig.LocalDataFolderName,
                "recorder_path_state.json");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Stale adaptive state must not affect recording startup.
        }
    }

    private sealed class Entry
    {
        public int ProfileIndex { get; set; }

        public int ConsecutiveFailures { get; set; }

        public string? LastDowngradeReason { get; set; }
    }
}

/// <summary>
/// Profile, reason string and current consecutive failure count, as returned by GetSelection.
/// </summary>
internal readonly record struct AdaptiveCaptureProfileSelection(
    AdaptiveCaptureProfile Profile,
    string Reason,
    int ConsecutiveFailures);
