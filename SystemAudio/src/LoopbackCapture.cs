using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SystemAudio;

/// <summary>Capture-thread counts that the segment writers report per segment.</summary>
internal sealed class CaptureCounters
{
    private long _deviceReopens;
    private long _starvedPeriods;

    public long DeviceReopens => Interlocked.Read(ref _deviceReopens);

    /// <summary>Waits of one capture period in which the running stream delivered nothing.</summary>
    public long StarvedPeriods => Interlocked.Read(ref _starvedPeriods);

    public void NoteReopen() => Interlocked.Increment(ref _deviceReopens);
    public void NoteStarved() => Interlocked.Increment(ref _starvedPeriods);
}

/// <summary>
/// The capture thread: opens the default render endpoint in loopback, waits on the stream's event,
/// converts each packet to 48 kHz stereo 16-bit and places it in the ring at the position its QPC
/// stamp gives, and keeps the silent keepalive stream topped up. An invalidated device is an
/// interruption followed by a reopen; an endpoint that cannot be opened is reported as
/// <see cref="Unavailable"/> until a reprobe finds one. Any other fault ends the thread
/// (<see cref="IsDead"/>, <see cref="Failure"/>).
/// </summary>
internal sealed class LoopbackCapture
{
    public sealed class PendingInterruption(string reason, int hr)
    {
        public string Reason { get; } = reason;
        public int Hr { get; } = hr;
    }

    private const int AudclntDeviceInvalidated = unchecked((int)0x88890004);
    private const int PeriodWaitMs = 200;

    private readonly AudioEndpoint _endpoint;
    private readonly SampleRing _ring;
    private readonly AudioClock _clock;
    private readonly CaptureCounters _counters;
    private readonly Thread _thread;
    private readonly AutoResetEvent _control = new(false);
    private readonly ManualResetEventSlim _firstProbe = new(false);
    private short[] _stereo = new short[4800 * SampleRing.ChannelCount];
    private volatile bool _stop;
    private volatile bool _reprobe;
    private volatile bool _reopen;
    private volatile bool _dead;
    private volatile Exception? _failure;
    private volatile EndpointOpenFailure? _unavailable;
    private volatile SystemAudioMixFormat? _mixFormat;
    private volatile bool _keepalive;
    private PendingInterruption? _pending;

    public LoopbackCapture(AudioEndpoint endpoint, SampleRing ring, AudioClock clock, CaptureCounters counters, string threadName)
    {
        _endpoint = endpoint;
        _ring = ring;
        _clock = clock;
        _counters = counters;
        _thread = new Thread(Run) { IsBackground = true, Name = threadName, Priority = ThreadPriority.AboveNormal };
    }

    public SystemAudioMixFormat? MixFormat => _mixFormat;
    public bool Keepalive => _keepalive;
    public EndpointOpenFailure? Unavailable => _unavailable;
    public bool IsDead => _dead;
    public Exception? Failure => _failure;

    public void Start() => _thread.Start();

    public void Stop()
    {
        _stop = true;
        _control.Set();
    }

    public bool Join(TimeSpan timeout) => _thread.Join(timeout);

    /// <summary>True once the first open attempt has an answer, a stream or <see cref="Unavailable"/>.</summary>
    public bool WaitFirstProbe(int ms) => _firstProbe.Wait(ms);

    /// <summary>An unavailable endpoint is tried again.</summary>
    public void RequestReprobe()
    {
        _reprobe = true;
        _control.Set();
    }

    /// <summary>The open stream is closed and the capture reopens on the current default endpoint.</summary>
    public void RequestReopenOnDefault()
    {
        _reopen = true;
        _control.Set();
    }

    public PendingInterruption? ConsumePendingInterruption() => Interlocked.Exchange(ref _pending, null);

