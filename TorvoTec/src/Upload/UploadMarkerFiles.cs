
/*
 * Keeps per-segment upload bookkeeping as small text files in a session directory, one file per
 * kind and segment index. Attempt and heal counters go through ReadCount and IncrementCount, the
 * opportunity stamp has its own read and write, and every kind is removed through Delete. Each
 * file operation swallows I/O failures, so a failed read gives zero or null and a failed write is
 * dropped silently. ClearSegmentMarkers and IsUploadMarkerFile cover the same five file-name
 * prefixes, so a new marker kind must be added to both.
 */
namespace TorvoTec.Upload;

internal static class UploadMarkerFiles
{
    private static string LegacyDiagnosticUploadedMarkerPath(string sessionDir, int segmentIndex) =>
        Path.Combine(sessionDir, $".upload-diagnostics_{segmentIndex}.txt");

    private static string AttemptCountMarkerPath(string sessionDir, int segmentIndex) =>
        Path.Combine(sessionDir, $".upload-attempts_{segmentIndex}.txt");

    private static string OpportunityStampMarkerPath(string sessionDir, int segmentIndex) =>
        Path.Combine(sessionDir, $".upload-opportunity_{segmentIndex}.txt");

    private static string HealCountMarkerPath(string sessionDir, int segmentIndex) =>
        Path.Combine(sessionDir, $".upload-heals_{segmentIndex}.txt");

    public static void ClearLegacyDiagnosticUploadedMarker(string sessionDir, int segmentIndex) =>
        Delete(LegacyDiagnosticUploadedMarkerPath(sessionDir, segmentIndex));

    public static int ReadAttemptCount(string sessionDir, int segmentIndex) =>
        ReadCount(AttemptCountMarkerPath(sessionDir, segmentIndex));

    public static int IncrementAttemptCount(string sessionDir, int segmentIndex) =>
        IncrementCount(AttemptCountMarkerPath(sessionDir, segmentIndex));

    public static void ClearAttemptCount(string sessionDir, int segmentIndex) =>
        Delete(AttemptCountMarkerPath(sessionDir, segmentIndex));

    public static int ReadHealCount(string sessionDir, int segmentIndex) =>
        ReadCount(HealCountMarkerPath(sessionDir, segmentIndex));

    public static int IncrementHealCount(string sessionDir, int segmentIndex) =>
        IncrementCount(HealCountMarkerPath(sessionDir, segmentIndex));

    public static void ClearHealCount(string sessionDir, int segmentIndex) =>
        Delete(HealCountMarkerPath(sessionDir, segmentIndex));

    /// <summary>Opportunity-clock reading for this segment, or null when there is none,
    /// or when the marker is unreadable or negative.</summary>
    public static long? ReadOpportunityStamp(string sessionDir, int segmentIndex)
    {
        try
        {
            var path = OpportunityStampMarkerPath(sessionDir, segmentIndex);
            // A missing, unparsable or negative value gives null, but zero is a valid stamp,
            // unlike the counters where zero means none; surrounding whitespace such as a trailing
            // newline is trimmed first.
            return File.Exists(path) && long.TryParse(File.ReadAllText(path).Trim(), out var s) && s >= 0 ? s : null;
        }
        catch { return null; }
    }

    /// <summary>Pins <paramref name="seconds"/> (a point on the opportunity axis) to
    /// this segment, creating or overwriting the marker.</summary>
    public static void WriteOpportunityStamp(string sessionDir, int segmentIndex, long seconds)
    {
        // Overwrites any earlier stamp; if the write fails, the previous file, or no file, stays
        // in place.
        try { File.WriteAllText(OpportunityStampMarkerPath(sessionDir, segmentIndex), seconds.ToString()); }
        catch { /* best effort */ }
    }

    public static void ClearOpportunityStamp(string sessionDir, int segmentIndex) =>
        Delete(OpportunityStampMarkerPath(sessionDir, segmentIndex));

    public static void ClearSegmentMarkers(string sessionDir, int segmentIndex)
    {
        // The skip marker has no path helper of its own and is only ever deleted here, by building
        // its name inline.
        Delete(Path.Combine(sessionDir, $".upload-skip_{segmentIndex}.txt"));
        ClearLegacyDiagnosticUploadedMarker(sessionDir, segmentIndex);
        ClearAttemptCount(sessionDir, segmentIndex);
        ClearOpportunityStamp(sessionDir, segmentIndex);
        ClearHealCount(sessionDir, segmentIndex);
    }

    public static bool IsUploadMarkerFile(string fileName) =>
        fileName.StartsWith(".upload-skip_", StringComparison.OrdinalIgnoreCase) ||
        fileName.StartsWith(".upload-diagnostics_", StringComparison.OrdinalIgnoreCase) ||
        fileName.StartsWith(".upload-attempts_", StringComparison.OrdinalIgnoreCase) ||
        fileName.StartsWith(".upload-opportunity_", StringComparison.OrdinalIgnoreCase) ||
        fileName.StartsWith(".upload-heals_", StringComparison.OrdinalIgnoreCase);

    private static int ReadCount(string path)
    {
        try
        {
            // Zero, negative or unparsable contents all read as 0, so a missing counter and a
            // corrupt one look the same.
            return File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out var count) && count > 0 ? count : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static int IncrementCount(string path)
    {
        // The count comes from the file on every call, with nothing cached. For example, a file
        // holding "3" gives 4, which is then written back.
        var count = ReadCount(path) + 1;
        try
        {
            File.WriteAllText(path, count.ToString());
        }
        catch
        {
        }

        // The new count is returned even when the write failed, so a caller can see 4 while the
        // file still holds 3, and the next read gives 3 again.
        return count;
    }

    private static void Delete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
