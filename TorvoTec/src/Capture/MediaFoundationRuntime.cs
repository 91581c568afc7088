/*
 * Reference-counts Media Foundation use under one lock: the first Acquire starts it, and the
 * Release that returns the count to zero shuts it down, so Acquires and Releases must pair.
 */
namespace TorvoTec.Capture;

internal static class MediaFoundationRuntime
{
    private static readonly object LockObj = new();
    private static int _refCount;

    public static void Acquire()
    {
        lock (LockObj)
        {
            if (_refCount == 0)
            {
                Vortice.MediaFoundation.MediaFactory.MFStartup(false);
            }

            _refCount++;
        }
    }

    public static void Release()
    {
        lock (LockObj)
        {
            // Unmatched releases are ignored, so the count never goes negative.
            if (_refCount == 0)
            {
                return;
            }

            _refCount--;
            if (_refCount == 0)
            {
                Vortice.MediaFoundation.MediaFactory.MFShutdown();
            }
        }
    }
}
