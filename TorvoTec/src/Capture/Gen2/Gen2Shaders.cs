using Vortice.Direct3D;
using Vortice.Direct3D11;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;

namespace TorvoTec.Capture.Gen2;

internal static class Gen2Shaders
{
    // One 16x16 dispatch covers a 32x32 source block: each thread reads a 2x2 quad
    // with an offset linear sampler and writes BT.709 limited-range NV12.
    public const string ConvertBgraToNv12 = @"
Texture2D<float3> Input : register(t0);
RWTexture2D<unorm float>  OutY  : register(u0);
RWTexture2D<unorm float2> OutUV : register(u1);
SamplerState LinearSampler : register(s0);

// BT.709 RGB->YUV rows
static const float3 YR = {  0.2126,  0.7152,  0.0722 };
static const float3 UR = { -0.1146, -0.3854,  0.5    };
static const float3 VR = {  0.5,    -0.4542, -0.0458 };
// limited (video) range
static const float RANGE_Y   = 219.0 / 255.0;
static const float OFFSET_Y  = 16.0 / 255.0;
static const float RANGE_UV  = 224.0 / 255.0;
static const float OFFSET_UV = 0.5 / 255.0 + 0.5;

[numthreads(16, 16, 1)]
void main(uint3 P : SV_DispatchThreadID)
{
    uint4 Pos4 = P.xyxy * 2 + uint4(0, 0, 1, 1);

    float2 InSize;
    Input.GetDimensions(InSize.x, InSize.y);

    float2 ColorPos = float2(Pos4.xy) / InSize;
    float3 C0 = Input.SampleLevel(LinearSampler, ColorPos, 0, int2(0, 1));
    float3 C1 = Input.SampleLevel(LinearSampler, ColorPos, 0, int2(1, 1));
    float3 C = lerp(C0, C1, 0.5);

    OutUV[P.xy] = float2(dot(UR, C), dot(VR, C)) * RANGE_UV + OFFSET_UV;

    OutY[Pos4.xy] = dot(YR, Input[Pos4.xy]) * RANGE_Y + OFFSET_Y;
    OutY[Pos4.zy] = dot(YR, Input[Pos4.zy]) * RANGE_Y + OFFSET_Y;
    OutY[Pos4.xw] = dot(YR, Input[Pos4.xw]) * RANGE_Y + OFFSET_Y;
    OutY[Pos4.zw] = dot(YR, Input[Pos4.zw]) * RANGE_Y + OFFSET_Y;
}
";

    /// <summary>
    /// Alpha-blends a straight-alpha cursor sprite into the packed BGRA mailbox. It is launched
    /// over the sprite size in 8x8 groups.
    /// </summary>
    public const string BlendCursorOntoMailbox = @"
Texture2D<float4> Cursor : register(t0);
RWTexture2D<uint> Mailbox : register(u0);

cbuffer CursorPlacement : register(b0)
{
    int2 TopLeft;      // cursor rect origin in mailbox pixels
    int2 CursorSize;   // cursor sprite dimensions
    int2 MailboxSize;  // mailbox dimensions (clip guard)
    int2 _pad;
};

static uint PackToBGRA(float3 Color)
{
    const uint3 Pack = { 1 << 16, 1 << 8, 1 };
    return dot(uint3(saturate(Color.rgb) * 255 + 0.5), Pack) | 0xff000000;
}

static float3 UnpackBGRA(uint Value)
{
    return float3((Value >> 16) & 0xff, (Value >> 8) & 0xff, Value & 0xff) / 255.0;
}

[numthreads(8, 8, 1)]
void main(uint3 P : SV_DispatchThreadID)
{
    if ((int)P.x >= CursorSize.x || (int)P.y >= CursorSize.y)
    {
        return;
    }

    int2 Dest = TopLeft + int2(P.xy);
    if (Dest.x < 0 || Dest.y < 0 || Dest.x >= MailboxSize.x || Dest.y >= MailboxSize.y)
    {
        return;
    }

    float4 Src = Cursor[P.xy]; // straight-alpha BGRA sprite (DrawIconEx output)
    if (Src.a <= 0.0)
    {
        return;
    }

    float3 Background = UnpackBGRA(Mailbox[uint2(Dest)]);
    float3 Blended = lerp(Background, Src.rgb, Src.a);
    Mailbox[uint2(Dest)] = PackToBGRA(Blended);
}
";
}

internal enum Gen2AcquireOutcome
{
    /// <summary>
    /// Timeout means no frame arrived within the wait. CursorOnly means only the pointer changed.
    /// </summary>
    Timeout,
    DesktopUpdate,
    CursorOnly,
}

internal interface IGen2FrameSink
{
    /// <summary>
    /// bypassPacing lets a caller force a frame through even when the frame-rate gate would drop
    /// it.
    /// </summary>
    bool ShouldDeliverFrame(long sourceQpc, long captureQpc, bool bypassPacing = false);
    void DeliverFrame(
        ID3D11Texture2D ownerDeviceTexture,
        long sourceQpc,
        long captureQpc,
        TimestampKind timestampKind,
        TimestampQuality timestampQuality);
    void DeliverCursorOnlyFrame(long sourceQpc);
    void SourceFailed(string stage, Exception ex);
    void SourceAccessDenied();
    void RecordAcquireOutcome(Gen2AcquireOutcome outcome, long accumulatedFrames);
}
