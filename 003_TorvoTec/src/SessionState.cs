using System.Net.Http;
using System.Text.Json;
using TorvoTec.ClientTelemetry;

namespace TorvoTec;

public enum SessionState
{
    Idle,
    Recording,
    Paused,
    PrivacyPaused,
    LowDisk,
    UpdateRequired,
}
