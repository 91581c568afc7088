using System;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using VMG = Vortice.MediaFoundation.MediaTypeGuids;

namespace TorvoTec.RecorderCore.Encode;

/// <summary>
/// OBS-grade H.264 hardware encoder configuration (High profile, CABAC, zero B-frames).
/// Also reads back the encoder chain of a sink writer and disables frame-rate
/// conversion in its video processor.
/// </summary>
internal static class H264EncoderConfig
{
    internal static readonly Guid H264Subtype = new("34363248-0000-0010-8000-00aa00389b71");

    // eAVEncH264VProfile_High — OBS sets this on the output type MF_MT_MPEG2_PROFILE.
    private const uint EAVEncH264VProfileHigh = 100;

    // ICodecAPI property GUIDs (codecapi.h).
    private static readonly Guid CodecApiRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private static readonly Guid CodecApiMeanBitRate     = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CodecApiBPictureCount   = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    private static readonly Guid CodecApiCabacEnable     = new("ee6cad62-d305-4248-a50e-e1b255f7caf8");
    private static readonly Guid CodecApiIid             = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");

    // MF_XVP_DISABLE_FRC: suppresses frame-rate conversion in the video
    // processor MFT inserted by the sink writer when input/output frame rates differ.
    private static readonly Guid MfXvpDisableFrc =
        new(0x2C0AFA19, 0x7A97, 0x4D5A, 0x9E, 0xE8, 0x16, 0xD4, 0xFC, 0x51, 0x8D, 0x8C);

    private static readonly Guid IidIPropertyStore = new("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");

    [DllImport("propsys.dll", ExactSpelling = true)]
    private static extern int PSCreateMemoryPropertyStore(ref Guid riid, out nint propertyStore);

    private struct PropertyKey
    {
        public Guid Fmtid;
        public uint Pid;
    }

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct Variant
    {
        [FieldOffset(0)] public ushort Vt;
        [FieldOffset(8)] public uint UlVal;
        [FieldOffset(8)] public short BoolVal;

        public static Variant UI4(uint value) => new() { Vt = 19, UlVal = value };
        public static Variant Bool(bool value) => new() { Vt = 11, BoolVal = value ? (short)-1 : (short)0 };
    }

    // ---- Helpers ----

    public static void SetUInt32(IMFAttributes attributes, Guid key, uint value)
    {
        attributes.Set(key, value);
    }

    // ---- Output type (must be set before encoder can be created) ----

    /// <summary>
    /// Packs a 64-bit MF attribute value from two 32-bit halves.
    /// MF packs size and rate as { High, Low } pairs: FrameSize = (width &lt;&lt; 32) | height.
    /// </summary>
    private static ulong Pack(int high, int low)
        => ((ulong)(uint)high << 32) | (uint)low;

