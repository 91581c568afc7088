namespace TorvoTec.RecorderCore.Clock;

public enum TimestampKind
{
    WgcSystemRelativeTime, DxgiLastPresentTime, DxgiLastMouseUpdateTime, DuplicateQpc, AcquisitionQpc,
}

public enum TimestampQuality
{
    /// <summary>
    /// Authoritative is value 0, so an unset quality reads as Authoritative.
    /// </summary>
    Authoritative, Degraded,
    /// <summary>Stamped at acquisition because the source gave no present time.</summary>
    Unknown,
}
