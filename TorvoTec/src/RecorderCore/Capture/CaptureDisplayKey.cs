/*
 * Builds a text key for a screen from its device name and bounds, e.g. name:0,0,1920x1080.
 */
using System.Windows.Forms;

namespace TorvoTec.RecorderCore.Capture;

internal static class CaptureDisplayKey
{
    public static string For(Screen screen)
    {
        var bounds = screen.Bounds;
        return $"{screen.DeviceName}:{bounds.Left},{bounds.Top},{bounds.Width}x{bounds.Height}";
    }
}
