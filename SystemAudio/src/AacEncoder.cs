/*
 * Wraps a native AAC encoder handle that turns fixed blocks of interleaved 16-bit stereo PCM at 48
 * kHz into encoded access units. The constructor opens the handle, applies every parameter and
 * runs the library's all-null initialization call. It then reads back the delay, the largest
 * output size and the decoder configuration bytes, and if any step fails it closes the handle
 * before rethrowing. Encode is called once per block and Drain feeds a flush request. Dispose
 * closes the handle, after which both Encode and Drain throw ObjectDisposedException.
 */
using System.Text;

namespace SystemAudio;

/// <summary>
/// Carries the raw encoder status so callers can inspect it; the message formats it as hex padded
/// to four digits.
/// </summary>
sealed class AacEncodeException(uint error) : Exception($"AAC encode failed: 0x{error:X4}")
{
    public uint Error { get; } = error;
}

sealed partial class AacEncoder : IDisposable
{
    public const int SampleRate = 48_000;
    public const int Channels = 2;
    public const int FrameLength = 1024;
    /// <summary>
    /// Samples per Encode call, counting both channels: 2 × 1024 = 2048 shorts, or 4096 bytes of
    /// input.
    /// </summary>
    public const int SamplesPerBlock = Channels * FrameLength;
    public const int Bitrate = 256_000;
    public const int BandwidthHz = 20_000;

    const uint EncModulesAacCore = 1;
    const int PcmElementBytes = 2;
    const uint AacEncOk = 0;
    const uint AacEncEncodeEof = 0x80;
    const int InAudioData = 0;
    const int OutBitstreamData = 3;
    /// <summary>
    /// Read once on first construction and shared by all instances; a library that cannot be loaded
    /// or lacks an entry point surfaces here and is reported under the encoder_load stage.
    /// </summary>
    static readonly Lazy<string> LibraryVersion = new(ReadVersion, LazyThreadSafetyMode.ExecutionAndPublication);
    nint _handle;
    /// <summary>
    /// Drain only needs a valid pinnable buffer of block size here, because it passes -1 as the
    /// sample count instead of a real block.
    /// </summary>
    readonly short[] _flushPcm = new short[SamplesPerBlock];

    public byte[] AudioSpecificConfig { get; } = Array.Empty<byte>();

    public unsafe AacEncoder()
    {
        try { Version = LibraryVersion.Value; }
        catch (Exception error) when (error is DllNotFoundException or BadImageFormatException
            or EntryPointNotFoundException)
        { throw new AudioWriterOpenException("encoder_load", $"0x{error.HResult:X8}", error); }
        Check(FdkAacInterop.aacEncOpen(out _handle, EncModulesAacCore, Channels), "encoder_open");
        // A constructor that throws never reaches Dispose, so the catch below closes the handle
        // opened above itself.
        try
        {
            SetParam(AacencParam.AACENC_AOT, 2);
            SetParam(AacencParam.AACENC_SAMPLERATE, SampleRate);
            SetParam(AacencParam.AACENC_CHANNELMODE, 2);
            SetParam(AacencParam.AACENC_CHANNELORDER, 1);
            SetParam(AacencParam.AACENC_BITRATEMODE, 0);
            SetParam(AacencParam.AACENC_BITRATE, Bitrate);
            SetParam(AacencParam.AACENC_BANDWIDTH, BandwidthHz);
            SetParam(AacencParam.AACENC_AFTERBURNER, 1);
            SetParam(AacencParam.AACENC_TRANSMUX, 0);
            SetParam(AacencParam.AACENC_SIGNALING_MODE, 0);
            SetParam(AacencParam.AACENC_GRANULE_LENGTH, FrameLength);
            // This all-null encode call makes the library apply the parameters set above, so it
            // must come after every SetParam and before aacEncInfo, whose values depend on them.
            Check(FdkAacInterop.aacEncEncode(_handle, null, null, null, null), "encoder_init");
            AacencInfoStruct info;
            Check(FdkAacInterop.aacEncInfo(_handle, &info), "encoder_info");
            // Encode and Drain assume one access unit per 1024-frame block, so a library that
            // settled on another frame length is refused at open time.
            if (info.FrameLength != FrameLength)
                throw new AudioWriterOpenException("encoder_info", "0x0040", null);
            Delay = (int)info.Delay;
            MaxOutBufBytes = (int)info.MaxOutBufBytes;
            // The copy is capped at 64 bytes, so a larger reported ConfSize yields a truncated
            // config rather than a longer read.
            int length = (int)Math.Min(info.ConfSize, 64u);
            AudioSpecificConfig = new byte[length];
            new ReadOnlySpan<byte>(info.ConfBuf, length).CopyTo(AudioSpecificConfig);
        }
        catch { Close(); throw; }
    }