    private void Run()
    {
        LoopbackStream? stream = null;
        var afterReopen = false;
        try
        {
            while (!_stop)
            {
                if (stream is null)
                {
                    if (!Open(out stream))
                    {
                        // Nothing to capture until a reprobe or a reopen asks again.
                        while (!_stop && !_reprobe && !_reopen) _control.WaitOne();
                        _reprobe = _reopen = false;
                        continue;
                    }
                }
                if (_reopen)
                {
                    _reopen = false;
                    stream.Dispose();
                    stream = null;
                    _counters.NoteReopen();
                    afterReopen = true;
                    continue;
                }
                int hr = Pump(stream, ref afterReopen);
                if (hr == AudclntDeviceInvalidated)
                {
                    Interlocked.Exchange(ref _pending, new PendingInterruption("device_invalidated", hr));
                    stream.Dispose();
                    stream = null;
                    _counters.NoteReopen();
                    afterReopen = true;
                }
                else if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
            }
        }
        catch (Exception error)
        {
            _failure = error;
            Log.Capture($"system audio capture failed: {error.GetType().Name} hr=0x{error.HResult:X8}");
        }
        finally
        {
            _dead = true;
            _firstProbe.Set();
            stream?.Dispose();
        }
    }

    private bool Open(out LoopbackStream stream)
    {
        var opened = _endpoint.TryOpenDefault(out var candidate, out var failure);
        if (!opened || candidate is null)
        {
            _unavailable = failure ?? new EndpointOpenFailure("no_endpoint", unchecked((int)0x80070490));
            _mixFormat = failure?.MixFormat;
            _keepalive = false;
            _firstProbe.Set();
            stream = null!;
            return false;
        }
        stream = candidate;
        _mixFormat = stream.MixFormat;
        _keepalive = stream.Keepalive;
        _unavailable = null;
        _firstProbe.Set();
        return true;
    }

    /// <summary>One capture period: waits for the stream's event, then drains every packet. Returns an HRESULT.</summary>
    private unsafe int Pump(LoopbackStream stream, ref bool afterReopen)
    {
        using (var ready = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(stream.Event, ownsHandle: false) })
        {
            if (WaitHandle.WaitAny([ready, _control], PeriodWaitMs) == WaitHandle.WaitTimeout)
                _counters.NoteStarved();
        }
        var service = stream.CaptureService;
        while (!_stop)
        {
            int hr = service.GetNextPacketSize(out uint next);
            if (hr < 0) return hr;
            if (next == 0) break;
            hr = service.GetBuffer(out byte* data, out uint frames, out uint flags, out _, out ulong qpcPosition);
            if (hr < 0) return hr;
            try
            {
                var pcm = ToStereo16(data, (int)frames, flags, stream.Layout, stream.PacketChannels);
                _ring.Place(_clock.IndexFromQpcPositionHns(qpcPosition), pcm, flags, afterReopen);
                afterReopen = false;
            }
            finally
            {
                hr = service.ReleaseBuffer(frames);
            }
            if (hr < 0) return hr;
        }
        if (stream.TopUpKeepalive() < 0)
        {
            // A failing keepalive is dropped; capture goes on without it.
            stream.StopKeepalive();
            _keepalive = false;
        }
        return 0;
    }

    /// <summary>Interleaved stereo 16-bit from the packet's layout: the first two channels, mono doubled.</summary>
    private unsafe ReadOnlySpan<short> ToStereo16(byte* data, int frames, uint flags, PacketSampleLayout layout, int channels)
    {
        if (_stereo.Length < frames * 2) _stereo = new short[frames * 2];
        var dst = _stereo.AsSpan(0, frames * 2);
        if ((flags & NativeMethods.AUDCLNT_BUFFERFLAGS_SILENT) != 0 || data == null || channels <= 0)
        {
            dst.Clear();
            return dst;
        }
        for (var f = 0; f < frames; f++)
        {
            for (var c = 0; c < 2; c++)
            {
                var i = f * channels + Math.Min(c, channels - 1);
                dst[f * 2 + c] = layout switch
                {
                    PacketSampleLayout.Float32 => (short)Math.Clamp(((float*)data)[i] * 32767f, short.MinValue, short.MaxValue),
                    PacketSampleLayout.Int32 => (short)(((int*)data)[i] >> 16),
                    _ => ((short*)data)[i],
                };
            }
        }
        return dst;
    }
}
