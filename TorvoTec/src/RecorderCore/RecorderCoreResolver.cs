namespace TorvoTec.RecorderCore;

// RecorderCoreKind stands in RecorderCoreKind.cs ({ CpuV1, GpuV2 }, what every caller uses).
public sealed record RecorderCoreResolution(RecorderCoreKind Kind, string Source);
