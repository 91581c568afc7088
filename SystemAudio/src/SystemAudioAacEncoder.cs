/*
 * Declares the P/Invoke bindings and matching blittable structs for the FDK AAC encoder library,
 * plus constants for its error codes, buffer identifiers and parameter IDs. Native calls return a
 * uint status that callers compare against these codes. The structs use sequential layout so
 * pointers to them can be passed straight to aacEncEncode, aacEncInfo and aacEncGetLibInfo.
 * ReadVersion fills a stack array of LibInfo records through aacEncGetLibInfo and scans it for the
 * AAC encoder module's version string.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;

namespace SystemAudio;

internal enum BoundedDrainOutcome
{
    Ok = 0,
    Wedged = 1,
    Error = 2,
}

/// <summary>
/// Status codes are plain uint constants rather than an enum, so the raw return values of the
/// extern functions compare against them without casts.
/// </summary>
internal static class AacencError
{
    public const uint Ok = 0x0000u;
    public const uint InvalidHandle = 0x0020u;
    public const uint MemoryError = 0x0021u;
    public const uint UnsupportedParameter = 0x0022u;
    public const uint InvalidConfig = 0x0023u;
    public const uint InitError = 0x0040u;
    public const uint InitAacError = 0x0041u;
    public const uint InitSbrError = 0x0042u;
    public const uint InitTpError = 0x0043u;
    public const uint InitMetaError = 0x0044u;
    public const uint InitMpsError = 0x0045u;
    public const uint EncodeError = 0x0060u;
    public const uint EncodeEof = 0x0080u;
}

internal static class AacencBufferId
{
    public const int InAudioData = 0;
    public const int InAncillaryData = 1;
    public const int InMetadataSetup = 2;
    public const int OutBitstreamData = 3;
    public const int OutAuSizes = 4;
}

internal enum PacketSampleLayout
{
    Int16 = 0,
    Int32 = 1,
    Float32 = 2,
}

/// <summary>
/// The uint underlying type lets members pass by value as the param argument of aacEncoder_SetParam
/// and aacEncoder_GetParam.
/// </summary>
internal enum AacencParam : uint
{
    AACENC_AOT = 0x0100,
    AACENC_BITRATE = 0x0101,
    AACENC_BITRATEMODE = 0x0102,
    AACENC_SAMPLERATE = 0x0103,
    AACENC_SBR_MODE = 0x0104,
    AACENC_GRANULE_LENGTH = 0x0105,
    AACENC_CHANNELMODE = 0x0106,
    AACENC_CHANNELORDER = 0x0107,
    AACENC_SBR_RATIO = 0x0108,
    AACENC_AFTERBURNER = 0x0200,
    AACENC_BANDWIDTH = 0x0203,
    AACENC_PEAK_BITRATE = 0x0207,
    AACENC_TRANSMUX = 0x0300,
    AACENC_HEADER_PERIOD = 0x0301,
    AACENC_SIGNALING_MODE = 0x0302,
    AACENC_TPSUBFRAMES = 0x0303,
    AACENC_AUDIOMUXVER = 0x0304,
    AACENC_PROTECTION = 0x0306,
    AACENC_ANCILLARY_BITRATE = 0x0500,
    AACENC_METADATA_MODE = 0x0600,
    AACENC_CONTROL_STATE = 0xFF00,
    AACENC_NONE = 0xFFFF,
}

/// <summary>
/// FDK AAC P/Invoke跳板.
/// </summary>
internal static class FdkAacInterop
{
    public const string Library = "fdk-aac.dll";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern uint aacEncOpen(out nint phAacEncoder, uint encModules, uint maxChannels);

    /// <summary>
    /// The handle is passed by ref, so the native side can write back to the caller's variable
    /// while closing.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern uint aacEncClose(ref nint phAacEncoder);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern uint aacEncoder_SetParam(nint hAacEncoder, AacencParam param, uint value);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern uint aacEncoder_GetParam(nint hAacEncoder, AacencParam param);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern uint aacEncInfo(nint hAacEncoder, AacencInfoStruct* pInfo);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern uint aacEncEncode(
        nint hAacEncoder, AacencBufDesc* inBufDesc, AacencBufDesc* outBufDesc,
        AacencInArgs* inargs, AacencOutArgs* outargs);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern uint aacEncGetLibInfo(LibInfo* info);
}

/// <summary>
/// Field order and sizes must match the native struct exactly, because aacEncInfo writes through
/// the pointer; the fixed buffer keeps ConfBuf's 64 bytes inline.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct AacencInfoStruct
{
    public uint MaxOutBufBytes;
    public uint MaxAncBytes;
    public uint InBufFillLevel;
    public uint InputChannels;
    public uint FrameLength;
    public uint Delay;
    public uint DelayCore;
    public fixed byte ConfBuf[64];
    public uint ConfSize;
}

[StructLayout(LayoutKind.Sequential)]
internal struct AacencInArgs
{
    public int NumInSamples;
    public int NumAncBytes;
}

[StructLayout(LayoutKind.Sequential)]
internal struct AacencOutArgs
{
    public int NumOutBytes;
    public int NumInSamples;
    public int NumAncBytes;
    public int BitResState;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct LibInfo
{
    public nint Title;
    public nint BuildDate;
    public nint BuildTime;
    public int ModuleId;
    public int Version;
    public uint Flags;
    public fixed byte VersionStr[32];

    /// <summary>
    /// ModuleLast sizes the array ReadVersion hands to aacEncGetLibInfo, and ModuleAacEnc is the
    /// ModuleId it searches for.
    /// </summary>
    public const int ModuleLast = 39;
    public const int ModuleAacEnc = 4;
}

sealed partial class AacEncoder
{
    /// <summary>The library's AAC-encoder module version, e.g. "4.0.0"; "unknown" when it lists none.</summary>
    static unsafe string ReadVersion()
    {
        LibInfo* modules = stackalloc LibInfo[LibInfo.ModuleLast];
        // Zeroing the stack block means any entry the library leaves unwritten has ModuleId 0, so
        // it can never match ModuleAacEnc (4) during the scan.
        new Span<byte>(modules, sizeof(LibInfo) * LibInfo.ModuleLast).Clear();
        // A non-OK status returns "unknown" at once, without reading entries that may be only
        // partly filled.
        if (FdkAacInterop.aacEncGetLibInfo(modules) != AacEncOk) return "unknown";
        // All 39 entries are checked in order, and the first whose ModuleId is 4 supplies the
        // result, read from its 32-byte VersionStr.
        for (var i = 0; i < LibInfo.ModuleLast; i++)
            if (modules[i].ModuleId == LibInfo.ModuleAacEnc)
                return ReadAscii(modules[i].VersionStr, 32);
        return "unknown";
    }
}
