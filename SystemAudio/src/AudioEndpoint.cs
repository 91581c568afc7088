/*
 * Opens a loopback capture of the default console render endpoint and reports open failures as a
 * reason token plus HRESULT. AudioEndpoint creates the device enumerator on first use and
 * registers a notification client that raises a flag when the default render device moves away
 * from the one last opened. Each open is handed to LoopbackStream.Open, which first tries a
 * converted 16-bit stereo format and otherwise falls back to the endpoint's own mix format. It
 * then attaches an event handle and capture service and starts a silent render stream on the same
 * device. The flag is written on the callback thread and read through ConsumeDefaultChanged.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace SystemAudio;

/// <summary>
/// Reason is one of no_endpoint, service_not_running, enumerator_failed, endpoint_open_failed or a
/// capture_format: token; MixFormat is filled once the endpoint's mix format has been read.
/// </summary>
sealed record EndpointOpenFailure(
    string Reason,
    int Hr,
    SystemAudioMixFormat? MixFormat = null)
{
    // Mix-format rejections keep their own token.
    public string SegmentReason =>
        Reason.StartsWith("capture_format:", StringComparison.Ordinal) ? Reason : "no_endpoint";
}

sealed partial class AudioEndpoint : IDisposable
{
    /// <summary>
    /// At 48 kHz this is about 9600 frames; the size actually granted is read back into
    /// BufferFrames.
    /// </summary>
    const long CaptureBufferHns = 2_000_000; // 200 ms requested.

    IMMDeviceEnumerator? _enumerator;
    EndpointNotificationClient? _client;
    /// <summary>
    /// Written on the opening thread and read from the notification callback, hence volatile.
    /// </summary>
    volatile string? _openEndpointId;
    /// <summary>
    /// 0 or 1; set by the callback and cleared by ConsumeDefaultChanged.
    /// </summary>
    int _defaultChanged;
    bool _disposed;

    /// <summary>
    /// The exchange reads and clears the flag atomically, so several notifications before one call
    /// collapse into a single true.
    /// </summary>
    public bool ConsumeDefaultChanged() =>
        Interlocked.Exchange(ref _defaultChanged, 0) != 0;

    public bool TryOpenDefault(
        out LoopbackStream? stream,
        out EndpointOpenFailure? failure)
    {
        stream = null;
        if (!EnsureEnumerator(out failure)) return false;
        IMMDevice? device = null;
        // The device is disposed in the finally below on every path; the stream keeps its own
        // clients activated from it.
        try
        {
            try
            {
                // Default render endpoint for the console role, the same pair the notification
                // client reacts to.
                _enumerator!.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console, out device);
            }
            catch (Exception error)
            {
                failure = new EndpointOpenFailure(
                    error.HResult == unchecked((int)0x80070490) ? "no_endpoint"
                        : error.HResult == unchecked((int)0x88890010) ? "service_not_running"
                        : "enumerator_failed", error.HResult);
                return false;
            }
            if (device is null)
            {
                failure = new EndpointOpenFailure("no_endpoint", unchecked((int)0x80070490));
                return false;
            }
            string id = ReadEndpointId(device);
            stream = LoopbackStream.Open(device, id, CaptureBufferHns, out failure);
            if (stream is null) return false;
            // The id is recorded only after a successful open, so a failed open leaves the
            // previous id in place for the change check.
            _openEndpointId = id;
            return true;
        }
        finally { device?.Dispose(); }
    }

    public void Dispose()
    {
        // Second and later calls return at once.
        if (_disposed) return;
        _disposed = true;
        try
        {
            // Unregistering comes before the client is disposed, and errors are swallowed so the
            // enumerator is still released.
            if (_enumerator is not null && _client is not null)
                _enumerator.UnregisterEndpointNotificationCallback(_client);
        }
        catch { }
        finally
        {
            _client?.Dispose();
            _client = null;
            _enumerator?.Dispose();
            _enumerator = null;
        }
    }

    bool EnsureEnumerator(out EndpointOpenFailure? failure)
    {
        failure = null;
        if (_enumerator is not null) return true;
        try { _enumerator = new IMMDeviceEnumerator(); }
        catch (Exception error)
        {
            failure = new EndpointOpenFailure(
                error.HResult == unchecked((int)0x88890010) ? "service_not_running" : "enumerator_failed",
                error.HResult);
            return false;
        }
        // Failing to register for notifications is not fatal: the enumerator is kept and opens
        // still work, but ConsumeDefaultChanged will never report a change.
        try
        {
            _client = new EndpointNotificationClient(this);
            _enumerator.RegisterEndpointNotificationCallback(_client);
        }
        catch { _client?.Dispose(); _client = null; }
        return true;
    }

    sealed class EndpointNotificationClient(AudioEndpoint owner) : SharpGen.Runtime.CallbackBase, IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, int newState) { }
        public void OnDeviceAdded(string deviceId) { }
        public void OnDeviceRemoved(string deviceId) { }
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Only a change of the console render default to a different endpoint raises the flag;
            // a notification naming the endpoint already open is ignored.
            if (flow == DataFlow.Render && role == Role.Console &&
                !string.Equals(defaultDeviceId, owner._openEndpointId, StringComparison.Ordinal))
                Interlocked.Exchange(ref owner._defaultChanged, 1);
        }
        public void OnPropertyValueChanged(string deviceId, SharpGen.Runtime.Win32.PropertyKey key) { }
    }
}

sealed class LoopbackStream : IDisposable
{
    const uint StreamFlagsLoopback = 0x0002_0000;
    const uint StreamFlagsEventCallback = 0x0004_0000;
    const uint StreamFlagsSrcDefaultQuality = 0x0800_0000;
    const uint StreamFlagsAutoConvertPcm = 0x8000_0000;
    const uint BufferFlagsSilent = 2;
    const int ClsCtxAll = 23;
    const int WaveFormatPcm = 1;
    const int WaveFormatFloat = 3;
    const int WaveFormatExtensible = 0xFFFE;

    /// <summary>
    /// Capture client and service are owned for the stream's life; the render pair is set only when
    /// the keepalive starts and stays null otherwise.
    /// </summary>
    readonly AudioClient _capture;
    readonly AudioCaptureClient _captureService;
    AudioClient _render;
    AudioRenderClient _renderService;
    bool _disposed;

    LoopbackStream(AudioClient capture, AudioCaptureClient captureService, nint eventHandle,
        string endpointId, uint bufferFrames, SystemAudioMixFormat mixFormat, PacketSampleLayout layout,
        int packetChannels)
    {
        _capture = capture;
        _captureService = captureService;
        Event = eventHandle;
        EndpointId = endpointId;
        BufferFrames = bufferFrames;
        MixFormat = mixFormat;
        Layout = layout;
        PacketChannels = packetChannels;
    }

    public nint Event { get; }
    public string EndpointId { get; }
    public uint BufferFrames { get; }
    public uint RenderBufferFrames { get; private set; }
    public bool Keepalive { get; private set; }
    public SystemAudioMixFormat MixFormat { get; }
    public PacketSampleLayout Layout { get; }
    public int PacketChannels { get; }
    public AudioCaptureClient CaptureService => _captureService;

    public static unsafe LoopbackStream? Open(IMMDevice device, string endpointId,
        long bufferHns, out EndpointOpenFailure? failure)
    {
        failure = null;
        // These locals own the COM objects and the event until the stream is built, and the
        // finally releases whatever is still held, so every early return cleans up.
        AudioClient capture = default;
        AudioCaptureClient service = default;
        nint eventHandle = nint.Zero;
        nint mixPtr = nint.Zero;
        SystemAudioMixFormat? mixForFailure = null;
        try
        {
            if (!Activate(device, out capture, out int hr))
            { failure = Classify(hr, mixForFailure); return null; }
            hr = capture.GetMixFormat(out mixPtr);
            if (hr < 0) { failure = Classify(hr, mixForFailure); return null; }
            SystemAudioMixFormat mix = ReadMixFormat(mixPtr, out PacketSampleLayout packetLayout, out bool layoutSupported);
            mixForFailure = mix;
            // First attempt requests the fixed Pcm48kStereo16 format and lets the audio engine
            // convert and resample from the mix format, with packets read as Int16 on two
            // channels.
            var flags = CoreAudioInterop.WaveFormatEx.Pcm48kStereo16;
            unsafe
            {
                hr = capture.Initialize(0, StreamFlagsLoopback |
                    StreamFlagsEventCallback |
                    StreamFlagsSrcDefaultQuality |
                    StreamFlagsAutoConvertPcm,
                    bufferHns, 0, &flags, null);
            }
            PacketSampleLayout layout = PacketSampleLayout.Int16;
            int channelsUsed = 2;
            // Fallback: the failed client is released and a fresh one activated for the raw mix
            // format, which must already run at 48 kHz with a supported layout. A 44,100 Hz mix
            // fails as capture_format:44100 and a 24-bit PCM mix as capture_format:bits24.
            if (hr < 0)
            {
                capture.Release();
                capture = default;
                if (mix.Rate != AacEncoder.SampleRate) { failure = new EndpointOpenFailure($"capture_format:{mix.Rate}", hr, mix); return null; }
                if (!layoutSupported) { failure = new EndpointOpenFailure($"capture_format:bits{mix.Bits}", hr, mix); return null; }
                if (!Activate(device, out capture, out hr))
                { failure = Classify(hr, mixForFailure); return null; }
                hr = capture.Initialize(0, StreamFlagsLoopback | StreamFlagsEventCallback,
                    bufferHns, 0, (void*)mixPtr, null);
                if (hr < 0) { failure = Classify(hr, mixForFailure); return null; }
                // Packets now arrive in the mix format, so the layout and channel count come from
                // it instead of the Int16 stereo defaults.
                layout = packetLayout;
                channelsUsed = mix.Channels;
            }
            uint bufferFrames;
            hr = capture.GetBufferSize(out bufferFrames);
            if (hr < 0) { failure = Classify(hr, mix); return null; }
            // Auto-reset event, initially unsignaled, passed to the client for event-driven
            // capture.
            eventHandle = CoreAudioInterop.CreateEventW(nint.Zero, false, false, nint.Zero);
            if (eventHandle == nint.Zero)
            { failure = new EndpointOpenFailure("endpoint_open_failed", unchecked((int)0x80004005), mix); return null; }
            hr = capture.SetEventHandle(eventHandle);
            // Each step runs only if the previous one succeeded, and the first negative HRESULT is
            // classified below.
            if (hr >= 0)
            {
                hr = capture.GetService(CoreAudioInterop.IidAudioCaptureClient, out nint serviceAddr);
                service = new AudioCaptureClient(serviceAddr);
            }
            if (hr >= 0)
                hr = capture.Start();
            if (hr < 0) { failure = Classify(hr, mix); return null; }
            var stream = new LoopbackStream(capture, service, eventHandle, endpointId, bufferFrames, mix, layout, channelsUsed);
            // Ownership passes to the stream; clearing the locals stops the finally from releasing
            // or closing them.
            capture = default; service = default; eventHandle = nint.Zero;
            // Runs before the finally frees mixPtr, which the keepalive uses as its render format;
            // its failure is silent and leaves Keepalive false.
            stream.StartKeepalive(device, mixPtr, bufferHns);
            return stream;
        }
        finally
        {
            if (mixPtr != nint.Zero)
            {
                Marshal.FreeCoTaskMem(mixPtr);
            }
            service.Release();
            if (!capture.IsNull) { capture.Stop(); capture.Release(); }
            if (eventHandle != nint.Zero) CoreAudioInterop.CloseHandle(eventHandle);
        }
    }

    /// <summary>
    /// Tops up the keepalive render stream with silence once half of its buffer is free.
    /// Returns 0 or a negative HRESULT.
    /// </summary>
    public unsafe int TopUpKeepalive()
    {
        // With a 9600-frame render buffer, padding 6000 leaves 3600 free, under the 4800
        // threshold, so nothing is written; padding 4000 leaves 5600, all written as silence. The
        // buffer pointer is ignored because the silent flag needs no data.
        if (!Keepalive) return 0;
        int hr = _render.GetCurrentPadding(out uint padding);
        if (hr < 0) return hr;
        // Guards the unsigned subtraction when padding is at or above the buffer size.
        uint free = padding >= RenderBufferFrames ? 0 : RenderBufferFrames - padding;
        if (free < RenderBufferFrames / 2) return 0;
        hr = _renderService.GetBuffer(free, out byte* _);
        if (hr < 0) return hr;
        return _renderService.ReleaseBuffer(free, BufferFlagsSilent);
    }

    /// <summary>
    /// Only stops further top-ups; the render stream keeps running until Dispose.
    /// </summary>
    public void StopKeepalive() => Keepalive = false;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Nested finally blocks make sure a failed Stop still reaches the capture stop and every
        // release, with the event handle closed last.
        try { if (!_render.IsNull) _render.Stop(); }
        finally
        {
            try { if (!_capture.IsNull) _capture.Stop(); }
            finally
            {
                _renderService.Release(); _renderService = default;
                _render.Release(); _render = default;
                _captureService.Release(); _capture.Release();
                if (Event != nint.Zero) CoreAudioInterop.CloseHandle(Event);
            }
        }
    }

    /// <summary>
    /// Plays silence on the same device in the mix format alongside the capture, filling the whole
    /// render buffer with silence before Start. Any failed step returns quietly, and the finally
    /// releases whatever was not handed over to the fields.
    /// </summary>
    unsafe void StartKeepalive(IMMDevice device, nint mixPtr, long bufferHns)
    {
        AudioClient client = default;
        AudioRenderClient service = default;
        try
        {
            if (!Activate(device, out client, out _)
                || client.Initialize(0, 0, bufferHns, 0, (void*)mixPtr, null) < 0
                || client.GetBufferSize(out uint frames) < 0
                || client.GetService(CoreAudioInterop.IidAudioRenderClient,
                    out nint serviceAddr) < 0) return;
            service = new AudioRenderClient(serviceAddr);
            byte* zero;
            if (service.GetBuffer(frames, out zero) < 0) return;
            if (service.ReleaseBuffer(frames, BufferFlagsSilent) < 0 || client.Start() < 0) return;
            _render = client; _renderService = service; RenderBufferFrames = frames;
            Keepalive = true;
            client = default; service = default;
        }
        finally { service.Release(); client.Release(); }
    }

    /// <summary>
    /// Turns an activation exception into its HRESULT; a null interface returns false with hr still
    /// 0, which Classify then reports as endpoint_open_failed.
    /// </summary>
    static bool Activate(IMMDevice device, out AudioClient client, out int hr)
    {
        client = default;
        hr = 0;
        try
        {
            Guid iid = CoreAudioInterop.IidAudioClient;
            device.Activate(iid, ClsCtxAll, null, out nint value);
            client = new AudioClient(value);
            return !client.IsNull;
        }
        catch (Exception error) { hr = error.HResult; return false; }
    }

    /// <summary>
    /// Only the service-not-running code gets its own token, and every other HRESULT becomes
    /// endpoint_open_failed.
    /// </summary>
    static EndpointOpenFailure Classify(int hr, SystemAudioMixFormat? mix) =>
        new(hr == unchecked((int)0x88890010) ? "service_not_running" : "endpoint_open_failed",
            hr, mix);

    /// <summary>
    /// Reads the format tag and, for an extensible format, the subformat GUID that overrides it.
    /// </summary>
    static unsafe SystemAudioMixFormat ReadMixFormat(nint pointer, out PacketSampleLayout layout, out bool supported)
    {
        var mix = *(CoreAudioInterop.WaveFormatEx*)pointer;
        bool float32 = mix.FormatTag == WaveFormatFloat;
        bool pcm = mix.FormatTag == WaveFormatPcm;
        // Size counts the extra bytes after the 18-byte base header, so at least 22 means the
        // extensible tail is present, read from offset 18.
        if (mix.FormatTag == WaveFormatExtensible && mix.Size >= 22)
        {
            var tail = *(CoreAudioInterop.WaveFormatExtensibleTail*)(pointer + 18);
            float32 = tail.SubFormat == CoreAudioInterop.SubtypeIeeeFloat;
            pcm = tail.SubFormat == CoreAudioInterop.SubtypePcm;
        }
        supported = true;
        // Only 32-bit float, 32-bit PCM and 16-bit PCM are supported; anything else, such as
        // 24-bit PCM, reports unsupported with Int16 as a placeholder layout.
        if (float32 && mix.BitsPerSample == 32) layout = PacketSampleLayout.Float32;
        else if (pcm && mix.BitsPerSample == 32) layout = PacketSampleLayout.Int32;
        else if (pcm && mix.BitsPerSample == 16) layout = PacketSampleLayout.Int16;
        else { layout = PacketSampleLayout.Int16; supported = false; }
        return new SystemAudioMixFormat((int)mix.SamplesPerSec, mix.Channels, mix.BitsPerSample);
    }
}