    /// <summary>
    /// profile Legacy never gets Mpeg2Profile; only the default profile sets High, so other
    /// profiles leave the encoder to pick. Call before creating the encoder, since the type must
    /// exist first.
    /// </summary>
    public static IMFMediaType CreateOutputMediaType(int width, int height, int framesPerSecond, uint avgBitrateBps, H264WireProfile profile)
    {
        var t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        t.Set(MediaTypeAttributeKeys.Subtype, H264Subtype);

        // Default and Legacy are the only profiles the code branches on; any other value gets
        // neither High nor AllSamplesIndependent.
        if (profile == default(H264WireProfile))
        {
            // High profile — mirrors OBS: obs->cur_out_type.Set(MF_MT_MPEG2_PROFILE, eAVEncH264VProfile_High)
            SetUInt32(t, MediaTypeAttributeKeys.Mpeg2Profile, EAVEncH264VProfileHigh);
        }

        // Stored unchecked; zero is passed through unchanged.
        SetUInt32(t, MediaTypeAttributeKeys.AvgBitrate, avgBitrateBps);

        // MFVideoInterlace_Progressive == 2.
        SetUInt32(t, MediaTypeAttributeKeys.InterlaceMode, 2u);

        // FrameSize packs width as the high 32 bits and height as the low 32 bits.
        t.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
        // FrameRate packs numerator as the high 32 bits and denominator as the low 32 bits.
        t.Set(MediaTypeAttributeKeys.FrameRate, Pack(framesPerSecond, 1));
        // PixelAspectRatio packs numerator as the high 32 bits and denominator as the low 32 bits.
        t.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));

        if (profile == H264WireProfile.Legacy)
        {
            // Required for hardware H.264 MFT to correctly cut and frame samples (OBS).
            SetUInt32(t, MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
        }

        return t;
    }

    // ---- ICodecAPI extended attributes ----

    /// <summary>
    /// Creates the encoding-parameter bag with BPictureCount=0 and CABAC enabled.
    /// Source: CODECAPI_AVEncMPVDefaultBPictureCount, CODECAPI_AVEncH264CABACEnable.
    /// </summary>
    public static IMFAttributes CreateHighProfileEncodingParameters()
    {
        // Capacity 2 is only an initial size hint matching the two keys set below.
        var ep = MediaFactory.MFCreateAttributes(2u);
        SetUInt32(ep, CodecApiBPictureCount, 0u);
        SetUInt32(ep, CodecApiCabacEnable, 1u);
        return ep;
    }

    // ---- Encoder chain ----

    public static string? DisableFrameRateConversion(IMFSinkWriter writer, int streamIndex)
    {
        try
        {
            using var sinkEx = writer.QueryInterface<IMFSinkWriterEx>();
            foreach (var (_, transform) in TransformChain(sinkEx, streamIndex))
            {
                // Each transform is released every iteration, including ones whose attributes are
                // null.
                using (transform)
                {
                    // Set on every transform in the stream, not only the video processor;
                    // transforms without attributes are skipped.
                    transform.Attributes?.Set(MfXvpDisableFrc, 1u);
                }
            }

            // null means success; a non-null result carries the failure message instead of
            // throwing.
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// The stream's transforms in order, each with its category and the caller's to release. No upper
    /// bound: the walk ends only when GetTransformForStream throws for an index past the last transform.
    /// Any SharpGen failure is treated as the end of the chain, so a real error mid-chain also stops the
    /// walk silently.
    /// </summary>
    private static IEnumerable<(Guid Category, IMFTransform Transform)> TransformChain(IMFSinkWriterEx sinkEx, int streamIndex)
    {
        for (int i = 0; ; i++)
        {
            Guid category;
            IMFTransform transform;
            try { sinkEx.GetTransformForStream(streamIndex, i, out category, out transform); }
            catch (SharpGenException) { yield break; }
            yield return (category, transform);
        }
    }

    /// <summary>
    /// Never throws; every field keeps its default when the chain cannot be walked, so callers must
    /// treat nulls and false as unknown.
    /// </summary>
    public static H264EncoderChainInfo TryReadEncoderInfo(IMFSinkWriter writer, int streamIndex)
    {
        int transformCount = 0;
        string? name = null;
        bool isHardware = false;
        uint? negotiatedProfile = null;
        uint? negotiatedLevel = null;

        try
        {
            using var sinkEx = writer.QueryInterface<IMFSinkWriterEx>();
            foreach (var (category, transform) in TransformChain(sinkEx, streamIndex))
            {
                using (transform)
                {
                    // Counts every transform in the chain, encoders or not.
                    transformCount++;

                    // If several encoders appear, the last one read wins for name, hardware flag
                    // and profile/level.
                    if (category != TransformCategoryGuids.VideoEncoder) continue;

                    try
                    {
                        var attrs = transform.Attributes;
                        if (attrs is not null)
                        {
                            try { name = attrs.GetString(TransformAttributeKeys.MftFriendlyNameAttribute); } catch { }
                            try
                            {
                                var hwUrl = attrs.GetString(TransformAttributeKeys.MftEnumHardwareUrlAttribute);
                                // Hardware is inferred only from a non-empty hardware URL
                                // attribute.
                                isHardware = !string.IsNullOrEmpty(hwUrl);
                            }
                            catch { isHardware = false; }
                        }
                    }
                    catch { }

                    try
                    {
                        // Reads stream 0 of the encoder, the type actually negotiated rather than
                        // the one requested.
                        using var negotiated = transform.GetOutputCurrentType(0);
                        // Missing attributes leave the previous value, so absence is reported as
                        // null.
                        if (negotiated.GetUInt32(MediaTypeAttributeKeys.Mpeg2Profile, out var p).Success)
                            negotiatedProfile = p;
                        if (negotiated.GetUInt32(MediaTypeAttributeKeys.Mpeg2Level, out var l).Success)
                            negotiatedLevel = l;
                    }
                    catch { }
                }
            }
        }
        catch { /* transform index hook not exposed by this Windows version */ }

        return new H264EncoderChainInfo(transformCount, name, isHardware, negotiatedProfile, negotiatedLevel);
    }

    // ---- ICodecAPI on the stream's encoder MFT ----

    // eAVEncCommonRateControlMode_UnconstrainedVBR: the encoder aims at the mean bitrate.
    private const uint RateControlUnconstrainedVbr = 2;

    /// <summary>
    /// Sets the stream encoder's rate control (unconstrained VBR at <paramref name="targetBitrate"/>)
    /// through ICodecAPI, and, where the caller permits setting them, the B-frame count to zero and
    /// CABAC on. Each field is the HRESULT of its set (null when not set); Error says why the encoder
    /// could not be reached.
    /// </summary>
    public static H264EncoderProperties ConfigureEncoderProperties(IMFSinkWriter writer, int streamIndex, uint targetBitrate,
        bool permitBFrames, bool permitCabac)
    {
        var codecApi = OpenCodecApi(writer, streamIndex, out var error);
        if (codecApi == 0) return new H264EncoderProperties(null, null, null, null, error);
        try
        {
            return new H264EncoderProperties(
                SetCodecValue(codecApi, CodecApiRateControlMode, Variant.UI4(RateControlUnconstrainedVbr)),
                SetCodecValue(codecApi, CodecApiMeanBitRate, Variant.UI4(targetBitrate)),
                permitBFrames ? SetCodecValue(codecApi, CodecApiBPictureCount, Variant.UI4(0)) : null,
                permitCabac ? SetCodecValue(codecApi, CodecApiCabacEnable, Variant.Bool(true)) : null,
                null!);
        }
        finally
        {
            Marshal.Release(codecApi);
        }
    }

    /// <summary>The encoder's B-frame count and CABAC setting as it reports them; null where it cannot.</summary>
    public static (uint? Num, bool? Cabac) TryReadBackEncoderProperties(IMFSinkWriter writer, int streamIndex)
    {
        var codecApi = OpenCodecApi(writer, streamIndex, out _);
        if (codecApi == 0) return (null, null);
        try
        {
            uint? frames = GetCodecValue(codecApi, CodecApiBPictureCount, out var count) >= 0 && count.Vt == Variant.UI4(0).Vt ? count.UlVal : null;
            bool? cabac = GetCodecValue(codecApi, CodecApiCabacEnable, out var flag) >= 0 && flag.Vt == Variant.Bool(false).Vt ? flag.BoolVal != 0 : null;
            return (frames, cabac);
        }
        finally
        {
            Marshal.Release(codecApi);
        }
    }

    /// <summary>
    /// The encoder configuration store a High-profile sink writer is created with: an in-memory
    /// property store holding zero B-frames and CABAC on (keys are the CODECAPI GUIDs, pid 0). The
    /// caller owns the returned reference; zero with the failure when it cannot be made.
    /// </summary>
    public static IntPtr CreateHighProfileEncoderConfigStore(out string failure)
    {
        try
        {
            var iid = IidIPropertyStore;
            var hr = PSCreateMemoryPropertyStore(ref iid, out var store);
            if (hr < 0 || store == 0)
            {
                failure = $"PSCreateMemoryPropertyStore hr={FormatHr(hr)}";
                return IntPtr.Zero;
            }
            foreach (var (key, value) in new[] { (CodecApiBPictureCount, Variant.UI4(0)), (CodecApiCabacEnable, Variant.Bool(true)) })
            {
                hr = SetStoreValue(store, new PropertyKey { Fmtid = key, Pid = 0 }, value);
                if (hr < 0)
                {
                    Marshal.Release(store);
                    failure = $"IPropertyStore.SetValue {key} hr={FormatHr(hr)}";
                    return IntPtr.Zero;
                }
            }
            failure = "";
            return store;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            failure = "propsys unavailable: " + ex.Message;
            return IntPtr.Zero;
        }
    }

    /// <summary>The stream's video encoder as ICodecAPI (an owned reference), or zero with the reason.</summary>
    private static nint OpenCodecApi(IMFSinkWriter writer, int streamIndex, out string error)
    {
        try
        {
            using var sinkEx = writer.QueryInterface<IMFSinkWriterEx>();
            foreach (var (category, transform) in TransformChain(sinkEx, streamIndex))
            {
                using (transform)
                {
                    if (category != TransformCategoryGuids.VideoEncoder) continue;
                    if (transform.QueryInterface(CodecApiIid, out var codecApi).Success && codecApi != 0)
                    {
                        error = "";
                        return codecApi;
                    }
                    error = "encoder has no ICodecAPI";
                    return 0;
                }
            }
            error = "no video encoder in the stream's transform chain";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        return 0;
    }

    // ICodecAPI's vtable: IUnknown (0-2), IsSupported, IsModifiable, GetParameterRange,
    // GetParameterValues, GetDefaultValue, GetValue (8), SetValue (9).
    private static unsafe int GetCodecValue(nint codecApi, Guid api, out Variant value)
    {
        Variant read = default;
        var hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)(*(nint**)codecApi)[8])(codecApi, &api, &read);
        value = read;
        return hr;
    }

    private static unsafe int SetCodecValue(nint codecApi, Guid api, Variant value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)(*(nint**)codecApi)[9])(codecApi, &api, &value);

    // IPropertyStore's vtable: IUnknown (0-2), GetCount, GetAt, GetValue, SetValue (6).
    private static unsafe int SetStoreValue(nint store, PropertyKey key, Variant value) =>
        ((delegate* unmanaged[Stdcall]<nint, PropertyKey*, Variant*, int>)(*(nint**)store)[6])(store, &key, &value);

    // ---- 0x%08lx formatting helper ----

    public static string FormatHr(int? hr)
    {
        // null prints as "-" so absent HRESULTs stay distinguishable from zero.
        if (hr is not { } value) return "-";
        // Negative HRESULTs print as their unsigned two's-complement form, e.g. -2147467259 gives
        // 0x80004005.
        return $"0x{value:x8}";
    }
}