    public int Delay { get; }
    public int MaxOutBufBytes { get; }
    public string Version { get; }

    /// <summary>
    /// Takes exactly one block of interleaved left/right samples and returns the bytes written into
    /// accessUnit, which may be 0; size accessUnit from MaxOutBufBytes.
    /// </summary>
    public int Encode(ReadOnlySpan<short> pcm, Span<byte> accessUnit)
    {
        if (pcm.Length != SamplesPerBlock)
            throw new ArgumentException($"Expected {SamplesPerBlock} samples but received {pcm.Length}.", nameof(pcm));
        return Run(pcm, accessUnit, SamplesPerBlock);
    }

    /// <summary>
    /// The -1 sample count asks the encoder to flush what it still holds, and the end-of-stream
    /// status comes back as 0.
    /// </summary>
    public int Drain(Span<byte> accessUnit) => Run(_flushPcm, accessUnit, -1);

    /// <summary>
    /// Each span is described as a single-buffer descriptor whose fields point at stack locals;
    /// they stay valid because the native call finishes inside the fixed block.
    /// </summary>
    unsafe int Run(ReadOnlySpan<short> pcm, Span<byte> accessUnit, int numInSamples)
    {
        if (_handle == nint.Zero) throw new ObjectDisposedException(nameof(AacEncoder));
        fixed (short* pcmPointer = &pcm.GetPinnableReference())
        fixed (byte* outPointer = &accessUnit.GetPinnableReference())
        {
            void* inputBuffer = pcmPointer;
            int inputIdentifier = InAudioData;
            int inputSize = pcm.Length * PcmElementBytes;
            int inputElementSize = PcmElementBytes;
            void* outputBuffer = outPointer;
            int outputIdentifier = OutBitstreamData;
            int outputSize = accessUnit.Length;
            int outputElementSize = 1;
            AacencBufDesc input = new()
            {
                NumBufs = 1,
                Bufs = &inputBuffer,
                BufferIdentifiers = &inputIdentifier,
                BufSizes = &inputSize,
                BufElSizes = &inputElementSize
            };
            AacencBufDesc output = new()
            {
                NumBufs = 1,
                Bufs = &outputBuffer,
                BufferIdentifiers = &outputIdentifier,
                BufSizes = &outputSize,
                BufElSizes = &outputElementSize
            };
            AacencInArgs inArgs = new() { NumInSamples = numInSamples, NumAncBytes = 0 };
            AacencOutArgs outArgs;
            uint error = FdkAacInterop.aacEncEncode(_handle, &input, &output, &inArgs, &outArgs);
            // End-of-stream after a drain is a normal finish, not an error.
            if (error == AacEncEncodeEof) return 0;
            if (error != AacEncOk) throw new AacEncodeException(error);
            // A negative byte count is treated as nothing written.
            return Math.Max(0, outArgs.NumOutBytes);
        }
    }

    void SetParam(AacencParam param, uint value) =>
        Check(FdkAacInterop.aacEncoder_SetParam(_handle, param, value), "encoder_param");

    /// <summary>
    /// Every open-time failure becomes an AudioWriterOpenException tagged with its stage name,
    /// while per-block failures in Run raise AacEncodeException instead.
    /// </summary>
    static void Check(uint error, string stage)
    {
        if (error != AacEncOk)
            throw new AudioWriterOpenException(stage, $"0x{error:X4}", null);
    }

    void Close()
    {
        // A second Close or Dispose sees the zeroed handle and does nothing.
        if (_handle == nint.Zero) return;
        FdkAacInterop.aacEncClose(ref _handle);
        _handle = nint.Zero;
    }

    public void Dispose() => Close();

    /// <summary>
    /// Reads a NUL-terminated ASCII string from a fixed-size native buffer and stops at capacity if
    /// no terminator appears, so an unterminated 8-byte buffer yields all 8 characters.
    /// </summary>
    static unsafe string ReadAscii(byte* text, int capacity)
    {
        int length = 0;
        for (; length < capacity && text[length] != 0; ++length) { }
        return Encoding.ASCII.GetString(text, length);
    }
}
