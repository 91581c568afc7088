/*
 * Immutable records describing one recorded segment of a session and, for each screen, its video
 * file, events file and capture frame rate.
 */
namespace TorvoTec.Upload;

public record DisplayFiles(int ScreenIndex, string VideoPath, string EventsPath, int CaptureFps);

public record SegmentInfo(
    string SessionDir,
    string ClientSessionId,
    int SegmentIndex,
    IReadOnlyList<DisplayFiles> Displays,
    RecorderCore.Segments.SegmentManifestState ManifestState,
    bool CaptureSurfaceStale,
    bool WasRecovered,
    long StartedWallMs = 0);
