namespace TorvoTec.Input;


/// <summary>
/// Watches the Windows camera privacy consent store at AppConfig.CapabilityPrivacyPollIntervalMs and
/// fires on state flips. The probe is best-effort.
/// </summary>
internal sealed class CameraMonitor : CapabilityUsageMonitor
{
    /// <summary>
    /// Also raises the change events and event-sink records under the "camera_status" type.
    /// </summary>
    public CameraMonitor() : base("webcam", "camera_status", AppConfig.CapabilityPrivacyPollIntervalMs) { }
}
