/*
 * Classifies upload files by name, with every comparison ignoring case: a content type from the
 * extension, an ordering rank, and video or segment-payload tests by suffix or prefix.
 */
using System.IO;

namespace TorvoTec.Upload;

internal static class UploadFileKinds
{
    public static string ContentTypeFor(string filename)
    {
        // Names with no extension or an unmapped one, including .avi, fall back to
        // application/octet-stream.
        return Path.GetExtension(filename).ToLowerInvariant() switch
        {
            ".mp4" => "video/mp4",
            ".json" => "application/json",
            ".jsonl" => "application/x-ndjson",
            ".txt" => "text/plain",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Checks run in order, so a name such as events_a.manifest.json gets 0, not 2; unmatched names
    /// get 5.
    /// </summary>
    public static int EvidenceRank(string fileName)
    {
        // The manifest ranks first, before event, timestamp and metadata files.
        if (fileName.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (fileName.StartsWith("events_", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (fileName.StartsWith("frame_timestamps_", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (fileName.StartsWith("metadata", StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        return 5;
    }

    public static bool IsVideoFile(string fileName) =>
        fileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
        || fileName.EndsWith(".avi", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tests prefixes only, so any extension after clip_ qualifies.
    /// </summary>
    public static bool IsSegmentPayloadFile(string fileName) =>
        fileName.StartsWith("clip_", StringComparison.OrdinalIgnoreCase)
        || fileName.StartsWith("events_", StringComparison.OrdinalIgnoreCase)
        || fileName.StartsWith("frame_timestamps_", StringComparison.OrdinalIgnoreCase);
}
