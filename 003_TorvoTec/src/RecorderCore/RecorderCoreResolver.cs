namespace TorvoTec.RecorderCore;

/// <summary>
/// Identifies which recorder core implementation is selected.
/// </summary>
public enum RecorderCoreKind
{
    Rust,
    Dotnet
}

public sealed record RecorderCoreResolution(RecorderCoreKind Kind, string Source);
