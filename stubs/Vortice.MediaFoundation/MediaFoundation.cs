// Stand-in for the Vortice.MediaFoundation package (not served by the registry here): only the members
// this project calls, COM types as SharpGen ComObjects like the package's. MFStartup/MFShutdown have
// nothing to start here. The sink writer does plain work on the file it is given: it creates it,
// appends each written sample's bytes, and closes it on Finalize. It is not a muxer, and it has no
// encoder chain; no transform is registered and no DXGI surface can be wrapped. On Windows the real
// package replaces this project (README).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;

    public static Result MFShutdown() => Result.Ok;

    /// <summary>
    /// The URL is opened as a plain file and gets the raw bytes of each sample. The attributes are
    /// ignored. Media Foundation instead picks a container from the URL or the attributes and
    /// writes that container.
    /// </summary>
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, object? byteStream, IMFAttributes? attributes) => new(url);
    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFSample MFCreateSample() => new();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);
    public static IMFAttributes MFCreateAttributes(uint initialSize) => new();

    /// <summary>
    /// The surface is ignored, and the sample has no buffer. Media Foundation wraps a given surface
    /// in a buffer of the sample.
    /// </summary>
    public static Result MFCreateVideoSampleFromSurface(object? surface, out IMFSample sample)
    {
        sample = new IMFSample();
        return Result.Ok;
    }

    /// <summary>There are no DXGI surfaces here to wrap.</summary>
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex, bool bottomUpWhenLinear) =>
        throw new SharpGenException(Result.NotImplemented);

    public static Result MFCreateDXGIDeviceManager(out int resetToken, out IMFDXGIDeviceManager deviceManager)
    {
        resetToken = Environment.TickCount;
        deviceManager = new IMFDXGIDeviceManager(resetToken);
        return Result.Ok;
    }

    /// <summary>No transform is registered here: the enumeration finds none.</summary>
    public static Result MFTEnum2(Guid category, uint flags, RegisterTypeInfo inputType, RegisterTypeInfo outputType, IMFAttributes? attributes,
        out nint activates, out int count)
    {
        (activates, count) = (0, 0);
        return Result.Ok;
    }
}

public class IMFAttributes : ComObject
{
    private readonly Dictionary<Guid, object?> _values = new();

    public IMFAttributes() { }

    public IMFAttributes(nint nativePointer) : base(nativePointer) { }

    public void Set<T>(Guid key, T value) => _values[key] = value;

    public string GetString(Guid key) =>
        _values.TryGetValue(key, out var value) && value is string text ? text : throw new SharpGenException(Result.InvalidArg);

    public Result GetUInt32(Guid key, out uint value)
    {
        var found = _values.TryGetValue(key, out var stored) && stored is uint;
        value = found ? (uint)stored! : 0;
        return found ? Result.Ok : Result.InvalidArg;
    }
}

public sealed class IMFMediaType : IMFAttributes { }

public sealed class IMFActivate : IMFAttributes
{
    public IMFActivate(nint nativePointer) : base(nativePointer) { }
}

public sealed class IMFMediaBuffer : ComObject
{
    private nint _data;

    internal IMFMediaBuffer(int maxLength)
    {
        MaxLength = maxLength;
        _data = Marshal.AllocHGlobal(Math.Max(maxLength, 1));
    }

    public int MaxLength { get; }
    /// <summary>
    /// Nothing checks this against MaxLength. Media Foundation refuses a current length above the
    /// maximum.
    /// </summary>
    public int CurrentLength { get; set; }

    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        buffer = _data;
        maxLength = MaxLength;
        currentLength = CurrentLength;
    }

    public void Unlock() { }

    internal byte[] ToArray()
    {
        var bytes = new byte[CurrentLength];
        Marshal.Copy(_data, bytes, 0, bytes.Length);
        return bytes;
    }

    protected override void DisposeCore(nint nativePointer, bool disposing)
    {
        if (_data != 0) Marshal.FreeHGlobal(_data);
        _data = 0;
        base.DisposeCore(nativePointer, disposing);
    }
}

public sealed class IMFSample : IMFAttributes
{
    internal List<IMFMediaBuffer> Buffers { get; } = new();

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }
    public void AddBuffer(IMFMediaBuffer buffer) => Buffers.Add(buffer);
}

/// <summary>A sample that calls its allocator back when released; kept for the callback it is given.</summary>
public sealed class IMFTrackedSample : ComObject
{
    public IMFAsyncCallback? Allocator { get; private set; }

    public void SetAllocator(IMFAsyncCallback sampleAllocator, object? unkState) => Allocator = sampleAllocator;
}

public sealed class IMFDXGIDeviceManager : ComObject
{
    private readonly int _resetToken;

    internal IMFDXGIDeviceManager(int resetToken) => _resetToken = resetToken;

    public ComObject? Device { get; private set; }

    public void ResetDevice(ComObject device, int resetToken)
    {
        if (resetToken != _resetToken) throw new SharpGenException(Result.InvalidArg);
        Device = device;
    }
}

