/*
 * Encodes raw BGRA frames into an H.264 file through a Media Foundation sink writer, fed by
 * CPU-memory samples. The constructor picks a wire profile in OpenWriter: High first when policy
 * allows, then Legacy, and each attempt builds a fresh writer. WriteFrame flips each frame
 * bottom-up, forces timestamps to rise and returns a commit record. After every frame it rewrites
 * a ".frames" sidecar holding the frame count. Dispose drains the writer with a 20-second bound
 * and releases the shared Media Foundation reference taken in the constructor, unless the writer
 * wedged and had to be leaked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Vortice.MediaFoundation;

namespace TorvoTec.Capture;

public sealed class VideoEncoder : IDisposable, ISegmentVideoEncoder
{
    private const string InputMemoryPathName = "cpu_bgra_memory_sample";
    internal const string BackendName = "mf_h264_software_cpu_memory";
    private readonly IMFSinkWriter _writer;
    private readonly string _outputPath;
    private readonly string _framesPath;
    private readonly string _selectionReason;
    private readonly string _wireProfile;
    private readonly int _streamIndex;
    /// <summary>
    /// Bytes in one frame, width*height*4. WriteFrame rejects any buffer of another length.
    /// </summary>
    private readonly int _frameSizeBytes;
    private readonly int _framesPerSecond;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Row pitch in bytes for both the source array and the Media Foundation buffer, so rows are
    /// packed with no padding.
    /// </summary>
    private readonly int _stride;
    private readonly uint _targetBitrate;
    /// <summary>
    /// Index the next written frame receives, which also equals the number of frames written so
    /// far. That count is what the sidecar stores and what Dispose checks before finalizing.
    /// </summary>
    private long _frameIndex;
    private bool _disposed;
    /// <summary>
    /// Stopwatch timestamp of the last slow-write log line. Zero means none yet, and it is updated
    /// by compare-and-swap.
    /// </summary>
    private long _lastSlowWriteLogTicks;
    /// <summary>
    /// Stops repeated sidecar failures from logging once per frame. It is cleared again after a
    /// successful write.
    /// </summary>
    private bool _framesSidecarWriteFailLogged;
    private FileStream? _framesStream;

    /// <summary>
    /// Exception from finalizing the sink writer, if any (set by <see cref="Dispose"/>).
    /// </summary>
    private Exception? _finalizeError;
    /// <summary>
    /// Presentation time of the previous sample, used to keep sample times strictly rising. -1
    /// means no frame has been written yet.
    /// </summary>
    private long _lastPresentationTimeHns = -1;
    private sealed class WireProfileRejectedException : Exception
    {
        public WireProfileRejectedException(string message) : base(message)
        {
            // HResult 0 makes DescribeHResult log this rejection by its type name rather than as a
            // hex code.
            HResult = 0;
        }
    }

    public VideoEncoder(string outputPath, int width, int height, int framesPerSecond = 30)
    {
        _outputPath = outputPath;
        _framesPath = Path.ChangeExtension(_outputPath, ".frames");
        // checked throws OverflowException when the frame size overflows int, before any Media
        // Foundation work starts.
        _frameSizeBytes = checked(width * height * 4);
        _width = width;
        _height = height;
        _stride = checked(width * 4);
        // A frame rate of zero or below is raised to 1 so the FrameRate attribute and the bitrate
        // math stay positive.
        _framesPerSecond = Math.Max(framesPerSecond, 1);
        _targetBitrate = EstimateBitrate(width, height, _framesPerSecond);
        // The reference taken here is released in Dispose, or in the catch below if opening fails.
        // It is kept when a wedged writer is leaked.
        MediaFoundationRuntime.Acquire();

        try
        {
            var opened = OpenWriter(outputPath, width, height);
            _writer = opened.Writer;
            _streamIndex = opened.StreamIndex;
            _wireProfile = opened.WireProfile;
            _selectionReason =
                "software_locked;wire_profile=" + opened.WireProfile;
            Log(
                $"encoder opened path={BackendName} input={InputMemoryPathName} " +
                $"wire_profile={opened.WireProfile} " +
                $"wire_profile_source={opened.WireProfileSource} " +
                $"mft=\"{opened.Chain.EncoderMftName ?? "-"}\" " +
                $"hw_mft={(opened.Chain.IsHardwareMft ? "true" : "false")} " +
                $"negotiated_profile={opened.Chain.NegotiatedProfile?.ToString() ?? "-"} " +
                $"negotiated_level={opened.Chain.NegotiatedLevel?.ToString() ?? "-"} " +
                $"output={Path.GetFileName(outputPath)} size={width}x{height} " +
                $"fps={_framesPerSecond} bitrate={_targetBitrate} input_stride_bytes={_stride} " +
                "input_orientation=bottom_up_rgb_memory");
        }
        catch
        {
            MediaFoundationRuntime.Release();
            throw;
        }
    }

    public Exception? FinalizeError => _finalizeError;
    public uint TargetBitrate => _targetBitrate;
    public string EncoderBackend => BackendName;
    public string InputMemoryPath => InputMemoryPathName;
    public bool HardwareTransformsRequested => false;
    public string EncoderSelectionReason => _selectionReason;
    public string WireProfile => _wireProfile;

    /// <summary>
    /// Forwards to the public overload. The request supplies the pixels and the frame metadata, and
    /// committedWallMs becomes wallMs.
    /// </summary>
    RecorderCore.Encode.EncodedFrameCommit ISegmentVideoEncoder.WriteFrame(in FrameCommitRequest frame, long presentationTimeHns, long durationHns, long committedWallMs, RecorderCore.Clock.TimestampQuality timestampQuality)
        => WriteFrame(frame.BgraData, presentationTimeHns, durationHns, committedWallMs,
            timestampQuality, frame.TimestampKind, frame.FrameKind, frame.Backend);

    public RecorderCore.Encode.EncodedFrameCommit WriteFrame(
        byte[] bgraData,
        long presentationTimeHns,
        long durationHns,
        long wallMs,
        RecorderCore.Clock.TimestampQuality timestampQuality = RecorderCore.Clock.TimestampQuality.Authoritative,
        RecorderCore.Clock.TimestampKind timestampKind = RecorderCore.Clock.TimestampKind.AcquisitionQpc,
        RecorderCore.Capture.CaptureFrameKind frameKind = RecorderCore.Capture.CaptureFrameKind.Source,
        RecorderCore.Capture.CaptureBackendKind backend = RecorderCore.Capture.CaptureBackendKind.DesktopDuplication)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (bgraData.Length != _frameSizeBytes)
        {
            throw new ArgumentException($"Expected {_frameSizeBytes} bytes but received {bgraData.Length}.", nameof(bgraData));
        }

        // Sample times must rise strictly. A repeated or earlier time is bumped to one tick past
        // the last one, so an incoming 1000 after 1000 becomes 1001.
        if (_lastPresentationTimeHns >= 0 && presentationTimeHns <= _lastPresentationTimeHns)
        {
            presentationTimeHns = _lastPresentationTimeHns + 1;
        }

        // A duration of zero or below becomes one 100-ns tick.
        durationHns = Math.Max(1, durationHns);
        _lastPresentationTimeHns = presentationTimeHns;

        using var mediaBuffer = MediaFactory.MFCreateMemoryBuffer(_frameSizeBytes);
        var ptr = IntPtr.Zero;
        try
        {
            // ptr stays zero unless Lock succeeds, so the finally unlocks only a buffer that was
            // actually locked.
            mediaBuffer.Lock(out ptr, out _, out _);
            CopyTopDownBgraToBottomUpBuffer(bgraData, ptr, _width, _height, _stride);
            // Marks the whole buffer as valid data. Without this the sample would carry a
            // zero-length payload.
            mediaBuffer.CurrentLength = bgraData.Length;
        }
        finally
        {
            if (ptr != IntPtr.Zero)
            {
                mediaBuffer.Unlock();
            }
        }

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(mediaBuffer);
        // SampleTime and SampleDuration use 100-ns units. The commit below multiplies them by 100
        // to report nanoseconds.
        sample.SampleTime = presentationTimeHns;
        sample.SampleDuration = durationHns;

        var writeStarted = Stopwatch.GetTimestamp();
        // WriteSample may block while the encoder catches up. The time it takes is measured,
        // logged if slow, and reported in the commit.
        _writer.WriteSample(_streamIndex, sample);
        var writeElapsedMs = ElapsedMs(writeStarted);
        LogSlowWriteIfNeeded(writeElapsedMs);
        var commit = new RecorderCore.Encode.EncodedFrameCommit(
            _frameIndex,
            presentationTimeHns * 100L,
            durationHns * 100L,
            wallMs,
            frameKind,
            timestampQuality,
            timestampKind,
            backend,
            writeElapsedMs);
        // The count is advanced only after WriteSample returns. A throwing write leaves the index
        // and the sidecar unchanged.
        _frameIndex++;
        // Rewrites the sidecar on every frame, so it always holds the number of frames handed to
        // the writer.
        PersistFrameCount();
        return commit;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        var leaked = false;
        try
        {
            // Persist the final frame count first — this durable record is what lets a
            // finalize hang be salvaged later from the segment's .frames sidecar.
            PersistFrameCount();

            // With no frames written, finalize is skipped. The finally still disposes the writer
            // and releases the runtime.
            if (_frameIndex <= 0)
            {
                Log($"finalize skipped {Path.GetFileName(_outputPath)} frames=0");
                return;
            }

            // Drain runs finalization with a 20-second bound and reports Ok, Wedged or a fault
            // returned through finalizeFault.
            var outcome = RecorderCore.Encode.BoundedFinalize.Drain(
                _writer, _streamIndex, TimeSpan.FromSeconds(20), out var finalizeFault);
            if (outcome == RecorderCore.Encode.BoundedFinalizeOutcome.Ok)
            {
                Log($"finalized {Path.GetFileName(_outputPath)} frames={_frameIndex}");
            }
            else if (outcome == RecorderCore.Encode.BoundedFinalizeOutcome.Wedged)
            {
                // A wedged writer must not be disposed, so leaked stops the finally from touching
                // it and keeps the runtime reference alive. The counter records how many writers
                // are leaked.
                leaked = true;
                RecorderCore.Encode.LeakedWriterCounter.Increment();
                _finalizeError = new TimeoutException(
                    $"sink writer finalize exceeded {20}s (encoder wedge); writer leaked.");
                Log($"finalize TIMED OUT {Path.GetFileName(_outputPath)} frames={_frameIndex} — leaking wedged writer");
            }
            else
            {
                _finalizeError = finalizeFault;
                Log($"finalize failed {Path.GetFileName(_outputPath)} frames={_frameIndex}: {finalizeFault}");
            }
        }
        finally
        {
            // The sidecar stream is closed on every path. Errors here are swallowed so they cannot
            // mask the finalize outcome.
            try { _framesStream?.Dispose(); } catch { }
            _framesStream = null;
            _disposed = true;
            if (!leaked)
            {
                _writer.Dispose();
                MediaFoundationRuntime.Release();
            }
        }
    }

    private static void Log(
        string message,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
        => IxvetoLog.Capture(message, memberName, filePath, lineNumber);

    /// <summary>
    /// Converts Stopwatch ticks to rounded milliseconds, floored at 0.
    /// </summary>
    private static long ElapsedMs(long startTicks)
        => Math.Max(0, (long)Math.Round((Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency));

    private void LogSlowWriteIfNeeded(long elapsedMs)
    {
        // Writes under 250 ms are ignored. Slow ones are logged at most once every two seconds.
        if (elapsedMs < 250) return;

        var now = Stopwatch.GetTimestamp();
        var last = Interlocked.Read(ref _lastSlowWriteLogTicks);
        // Frequency*2 is two seconds in Stopwatch ticks. A zero last timestamp means nothing has
        // been logged yet, so the first slow write always gets through.
        if (last != 0 && (now - last) < Stopwatch.Frequency * 2)
        {
            return;
        }

        // Only the caller whose compare-and-swap replaces the value it read does the logging. A
        // concurrent caller that loses the race returns without logging.
        if (Interlocked.CompareExchange(ref _lastSlowWriteLogTicks, now, last) != last)
        {
            return;
        }

        Log(
            $"encoder write throttled {Path.GetFileName(_outputPath)} frame={_frameIndex} " +
            $"elapsed_ms={elapsedMs}");
        ClientTelemetry.Count.EncoderThrottleEvents(1L);
    }

    /// <summary>
    /// Persists the current frame count to the .frames sidecar so a never-finalised output
    /// remains recoverable. Holds one shared stream; failures are swallowed (the sidecar is best-effort).
    /// </summary>
    private void PersistFrameCount()
    {
        try
        {
            // The stream is opened lazily and kept open. After a failure it is nulled, so the next
            // call recreates the file with FileMode.Create.
            _framesStream ??= new FileStream(_framesPath, FileMode.Create, FileAccess.Write, FileShare.Read);
            // Stores the count as ASCII decimal digits, for example 42 becomes the two bytes "42".
            var data = Encoding.ASCII.GetBytes(_frameIndex.ToString());
            _framesStream.Seek(0, SeekOrigin.Begin);
            _framesStream.Write(data, 0, data.Length);
            // Truncates the file to exactly the digits just written so no stale tail remains.
            _framesStream.SetLength(data.Length);
            _framesStream.Flush();
            _framesSidecarWriteFailLogged = false;
        }
        catch (Exception ex)
        {
            try { _framesStream?.Dispose(); } catch { }
            _framesStream = null;
            if (!_framesSidecarWriteFailLogged)
            {
                _framesSidecarWriteFailLogged = true;
                Log($"frames sidecar write failed {Path.GetFileName(_outputPath)}: {ex.Message}");
            }
        }
    }

    private IMFMediaType CreateInputMediaType(int width, int height)
    {
        var mediaType = MediaFactory.MFCreateMediaType();
        mediaType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        // Declares ARGB32 input, which is BGRA in memory. This matches the 4-byte pixels and
        // packed stride used in WriteFrame.
        mediaType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Argb32);
        mediaType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        // FrameSize packs width into the high 32 bits and height into the low 32 bits.
        mediaType.Set(MediaTypeAttributeKeys.FrameSize, PackToUint64(width, height));
        mediaType.Set(MediaTypeAttributeKeys.FrameRate, PackToUint64(_framesPerSecond, 1));
        mediaType.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackToUint64(1, 1));
        return mediaType;
    }

    /// <summary>
    /// Copies source row y into destination row height-1-y, so the top row of the array lands last
    /// in the buffer. For a height of 1080, source row 0 goes to buffer row 1079. The destination
    /// must hold height*stride bytes.
    /// </summary>
    private static unsafe void CopyTopDownBgraToBottomUpBuffer(byte[] source, IntPtr destination, int width, int height, int stride)
    {
        var rowBytes = checked(width * 4);
        fixed (byte* sourcePtr = source)
        {
            var dst = (byte*)destination;
            for (var y = 0; y < height; y++)
            {
                var srcRow = sourcePtr + (y * stride);
                var dstRow = dst + ((height - 1 - y) * stride);
                // stride bytes are copied into a row whose capacity is rowBytes. Both equal
                // width*4.
                Buffer.MemoryCopy(srcRow, dstRow, stride, rowBytes);
            }
        }
    }

    internal static uint EstimateBitrate(int width, int height, int framesPerSecond)
    {
        // Compatibility constants (10/16 Mbps) apply only when no bitrate profile is loaded.
        var s = VideoBitratePolicy.Snapshot();
        if (s is not null)
        {
            // With a policy loaded, the rate is width*height*BitsPerPixelPerSecond, clamped to the
            // policy's min/max converted from Mbps to bps. framesPerSecond does not enter this
            // path.
            var bppps = (double)width * height * s.BitsPerPixelPerSecond;
            return (uint)Math.Clamp(
                (long)Math.Round(bppps),
                (long)Math.Round(s.MinMbps * 1_000_000.0),
                (long)Math.Round(s.MaxMbps * 1_000_000.0));
        }
        // Fallback: five bits per pixel per second, clamped to 10–16 Mbps. For example, 1920x1080
        // at 30 fps gives 62,208,000 px/s, times 5 is 311 Mbps, which clamps to 16 Mbps. 320x240
        // at 10 fps gives 3.84 Mbps, which is raised to 10 Mbps.
        var pixelsPerFrame = (long)width * height;
        var pixelsPerSecond = pixelsPerFrame * Math.Max(framesPerSecond, 1);
        return (uint)Math.Clamp(pixelsPerSecond * 5, 10_000_000, 16_000_000);
    }

    /// <summary>
    /// The uint casts keep a negative int from sign-extending into the high half. For example,
    /// (1920, 1080) packs to 1920&lt;&lt;32 | 1080.
    /// </summary>
    private static ulong PackToUint64(int high, int low)
        => ((ulong)(uint)high << 32) | (uint)low;

    private static void LogEncoderProperties(string outputPath, uint targetBitrate, in RecorderCore.Encode.H264EncoderProperties properties, RecorderCore.Encode.H264WireProfile profile, (uint? Num, bool? Cabac) readbackPre, (uint? Num, bool? Cabac) readback)
    {
        // When an error is reported with no rate-control HRESULT, configuration did not get far
        // enough to log fields, so only the error is written.
        if (properties.Error is not null && properties.RcModeHr is null)
        {
            Log($"cpu_v1 rate-control unavailable output={Path.GetFileName(outputPath)}: {properties.Error}");
            return;
        }

        // B-frame and CABAC readbacks are logged only for High. Legacy passes (null, null) for
        // both.
        var extra = profile == RecorderCore.Encode.H264WireProfile.High
            ? $"bframes_rb_pre={readbackPre.Num?.ToString() ?? "?"} " +
              $"bframes_rb={readback.Num?.ToString() ?? "?"} " +
              $"cabac_rb={(readback.Cabac.HasValue ? (readback.Cabac.Value ? "on" : "off") : "?")} "
            : "";
        var fields =
            $"cpu_v1 rate-control output={Path.GetFileName(outputPath)} " +
            $"rc_hr={RecorderCore.Encode.H264EncoderConfig.FormatHr(properties.RcModeHr)} " +
            $"mean_hr={RecorderCore.Encode.H264EncoderConfig.FormatHr(properties.MeanBitRateHr)} " +
            $"bframes_hr={RecorderCore.Encode.H264EncoderConfig.FormatHr(properties.BFramesHr)} " +
            $"cabac_hr={RecorderCore.Encode.H264EncoderConfig.FormatHr(properties.CabacHr)} " +
            extra +
            $"mean_bps={targetBitrate} " +
            $"{(properties.RateControlOk ? "ok" : "unsupported_by_mft")}";
        Log(fields);
    }

    private OpenedWriter OpenWriter(string outputPath, int width, int height)
    {
        // Path.GetDirectoryName returns null for a root path, and the null-forgiving operator
        // passes that straight to CreateDirectory.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // Clears any old file first. Each failed attempt also clears the file, so the next profile
        // starts from an empty path.
        DeletePartialOutputIfPresent(outputPath);

        var (wire, wireSource) = H264WireProfilePolicy.SnapshotForOpen();
        var highRequested = string.Equals(wire, "high", StringComparison.Ordinal);
        // High is tried only when the policy asks for it and also reports the attempt as
        // worthwhile. Otherwise only Legacy runs.
        var highAttempted = highRequested && H264WireProfilePolicy.HighAttemptWorthwhile;
        var failures = new List<Exception>();
        var failures_log = new List<string>();
        foreach (var profile in WireProfileAttempts(highAttempted))
        {
            var profileName = profile == RecorderCore.Encode.H264WireProfile.High
                ? "high"
                : "legacy";
            // stage tracks the last step reached, so a failure is logged as profile:stage:code. An
            // example is "high:verify_encoder:wireprofilerejectedexception".
            var stage = "create_sink_writer";
            IMFSinkWriter? candidate = null;
            try
            {
                candidate = CreateSinkWriter(outputPath, profile);
                using var mediaType = RecorderCore.Encode.H264EncoderConfig
                    .CreateOutputMediaType(width, height, _framesPerSecond, _targetBitrate, profile);
                stage = "add_stream";
                var streamIndex = candidate.AddStream(mediaType);
                using var inputType = CreateInputMediaType(width, height);
                stage = "set_input_media_type";
                // High profile passes its encoding parameters at input type negotiation;
                // legacy passes none.
                if (profile == RecorderCore.Encode.H264WireProfile.High)
                {
                    using var highNegotiationParameters =
                        RecorderCore.Encode.H264EncoderConfig.CreateHighProfileEncodingParameters();
                    candidate.SetInputMediaType(streamIndex, inputType, highNegotiationParameters);
                }
                else
                {
                    candidate.SetInputMediaType(
                        streamIndex,
                        inputType,
                        encodingParameters: null);
                }
                stage = "configure_transform_chain";
                // A failure to disable frame-rate conversion is logged but does not abort this
                // profile.
                var frcError = RecorderCore.Encode.H264EncoderConfig.DisableFrameRateConversion(
                    candidate, streamIndex);
                if (frcError is not null)
                {
                    Log($"xvp frc disable failed output={Path.GetFileName(outputPath)}: {frcError}");
                }
                var encoderInfo = RecorderCore.Encode.H264EncoderConfig.TryReadEncoderInfo(candidate, streamIndex);
                stage = "configure_encoder";
                // For High, encoder properties are read back before configuration, and again
                // afterwards, so both readbacks can be logged.
                var bframesReadbackPre = profile == RecorderCore.Encode.H264WireProfile.High
                    ? RecorderCore.Encode.H264EncoderConfig.TryReadBackEncoderProperties(candidate, streamIndex)
                    : (null, null);
                var properties = RecorderCore.Encode.H264EncoderConfig.ConfigureEncoderProperties(
                    candidate,
                    streamIndex,
                    _targetBitrate,
                    permitBFrames: profile == RecorderCore.Encode.H264WireProfile.High,
                    permitCabac: profile == RecorderCore.Encode.H264WireProfile.High);
                stage = "verify_encoder";
                var bframesReadback = profile == RecorderCore.Encode.H264WireProfile.High
                    ? RecorderCore.Encode.H264EncoderConfig.TryReadBackEncoderProperties(candidate, streamIndex)
                    : (null, null);
                LogEncoderProperties(outputPath, _targetBitrate, in properties, profile, bframesReadbackPre, bframesReadback);
                // High is rejected unless the pre-configuration readback shows exactly 0 B-frames.
                // A null readback fails this pattern too, and the rejection sends control to the
                // Legacy attempt.
                if (profile == RecorderCore.Encode.H264WireProfile.High &&
                    bframesReadbackPre.Num is not 0)
                {
                    throw new WireProfileRejectedException(
                        "bframes_ban_unconfirmed_pre_negotiation " +
                        $"bframes_rb_pre={bframesReadbackPre.Num?.ToString() ?? "-"} " +
                        $"bframes_rb={bframesReadback.Num?.ToString() ?? "-"} " +
                        $"bframes_hr={RecorderCore.Encode.H264EncoderConfig.FormatHr(properties.BFramesHr)}");
                }
                stage = "begin_writing";
                // BeginWriting is the last step. High counts as a success for the policy only once
                // it has passed.
                candidate.BeginWriting();
                if (profile == RecorderCore.Encode.H264WireProfile.High)
                {
                    H264WireProfilePolicy.RecordHighOpenOutcome(true);
                }
                if (failures.Count > 0)
                {
                    Log(
                        $"encoder sink writer opened after profile fallback selected_profile={profileName} " +
                        $"failed_profiles={string.Join(",", failures_log)} output={Path.GetFileName(outputPath)} " +
                        $"size={width}x{height} fps={_framesPerSecond}");
                }
                return new OpenedWriter(candidate, streamIndex, profileName, wireSource, encoderInfo);
            }
            catch (Exception ex)
            {
                // A failed candidate is disposed, its partial output removed and the error kept. A
                // High failure is also reported to the policy before the loop moves on to Legacy.
                try { candidate?.Dispose(); } catch { }
                failures.Add(ex);
                failures_log.Add($"{profileName}:{stage}:{DescribeHResult(ex)}");
                DeletePartialOutputIfPresent(outputPath);
                if (profile == RecorderCore.Encode.H264WireProfile.High)
                {
                    H264WireProfilePolicy.RecordHighOpenOutcome(false);
                }
            }
        }

        Log(
            $"encoder sink writer open failed all profiles " +
            $"failed_profiles={string.Join(",", failures_log)} output={Path.GetFileName(outputPath)} " +
            $"size={width}x{height} fps={_framesPerSecond}");
        // This is reached only when every attempted profile has thrown. All collected exceptions
        // are carried in the aggregate.
        throw new AggregateException(
            "Media Foundation H.264 sink writer failed for all wire profiles.",
            failures);
    }

    private static IEnumerable<RecorderCore.Encode.H264WireProfile> WireProfileAttempts(bool highRequested)
    {
        if (highRequested)
        {
            // High first; the legacy fallback recreates the whole writer.
            yield return RecorderCore.Encode.H264WireProfile.High;
        }
        yield return RecorderCore.Encode.H264WireProfile.Legacy;
    }

    private static IMFSinkWriter CreateSinkWriter(
        string outputPath,
        RecorderCore.Encode.H264WireProfile profile)
    {
        if (profile == RecorderCore.Encode.H264WireProfile.Legacy)
        {
            // No encoder-config attribute for the legacy profile.
            return MediaFactory.MFCreateSinkWriterFromURL(
                outputPath, null, null);
        }

        // High attaches an encoder config store when one can be created. If it cannot, the writer
        // is still created without that attribute.
        using var attributes = MediaFactory.MFCreateAttributes(1);
        var storeObject = RecorderCore.Encode.H264EncoderConfig
            .CreateHighProfileEncoderConfigStore(out var storeFailure);
        if (storeObject == IntPtr.Zero)
        {
            Log(
                "encoder config store unavailable output=" +
                Path.GetFileName(outputPath) + ": " + storeFailure);
        }
        else
        {
            // Wraps the raw store pointer so it can be set as the EncoderConfig attribute value.
            using var storeObjectValue = new SharpGen.Runtime.ComObject(storeObject);
            attributes.Set(SinkWriterAttributeKeys.EncoderConfig, storeObjectValue);
        }

        return MediaFactory.MFCreateSinkWriterFromURL(
            outputPath, null, attributes);
    }

    private void DeletePartialOutputIfPresent(string outputPath)
    {
        try
        {
            // Cleanup errors are logged only, so a locked file does not stop the open from
            // continuing.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
        }
        catch (Exception ex)
        {
            Log(
                "partial encoder output cleanup failed output=" +
                Path.GetFileName(outputPath) + ": " + ex.Message);
        }
    }

    private static string DescribeHResult(Exception ex)
    {
        var hr = ex.HResult;
        // A nonzero HResult is shown as 8-digit uppercase hex, for example "0x80004005". Zero
        // falls back to the lower-cased exception type name.
        if (hr != 0) return $"0x{hr:X8}";
        return ex.GetType().Name.ToLowerInvariant();
    }
}
