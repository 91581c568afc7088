/*
 * Pairs a commit kind with whether the cursor blend changed; None commits nothing.
 */
namespace TorvoTec.RecorderCore.Capture;

internal readonly record struct PadCommitDecision(PadCommitKind Kind, bool CursorBlendChanged)
{
    public static PadCommitDecision None { get; } = new(PadCommitKind.None, false);
}
