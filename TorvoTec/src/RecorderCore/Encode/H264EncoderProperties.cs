namespace TorvoTec.RecorderCore.Encode;

/// <summary>
/// Result of querying an encoder's readback properties via ICodecAPI. Hardware
/// encoders may fail on some readbacks, so callers must not require every field
/// to have succeeded.
/// </summary>
internal readonly record struct H264EncoderProperties(
    int? RcModeHr,
    int? MeanBitRateHr,
    int? BFramesHr,
    int? CabacHr,
    string Error)
{
    /// <summary>
    /// An HRESULT counts as success when non-negative; both rate-control readbacks must succeed,
    /// while a null (never queried) counts as failure.
    /// </summary>
    public bool RateControlOk => RcModeHr is >= 0 && MeanBitRateHr is >= 0;
    /// <summary>
    /// Only the readback status is checked, not that the returned B-frame count is zero.
    /// </summary>
    public bool BFramesBanConfirmed => BFramesHr is >= 0;
}

/// <summary>
/// Inventory of the H.264 encoder MFT registered in a sink-writer's video encoder
/// stage, populated via IMFSinkWriterEx::GetTransformForStream when available plus
/// IMFTransform::GetOutputCurrentType for Profile/Level readback.
/// </summary>
internal readonly record struct H264EncoderChainInfo(
    int TransformCount,
    string? EncoderMftName,
    bool IsHardwareMft,
    uint? NegotiatedProfile,
    uint? NegotiatedLevel);
