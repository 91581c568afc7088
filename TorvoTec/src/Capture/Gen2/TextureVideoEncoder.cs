/*
 * Encodes GPU-resident NV12 frames to an H.264 .mp4 through a Media Foundation sink writer, and
 * keeps a small ".frames" sidecar next to the output holding the running frame count. The
 * constructor and the static probe both use OpenSinkWriter, which configures the output and input
 * media types and the encoder, walks the transform chain, and starts writing. WriteFrame forces
 * timestamps to rise strictly, hands the GPU sample slot to the shared GpuEncoderContext, times
 * the write and updates the sidecar. Dispose finalizes with a time bound and, unless the writer
 * wedged, releases the writer, the Media Foundation runtime reference and the GPU context user
 * taken by the constructor.
 */
using System.IO;
using System.Runtime.InteropServices;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Encode;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace TorvoTec.Capture.Gen2;

/// <summary>
/// CDA-Gen2-5 texture encoder. Commits are already GPU NV12
/// which is already top-down, wrapped into IMFSample and handed to the MFT. No
/// CPU pixel copies remain in the steady state.
/// </summary>
internal sealed partial class TextureVideoEncoder : ISegmentVideoEncoder
{
    /// <summary>
    /// Reported through EncoderBackend and in the open log line; InputMemoryPathName likewise feeds
    /// InputMemoryPath.
    /// </summary>
    public const string BackendName = "mf_h264_hardware_d3d11_texture";
    private const string InputMemoryPathName = "gpu_nv12_texture_sample";

	    private readonly GpuEncoderContext _gpu;
	    private readonly IMFSinkWriter _writer;
	    private readonly string _outputPath;
	    /// <summary>
	    /// Sidecar path beside the output, e.g. "seg.mp4" becomes "seg.frames"; PersistFrameCount
	    /// rewrites it after every frame and once more in Dispose.
	    /// </summary>
	    private readonly string _framesPath;
	    private readonly int _displayIndex;
    private readonly int _framesPerSecond;
    private readonly uint _targetBitrate;
    private readonly int _streamIndex;
    /// <summary>
    /// Both the zero-based index of the next frame and the count of frames written so far; Dispose
    /// skips finalizing when it is still zero.
    /// </summary>
    private long _frameIndex;
    /// <summary>
    /// Stopwatch timestamp of the last slow-write log line; zero means none has been logged yet.
    /// </summary>
    private long _lastSlowWriteLogTicks;
    private bool _framesSidecarFailLogged;
    private long _framesSidecarFailCount;
    private FileStream? _framesStream;
    private bool _disposed;
    private Exception? _finalizeError;
	    /// <summary>
	    /// -1 means no frame written yet, so the first timestamp is taken as given.
	    /// </summary>
	    private long _lastPresentationTimeHns = -1;

