/*
 * Internal enums for a bounded finalize's outcome and the H.264 profile.
 */
namespace TorvoTec.RecorderCore.Encode;

internal enum BoundedFinalizeOutcome
{
    Ok, Wedged, Error,
}

internal enum H264WireProfile
{
    High, Legacy,
}
