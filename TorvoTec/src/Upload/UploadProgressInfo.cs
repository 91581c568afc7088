/*
 * Immutable upload progress snapshot: segment and byte counts plus the optional current item.
 */
namespace TorvoTec.Upload;

public sealed record UploadProgressInfo(
    bool IsUploading,
    int TotalSegments,
    int CompletedSegments,
    string? CurrentSessionId,
    int? CurrentSegmentIndex,
    string? CurrentFile,
    long TotalBytes,
    long UploadedBytes);
