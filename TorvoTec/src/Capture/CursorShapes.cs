/*
 * Names a cursor handle by comparing it against the handles of the standard system cursors, which
 * are loaded once on first use. A hidden cursor is reported as hidden whatever its handle, and a
 * handle missing from the table is reported as custom.
 */
using System.Runtime.InteropServices;

namespace TorvoTec.Capture;

/// <summary>
/// Classifies the native cursor handle DDA reports into a bounded vocabulary.
/// Anything unrecognized is "custom".
/// </summary>
internal static class CursorShapes
{
    public const string Hidden = "hidden";
    public const string Custom = "custom";

    // Standard system cursors (WinUser.h IDC_*), loaded with hInstance == NULL.
    static readonly (int Id, string Name)[] Stock =
    {
        (32512, "arrow"), (32513, "ibeam"), (32514, "wait"), (32515, "cross"),
        (32516, "uparrow"), (32642, "sizenwse"), (32643, "sizenesw"), (32644, "sizewe"),
        (32645, "sizens"), (32646, "sizeall"), (32648, "no"), (32649, "hand"),
        (32650, "appstarting"), (32651, "help"), (32671, "pin"), (32672, "person")
    };

    /// <summary>
    /// Lazy builds the table on the first Classify call, and its default thread-safe mode runs Load
    /// only once.
    /// </summary>
    static readonly Lazy<Dictionary<nint, string>> Table = new(Load);

    public static string Classify(nint hCursor, bool visible)
    {
        if (!visible)
        {
            return Hidden;
        }
        return Table.Value.TryGetValue(hCursor, out var name) ? name : Custom;
    }

    static Dictionary<nint, string> Load()
    {
        var table = new Dictionary<nint, string>(Stock.Length);
        foreach (var (id, name) in Stock)
        {
            // The integer id is passed in the resource-name parameter. An id that fails to load
            // returns zero and is left out, so that cursor classifies as custom.
            var handle = LoadCursorW(nint.Zero, id);
            if (handle != nint.Zero)
            {
                // TryAdd keeps the first name when two ids return the same handle, instead of
                // throwing.
                table.TryAdd(handle, name);
            }
        }
        return table;
    }

    [DllImport("user32.dll")]
    static extern nint LoadCursorW(nint hInstance, nint lpCursorName);
}
