/*
 * Constant timeouts in seconds, used as budgets for finalizing, sealing, stall detection and
 * stopping encode tasks.
 */
namespace TorvoTec.RecorderCore.Capture;

internal static class PipelineStallPolicy
{
    public const int FinalizeTimeoutSeconds = 20;
    public const int SealLockTimeoutSeconds = 20;
    public const int PipelineStallSeconds = 25;
    public const int EncodeTaskStopTimeoutSeconds = 2;
    /// <summary>
    /// Five times the ordinary encode-stop wait.
    /// </summary>
    public const int EncodeTaskStopWedgedCaptureTimeoutSeconds = 10;
    public const int AudioSealBudgetSeconds = 20;
    public const int AudioSealFloorSeconds = 2;
}
