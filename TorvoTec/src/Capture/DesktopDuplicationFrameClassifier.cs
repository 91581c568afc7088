/*
 * Decides from three frame-info fields whether a duplicated frame carries a desktop change, a
 * pointer change, or both.
 */
namespace TorvoTec.Capture;

internal readonly record struct DesktopDuplicationFrameUpdate(bool HasDesktopUpdate, bool HasPointerUpdate)
{
    public bool IsPointerOnly => !HasDesktopUpdate && HasPointerUpdate;
}

internal static class DesktopDuplicationFrameClassifier
{
    public static DesktopDuplicationFrameUpdate Classify(
        long lastPresentTime,
        long accumulatedFrames,
        long lastMouseUpdateTime)
    {
        // Either a positive accumulated count or a nonzero present time marks a desktop update.
        // For example, (0, 0, 5) has only a pointer update, so IsPointerOnly is true.
        var hasDesktopUpdate = accumulatedFrames > 0 || lastPresentTime != 0;
        var hasPointerUpdate = lastMouseUpdateTime != 0;
        return new DesktopDuplicationFrameUpdate(hasDesktopUpdate, hasPointerUpdate);
    }
}
