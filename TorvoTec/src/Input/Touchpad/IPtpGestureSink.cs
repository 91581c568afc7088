namespace TorvoTec.Input.Touchpad;

/// <summary>
/// Receives gesture evidence. Every callback is made from the WM_INPUT handler on the UI thread,
/// i.e. already serialized — do NOT queue or marshal here.
/// </summary>
internal interface IPtpGestureSink
{
    /// <summary>A classified ScrollBegan. t = the frame's wall-clock ms. dxPx/dyPx are px (mm × gain × sign).</summary>
    void ScrollBegan(int gestureId, double dxPx, double dyPx, long t);

    /// <summary>A held ScrollChanged. dxPx/dyPx are px, the motion since the last flush. Emitted every
    /// CoalesceMs while held.</summary>
    void ScrollChanged(int gestureId, double dxPx, double dyPx, long t);

    /// <summary>The terminal ScrollEnded for a mapped gesture. velocityX/Y = px/s;
    /// totalMmX/Y = lifetime net, in mm.</summary>
    void ScrollEnded(int gestureId, double velocityX, double velocityY, double totalMmX, double totalMmY, ScrollEndReason reason, long t);

    /// <summary>A completed non-scroll gesture. kind: e.g. "pinch_in"/"pinch_out"/"two_finger_swipe".
    /// fingers = contacts involved. scale may be null. dxMm/dyMm = net mm centroid travel;
    /// durationMs = held duration; gestureId = same id as every scroll_* in the pair.</summary>
    void GestureRow(string kind, int fingers, double? scale, double dxMm, double dyMm, long durationMs, int gestureId, long t);

    /// <summary>A gesture that was classified but had no mapped row.</summary>
    void GestureWithoutRow();
}