public sealed class IMFAsyncResult : ComObject
{
    private readonly ComObject? _object;

    public IMFAsyncResult(ComObject? item) => _object = item;

    public ComObject? GetObject() => _object;
}

public interface IMFAsyncCallback : ICallbackable
{
    Result GetParameters(out AsyncCallbackFlags flags, out int queue);
    Result Invoke(IMFAsyncResult asyncResult);
}

[Flags]
public enum AsyncCallbackFlags { None = 0, FastIOProcessingCallback = 1, SignalCallback = 2, BlockingCallback = 4, ReplyCallback = 8 }

public enum VideoInterlaceMode { Unknown = 0, Progressive = 2 }

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>
/// The sink writer: it creates the file it is given, appends each written sample's bytes, and closes it
/// on Finalize. It has no transform chain (it encodes nothing).
/// </summary>
public sealed class IMFSinkWriter : ComObject
{
    private FileStream? _file;
    private readonly List<IMFMediaType> _streams = new();
    private bool _writing;

    internal IMFSinkWriter(string url) => _file = new FileStream(url, FileMode.Create, FileAccess.Write, FileShare.Read);

    public int AddStream(IMFMediaType targetMediaType)
    {
        _streams.Add(targetMediaType);
        return _streams.Count - 1;
    }

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters) => Stream(streamIndex);

    public void BeginWriting() => _writing = true;

    public void WriteSample(int streamIndex, IMFSample sample)
    {
        Stream(streamIndex);
        if (!_writing || _file is null) throw new InvalidOperationException("the sink writer is not writing");
        foreach (var buffer in sample.Buffers) _file.Write(buffer.ToArray());
    }

    public void NotifyEndOfSegment(int streamIndex) => Stream(streamIndex);

    /// <summary>Only the extended writer interface is offered.</summary>
    public new T QueryInterface<T>() where T : ComObject =>
        typeof(T) == typeof(IMFSinkWriterEx) ? (T)(ComObject)new IMFSinkWriterEx() : throw new SharpGenException(Result.NoInterface);

#pragma warning disable CS0465 // the callers name the writer's final step Finalize; it is not a destructor
    public void Finalize()
    {
        if (_file is null) throw new InvalidOperationException("the sink writer is closed");
        _file.Flush();
        Close();
    }
#pragma warning restore CS0465

    protected override void DisposeCore(nint nativePointer, bool disposing)
    {
        Close();
        base.DisposeCore(nativePointer, disposing);
    }

    private void Close()
    {
        _file?.Dispose();
        _file = null;
        _writing = false;
    }

    private void Stream(int streamIndex)
    {
        if (streamIndex < 0 || streamIndex >= _streams.Count) throw new ArgumentOutOfRangeException(nameof(streamIndex));
    }
}

/// <summary>The writer's transform chain: this writer writes samples as given, so the chain is empty.</summary>
public sealed class IMFSinkWriterEx : ComObject
{
    public void GetTransformForStream(int streamIndex, int transformIndex, out Guid category, out IMFTransform transform) =>
        throw new SharpGenException(Result.InvalidArg);
}

public sealed class IMFTransform : ComObject
{
    public IMFAttributes? Attributes { get; } = new();
    public IMFMediaType GetOutputCurrentType(int outputStreamId) => new();
}

public static class VideoFormatGuids
{
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid Argb32 = new("00000015-0000-0010-8000-00aa00389b71");
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");
    public static readonly Guid EncoderConfig = new("ad91cd04-a7cc-4ac7-99b6-a57b9a4a7c70");
}

public static class TranscodeAttributeKeys
{
    public static readonly Guid TranscodeContainertype = new("150ff23f-4abc-478b-ac4f-e1916fba1cca");
}

public static class TranscodeContainerTypeGuids
{
    public static readonly Guid Mpeg4 = new("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class TransformAttributeKeys
{
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    public static readonly Guid MftEnumHardwareUrlAttribute = new("2fb866ac-b078-4942-ab6c-003d05cda674");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid Audio = new("73647561-0000-0010-8000-00aa00389b71");
}

public static class AudioFormatGuids
{
    public static readonly Guid Aac = new("00001610-0000-0010-8000-00aa00389b71");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid Mpeg2Level = new("96f66574-11c5-4015-8666-bff516436da7");
    public static readonly Guid AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid AudioNumChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly Guid AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    public static readonly Guid AudioAvgBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    public static readonly Guid AudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    public static readonly Guid AacPayloadType = new("bfbabe79-7434-4d1c-94f0-72a3b9e17188");
    public static readonly Guid AacAudioProfileLevelIndication = new("7632f0e6-9538-4d61-acda-ea29c8c14456");
    public static readonly Guid AllSamplesIndependent = new("c9173739-5e56-461c-b713-46fb995cb95f");
    public static readonly Guid UserData = new("b6bc765f-4c3b-40a4-bd51-2535b66fe09d");
}