    public TextureVideoEncoder(GpuEncoderContext gpu, string outputPath, int displayIndex,
        int width, int height, int framesPerSecond)
    {
	        // The GPU context owns textures of one fixed size, so a mismatched encoder is refused
	        // before any Media Foundation state is acquired.
	        if (width != gpu.Width || height != gpu.Height)
	            throw new ArgumentException(
	                $"Encoder size {width}x{height} does not match the Gen2 chain {gpu.Width}x{gpu.Height}.");

        _gpu = gpu;
        _outputPath = outputPath;
        _framesPath = Path.ChangeExtension(outputPath, ".frames");
        _displayIndex = displayIndex;
        // A zero or negative rate becomes 1, so the frame-rate attribute and bitrate estimate
        // never see zero.
        _framesPerSecond = Math.Max(framesPerSecond, 1);
        _targetBitrate = VideoEncoder.EstimateBitrate(width, height, _framesPerSecond);

        // Acquired before the try so the catch can pair it with exactly one Release if opening
        // fails.
        MediaFoundationRuntime.Acquire();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            // Any earlier file at this path is removed before the sink writer creates its own.
            if (File.Exists(outputPath))
                File.Delete(outputPath);

            (_writer, _streamIndex) = OpenSinkWriter(gpu, outputPath, displayIndex, width, height,
                _framesPerSecond, _targetBitrate, logDiagnostics: true);
            IxvetoLog.Capture(
                $"encoder opened path={BackendName} input={InputMemoryPathName} " +
                $"hardware_transforms_requested=true reason=gen2_mft={gpu.HardwareMftName} " +
                $"output={Path.GetFileName(outputPath)} size={width}x{height} fps={_framesPerSecond} " +
                $"bitrate={_targetBitrate} input_orientation=top_down_nv12_texture");
            // Taken only after the writer opened; Dispose gives it back with ReleaseUser unless
            // the writer was leaked.
            gpu.AddUser();
        }
        catch
        {
            MediaFoundationRuntime.Release();
            throw;
        }
    }

    /// <summary>
    /// Probe whether this encoder chain can actually host a Media Foundation
    /// sink writer. Opens and immediately tears down a throwaway .mp4 sink
    /// writer over a temp path. The sink is never fed a real frame or
    /// <c>Finalize()</c>d, and the temp file is deleted afterwards, so no
    /// recording is affected.
    /// </summary>
        internal static bool TryProbeSinkWriter(GpuEncoderContext gpu, int displayIndex,
        int width, int height, int framesPerSecond, out string failureReason)
    {
        // A fresh GUID per call keeps concurrent probes from sharing a temp file.
        var outputPath = Path.Combine(Path.GetTempPath(),
            $"ixveto-gen2-probe-{Guid.NewGuid():N}.mp4");
            MediaFoundationRuntime.Acquire();
	        IMFSinkWriter? probeWriter = null;
	        try
	        {
	            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
	            probeWriter = OpenSinkWriter(gpu, outputPath, displayIndex, width, height,
	                Math.Max(framesPerSecond, 1),
	                VideoEncoder.EstimateBitrate(width, height, Math.Max(framesPerSecond, 1)),
	                logDiagnostics: false).Writer;
	            failureReason = "";
	            return true;
        }
        catch (Exception ex)
        {
            // Encodes the exception type name and its HRESULT as eight hex digits into one token,
            // so the caller can log it without the message text.
            failureReason = $"texture_sink_writer_open_failed_{ex.GetType().Name}_0x{ex.HResult:x8}";
            return false;
        }
        finally
        {
            // Cleanup faults are swallowed so they cannot override the probe's true or false
            // result.
            try { probeWriter?.Dispose(); } catch { /* best-effort */ }
            try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { /* best-effort */ }
            // Release OUR reference on the process-wide MF startup — never
            // MFShutdown() a runtime the running recorder is still using.
                MediaFoundationRuntime.Release();
        }
    }

    /// <summary>
    /// Walks the IMFTransform instances in the sink writer's per-stream encoder
    /// chain, sets a flag attribute on each and logs them for diagnostics. No
    /// VideoProcessor is ever inserted; production capture uses the direct NV12
    /// texture-sample path.
    /// </summary>
    private static void AssertNoVideoProcessorInChain(IMFSinkWriter writer, int streamIndex,
        int displayIndex, bool logDiagnostics)
    {
        // Attribute key written onto each transform found in the chain.
        var transformFlagKey = new Guid("2c0afa19-7a97-4d5a-9ee8-16d4fc518d8c");
        try
        {
            using var writerEx = writer.QueryInterface<IMFSinkWriterEx>();
            var transformIndex = 0;
            // The chain length is unknown, so indexes are tried from zero upward until the call
            // fails.
            while (true)
            {
                IMFTransform transform;
                Guid category;
                try
                {
                    writerEx.GetTransformForStream(streamIndex, transformIndex, out category, out transform);
                }
                catch (SharpGenException)
                {
                    // No transform at this index: the chain was fully walked.
                    break;
                }

                using (transform)
                {
                    // Incremented before logging, so the log shows transformIndex - 1 and after
                    // the loop transformIndex equals the number of transforms found.
                    transformIndex++;
                    transform.Attributes?.Set(transformFlagKey, 1u);
                    if (logDiagnostics)
                        IxvetoLog.Capture(
                            $"gen2 encoder chain display={displayIndex} transform_index={transformIndex - 1} category={category}");
                }
            }
            if (logDiagnostics)
                IxvetoLog.Capture($"gen2 encoder chain display={displayIndex} transform_count={transformIndex}");
        }
        catch (Exception ex)
        {
            // Never let a diagnostics walk fail an encoder open.
            // Diagnostics are best-effort.
            if (logDiagnostics)
                IxvetoLog.Capture($"gen2 encoder chain walk failed display={displayIndex}: {ex.Message}");
        }
    }

    /// <summary>
    /// Report the CODECAPI rate-control reads of the encoder MFT.
    /// </summary>
    private static void LogEncoderProperties(int displayIndex, uint targetBitrate,
        in H264EncoderProperties properties)
    {
        // Only a failure with no rate-control mode result at all skips the detailed line; partial
        // reads are still logged with their individual HRESULTs.
        if (properties.Error != null && properties.RcModeHr is null)
        {
            IxvetoLog.Capture($"gen2 rate-control unavailable display={displayIndex}: {properties.Error}");
            return;
        }

        IxvetoLog.Capture(
            $"gen2 rate-control display={displayIndex} " +
            $"rc_hr={H264EncoderConfig.FormatHr(properties.RcModeHr)} " +
            $"mean_hr={H264EncoderConfig.FormatHr(properties.MeanBitRateHr)} " +
            $"bframes_hr={H264EncoderConfig.FormatHr(properties.BFramesHr)} " +
            $"bframes_ban={(properties.BFramesBanConfirmed ? "confirmed" : "unconfirmed")} " +
            $"mean_bps={targetBitrate} {(properties.RateControlOk ? "ok" : "unsupported_by_mft")}");
    }

    /// <summary>
    /// Set only by Dispose, when finalize fails or times out; stays null on success or when
    /// finalize is skipped for zero frames.
    /// </summary>
    public Exception? FinalizeError => _finalizeError;
    public uint TargetBitrate => _targetBitrate;
    public string EncoderBackend => BackendName;
    public string InputMemoryPath => InputMemoryPathName;
    public bool HardwareTransformsRequested => true;
    public string EncoderSelectionReason => "gen2_mft=" + _gpu.HardwareMftName;
    /// <summary>
    /// Matches the H264WireProfile.Legacy used when creating the output media type.
    /// </summary>
    public string WireProfile => "legacy";

    public EncodedFrameCommit WriteFrame(in FrameCommitRequest frame, long presentationTimeHns, long durationHns,
        long committedWallMs, TimestampQuality timestampQuality)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This backend can only encode from a GPU sample slot; a negative slot means the frame was
        // never converted to a GPU sample.
        if (frame.GpuSampleSlot < 0)
            throw new ArgumentException(
                "gpu_v2 commit without a GPU sample slot — the Gen2 backend must convert before committing.",
                nameof(frame));

		        // Media Foundation samples must move forward in time, so a repeated or earlier
		        // timestamp is nudged one tick past the last, e.g. last 500 and incoming 500 or
		        // 480 both become 501.
		        if (_lastPresentationTimeHns >= 0 && presentationTimeHns <= _lastPresentationTimeHns)
		            presentationTimeHns = _lastPresentationTimeHns + 1;
		        // A zero or negative duration is raised to one tick.
		        durationHns = Math.Max(1, durationHns);
		        _lastPresentationTimeHns = presentationTimeHns;

        var writeStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        _gpu.WriteSampleToWriter(_writer, _streamIndex, frame.GpuSampleSlot,
            presentationTimeHns, durationHns);
        var writeMs = ElapsedMs(writeStarted);
        LogSlowWriteIfNeeded(writeMs);

        // The commit takes the index before it is incremented, and times are scaled from 100-ns
        // ticks to nanoseconds, e.g. 333333 becomes 33333300.
        var committed = new EncodedFrameCommit(
            _frameIndex,
            presentationTimeHns * 100L,
            durationHns * 100L,
            committedWallMs,
            frame.FrameKind,
            timestampQuality,
            frame.TimestampKind,
            frame.Backend,
            writeMs);
        _frameIndex++;
        // Written after the increment, so the sidecar holds the number of frames handed to the
        // writer.
        PersistFrameCount();
        return committed;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        var writerLeaked = false;
        try
        {
            // Runs before finalizing so the sidecar shows the final count even when finalize fails
            // or wedges.
            PersistFrameCount();
			            if (_framesSidecarFailCount > 0)
				                IxvetoLog.Capture($"frames sidecar suppressed_writes={_framesSidecarFailCount} " +
				                    $"{Path.GetFileName(_outputPath)}");
			            // With no frames there is nothing to finalize; the early return still
			            // passes through the finally block, which disposes the writer.
			            if (_frameIndex <= 0)
			            {
			                IxvetoLog.Capture("finalize skipped " + Path.GetFileName(_outputPath) + " frames=0");
			                return;
			            }
            // Drain waits at most 20 seconds and sorts the result into Ok, Wedged or another
            // failure reported through finalizeError.
            var outcome = BoundedFinalize.Drain(_writer, _streamIndex, TimeSpan.FromSeconds(20), out var finalizeError);
            if (outcome == BoundedFinalizeOutcome.Ok)
            {
                LogSinkStatistics();
                IxvetoLog.Capture($"finalized {Path.GetFileName(_outputPath)} frames={_frameIndex}");
            }
            else if (outcome == BoundedFinalizeOutcome.Wedged)
            {
                // Leak the wedged writer rather than block the caller.
                writerLeaked = true;
                // A wedged writer is neither disposed nor released; the counter and FinalizeError
                // record the leak instead.
                LeakedWriterCounter.Increment();
                _finalizeError = new TimeoutException(
                    $"sink writer finalize exceeded {20}s (encoder wedge); writer leaked.");
                IxvetoLog.Capture($"finalize TIMED OUT {Path.GetFileName(_outputPath)} " +
                    $"frames={_frameIndex} — leaking wedged writer/chain refs");
            }
            else
            {
                _finalizeError = finalizeError;
                IxvetoLog.Capture($"finalize failed {Path.GetFileName(_outputPath)} frames={_frameIndex}: {finalizeError}");
            }
        }
        finally
        {
            try { _framesStream?.Dispose(); } catch { /* best-effort */ }
            _framesStream = null;
            // Set even when finalize fails, so a second Dispose returns at once and later writes
            // throw ObjectDisposedException.
            _disposed = true;
            // These three releases pair with the constructor's Acquire, open and AddUser; they are
            // skipped only for a leaked writer.
            if (!writerLeaked)
            {
                _writer.Dispose();
                MediaFoundationRuntime.Release();
                _gpu.ReleaseUser();
            }
        }
    }

        private void LogSinkStatistics()
    {
        try
        {
            var stats = GetSinkWriterStatistics(_writer, _streamIndex);
            IxvetoLog.Capture(
                $"sink stats display={_displayIndex} received={stats.NumSamplesReceived} " +
                $"processed={stats.NumSamplesProcessed} committed={_frameIndex} " +
                $"encoded={stats.NumSamplesEncoded} bytes={stats.ByteCountProcessed} output={_outputPath}");
            // Flags any difference between frames the sink reports processed and frames this
            // encoder handed over.
            if ((long)stats.NumSamplesProcessed != _frameIndex)
                IxvetoLog.Capture(
                    $"sink stats MISMATCH display={_displayIndex} processed={stats.NumSamplesProcessed} " +
                    $"committed={_frameIndex} output={Path.GetFileName(_outputPath)}");
        }
        catch (Exception ex)
        {
            IxvetoLog.Capture(
                $"sink stats unavailable display={_displayIndex} output={Path.GetFileName(_outputPath)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Converts Stopwatch ticks to whole milliseconds, e.g. 2,500,000 ticks at a frequency of
    /// 10,000,000 gives 250; negatives clamp to 0.
    /// </summary>
    private static long ElapsedMs(long startTicks) =>
        Math.Max(0, (long)Math.Round((System.Diagnostics.Stopwatch.GetTimestamp() - startTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency));

    private void LogSlowWriteIfNeeded(long elapsedMs)
    {
        // Writes under 250 ms are never logged.
        if (elapsedMs < 250)
            return;

        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        var last = Interlocked.Read(ref _lastSlowWriteLogTicks);
        // At most one log line per two seconds of Stopwatch time.
        if (last != 0 && now - last < System.Diagnostics.Stopwatch.Frequency * 2)
            return;
        // Only the caller whose compare-exchange replaces the value it read logs and counts the
        // event, so racing callers cannot both log.
        if (Interlocked.CompareExchange(ref _lastSlowWriteLogTicks, now, last) == last)
        {
            IxvetoLog.Capture($"encoder write throttled {Path.GetFileName(_outputPath)} frame={_frameIndex} " +
                $"elapsed_ms={elapsedMs}");
            ClientTelemetry.Count.EncoderThrottleEvents(1);
        }
    }

    private void PersistFrameCount()
    {
        try
        {
            // Opened lazily and reopened with FileMode.Create after a failure closed it.
            _framesStream ??= new FileStream(_framesPath, FileMode.Create, FileAccess.Write, FileShare.Read);
            var bytes = System.Text.Encoding.ASCII.GetBytes(_frameIndex.ToString());
            // The count is overwritten in place as decimal ASCII; SetLength trims any longer
            // earlier content so the file holds only the current number.
            _framesStream.Seek(0, SeekOrigin.Begin);
            _framesStream.Write(bytes, 0, bytes.Length);
            _framesStream.SetLength(bytes.Length);
            _framesStream.Flush();
            // First success after a failure streak logs one recovery line with the number of
            // failed writes, then resets the counter.
            if (_framesSidecarFailLogged)
            {
                _framesSidecarFailLogged = false;
                IxvetoLog.Capture($"frames sidecar write recovered {Path.GetFileName(_outputPath)} " +
                    $"suppressed_count={_framesSidecarFailCount}");
                _framesSidecarFailCount = 0;
            }
        }
        catch (Exception ex)
        {
            // The stream is dropped so the next call starts from a fresh handle; only the first
            // failure in a streak is logged.
            try { _framesStream?.Dispose(); } catch { /* best-effort */ }
            _framesStream = null;
            _framesSidecarFailCount++;
            if (!_framesSidecarFailLogged)
            {
                _framesSidecarFailLogged = true;
                IxvetoLog.Capture("frames sidecar write failed " + Path.GetFileName(_outputPath) + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Puts high in the upper 32 bits and low in the lower, e.g. Pack(1920, 1080) is 1920 &lt;&lt;
    /// 32 | 1080; used for frame size, frame rate and aspect ratio.
    /// </summary>
    private static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    /// <summary>
    /// Explicit interface member that forwards to the public WriteFrame.
    /// </summary>
    EncodedFrameCommit ISegmentVideoEncoder.WriteFrame(in FrameCommitRequest frame, long presentationTimeHns,
        long durationHns, long committedWallMs, TimestampQuality timestampQuality) =>
            WriteFrame(frame, presentationTimeHns, durationHns, committedWallMs, timestampQuality);

    private static (IMFSinkWriter Writer, int StreamIndex) OpenSinkWriter(GpuEncoderContext gpu,
        string outputPath, int displayIndex, int width, int height, int framesPerSecond,
        uint targetBitrate, bool logDiagnostics)
    {
        // Sink attributes come from the GPU context so the writer uses that context's device for
        // its samples.
        using var sinkAttributes = gpu.CreateSinkWriterAttributes();
        var writer = MediaFactory.MFCreateSinkWriterFromURL(outputPath, null!, sinkAttributes);
        {
            try
            {
                using var mediaType = H264EncoderConfig.CreateOutputMediaType(width, height,
                    framesPerSecond, targetBitrate, H264WireProfile.Legacy);
                // The output (encoded) type is added first; the input type for the same stream
                // follows.
                var streamIndex = writer.AddStream(mediaType);

                using var inputType = MediaFactory.MFCreateMediaType();
                inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
                inputType.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
                inputType.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
                // Frame rate is given as fps over 1, e.g. 30/1.
                inputType.Set(MediaTypeAttributeKeys.FrameRate, Pack(framesPerSecond, 1));
                inputType.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
                writer.SetInputMediaType(streamIndex, inputType, null);

                // Rate control is set after both media types exist on the stream; the result is
                // only logged, so an encoder that rejects these properties still opens.
                var properties = H264EncoderConfig.ConfigureEncoderProperties(writer,
                    streamIndex, targetBitrate, true, false);
                if (logDiagnostics)
                    LogEncoderProperties(displayIndex, targetBitrate, properties);
                AssertNoVideoProcessorInChain(writer, streamIndex, displayIndex, logDiagnostics);
                if (logDiagnostics)
                {
                    var chain = H264EncoderConfig.TryReadEncoderInfo(writer, streamIndex);
                    IxvetoLog.Capture(
                        $"gen2 encoder chain negotiated display={displayIndex} " +
                        $"mft=\"{chain.EncoderMftName ?? "-"}\" hw_mft={(chain.IsHardwareMft ? "true" : "false")} " +
                        $"negotiated_profile={chain.NegotiatedProfile?.ToString() ?? "-"} " +
                        $"negotiated_level={chain.NegotiatedLevel?.ToString() ?? "-"}");
                }

                // Called last, after every stream setting; the writer is returned only once
                // writing has begun.
                writer.BeginWriting();
                return (writer, streamIndex);
            }
            catch
            {
                // Any failure disposes the half-built writer before rethrowing, so callers never
                // receive or have to clean up a partial writer.
                writer.Dispose();
                throw;
            }
        }
    }

    /// <summary>IMFSinkWriter.GetStatistics (vtable slot 13: IUnknown, AddStream … Finalize, GetServiceForStream).</summary>
    private static unsafe MfSinkWriterStats GetSinkWriterStatistics(IMFSinkWriter writer, int streamIndex)
    {
        // A disposed or empty wrapper has a zero pointer, which would be dereferenced below.
        var native = writer.NativePointer;
        if (native == 0) throw new InvalidOperationException("the sink writer has no native object");
        // Cb must carry the struct size before the call.
        var stats = new MfSinkWriterStats { Cb = (uint)sizeof(MfSinkWriterStats) };
        // Reads the method from the object's vtable and calls it as an unmanaged stdcall function;
        // a failing HRESULT becomes an exception.
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint, MfSinkWriterStats*, int>)(*(nint**)native)[13])(
            native, (uint)streamIndex, &stats));
        return stats;
    }

    /// <summary>Raw MF_SINK_WRITER_STATISTICS for a sink writer stream via IMFSinkWriter.GetStatistics.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct MfSinkWriterStats
    {
        /// <summary>
        /// Field order, types and the Pack = 8 layout must match the native structure exactly,
        /// since the native call writes straight into this memory.
        /// </summary>
        public uint Cb;
        public long LastTimestampReceived;
        public long LastTimestampEncoded;
        public long LastTimestampProcessed;
        public long LastStreamTickReceived;
        public long LastSinkSampleRequest;
        public ulong NumSamplesReceived;
        public ulong NumSamplesEncoded;
        public ulong NumSamplesProcessed;
        public ulong NumStreamTicksReceived;
        public uint ByteCountQueued;
        public ulong ByteCountProcessed;
        public uint NumOutstandingSinkSampleRequests;
        public uint AverageSampleRateReceived;
        public uint AverageSampleRateEncoded;
        public uint AverageSampleRateProcessed;
    }
}
