using System.Net.Http;
using System.Text.Json;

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
