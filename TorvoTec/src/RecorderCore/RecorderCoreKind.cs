/*
 * Public enum choosing between two recorder core variants.
 */
namespace TorvoTec.RecorderCore;

public enum RecorderCoreKind
{
    CpuV1, GpuV2,
}
