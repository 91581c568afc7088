using System.Text;
using TorvoTec.RecorderCore.Capture;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Segments;

namespace TorvoTec.Capture;

/// <summary>
/// One display's segment writer. Opening a segment opens its encoder (through the
/// <see cref="SegmentEncoderFactory"/>) and its frame sidecar, and opens the gate: a new episode
/// whose capture floor is the open time, so no desktop image captured before it is written. Each
/// committed frame gets its presentation time from the segment start, is written by the encoder and
/// gets its sidecar row. Sealing closes the gate (raising <see cref="GateClosed"/>), finalizes the
/// encoder and returns the display's manifest entry.
/// </summary>
internal sealed class RecorderWriteRouter : IDisposable
{
    private readonly object _sync = new();
    private readonly int _displayIndex;
    private readonly int _inputDisplayIndex;
    private readonly int _width;
    private readonly int _height;
    private readonly int _captureFps;
    private readonly SegmentEncoderFactory _encoderFactory;
    private readonly FrameStateSource _frames;
    private ISegmentVideoEncoder? _encoder;
    private FileStream? _sidecar;
    private CaptureFreshnessGuard? _freshness;
    private string _sessionDir = "";
    private int _segmentIndex;
    private long _floorWallMs;
    private long _openedQpc;
    private long _seq;
    private long _dropped;
    private long _activeInputEvents;
    private long _lastCommitWallMs;
    private long _changeScore;
    private string? _staleReason;
    private CaptureBackendKind _backend;
    private readonly HashSet<ulong> _sourceHashes = new();

    public RecorderWriteRouter(int displayIndex, int inputDisplayIndex, int width, int height, int captureFps,
        SegmentEncoderFactory encoderFactory, FrameStateSource frames)
    {
        _displayIndex = displayIndex;
        _inputDisplayIndex = inputDisplayIndex;
        _width = width;
        _height = height;
        _captureFps = Math.Max(captureFps, 1);
        _encoderFactory = encoderFactory;
        _frames = frames;
    }

    /// <summary>The gate closed: a frame held for the closed episode must not reach the next one.</summary>
    public event Action? GateClosed;

    /// <summary>Each sidecar row as written, with its sequence number in the segment.</summary>
    public event RowWrittenHandler? RowWritten;

    /// <summary>The open episode's capture floor; 0 while the gate is closed.</summary>
    public long EpisodeCaptureFloorWallMs => Volatile.Read(ref _floorWallMs);

    /// <summary>The finalize error of the last sealed segment, if its encoder failed to close cleanly.</summary>
    public Exception? LastFinalizeError { get; private set; }

    public long GateOpenElapsedMsOrNegative()
    {
        var opened = Volatile.Read(ref _openedQpc);
        return opened == 0 ? -1 : RecordingClock.MsBetween(opened, System.Diagnostics.Stopwatch.GetTimestamp());
    }

    public bool CanAcceptFrame(long wallMs, long sourceCaptureWallMs)
    {
        var floor = EpisodeCaptureFloorWallMs;
        return floor > 0 && sourceCaptureWallMs >= floor && wallMs >= floor;
    }

    public void NoteFrameDropped(int displayIndex) => Interlocked.Increment(ref _dropped);

    public string VideoFile(int segmentIndex) => $"clip_{_displayIndex}_{segmentIndex}.mp4";

    public string SidecarFile(int segmentIndex) => $"frame_timestamps_{_displayIndex}_{segmentIndex}.jsonl";

    /// <summary>Opens the segment's encoder and sidecar and a new gate episode from now.</summary>
    public void OpenSegment(string sessionDir, int segmentIndex)
    {
        lock (_sync)
        {
            if (_encoder is not null) throw new InvalidOperationException($"segment {_segmentIndex} of display {_displayIndex} is still open");
            var encoder = _encoderFactory(Path.Combine(sessionDir, VideoFile(segmentIndex)), _width, _height, _captureFps);
            try
            {
                _sidecar = new FileStream(Path.Combine(sessionDir, SidecarFile(segmentIndex)), FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch
            {
                encoder.Dispose();
                throw;
            }
            (_encoder, _sessionDir, _segmentIndex) = (encoder, sessionDir, segmentIndex);
            (_seq, _dropped, _activeInputEvents, _changeScore, _staleReason, _backend) = (0, 0, 0, 0, null, default);
            _sourceHashes.Clear();
            _freshness = new CaptureFreshnessGuard(_displayIndex, _captureFps);
            _lastCommitWallMs = (long)RecordingClock.Shared.NowMs();
            Volatile.Write(ref _openedQpc, System.Diagnostics.Stopwatch.GetTimestamp());
            Volatile.Write(ref _floorWallMs, _lastCommitWallMs);
        }
    }

    public bool CommitFrame(FrameCommitRequest request) => Commit(request) == CommitFrameResult.Committed;

    private CommitFrameResult Commit(in FrameCommitRequest request)
    {
        lock (_sync)
        {
            if (_encoder is null || _sidecar is null) return CommitFrameResult.Sealed;
            if (!CanAcceptFrame(request.WallMs, request.SourceCaptureWallMs)) return CommitFrameResult.Blocked;
            var ptsHns = Math.Max(0, request.WallMs - _floorWallMs) * 10_000;
            var durationHns = 10_000_000L / _captureFps;
            var commit = _encoder.WriteFrame(in request, ptsHns, durationHns, request.WallMs, request.TimestampQuality);
            var line = Encoding.UTF8.GetBytes(SegmentSet.SidecarLine(in commit) + "\n");
            _sidecar.Write(line);
            _sidecar.Flush();
            RowWritten?.Invoke(line, _seq++);

            var events = _frames.ActiveInputEvents(_inputDisplayIndex, _lastCommitWallMs + 1, request.WallMs);
            _lastCommitWallMs = Math.Max(_lastCommitWallMs, request.WallMs);
            _activeInputEvents += events;
            _staleReason = _freshness!.Observe(request.TimestampKind, events, commit.PtsNs, commit.DurationNs) ?? _staleReason;
            _backend = request.Backend;
            if (request.FrameKind == CaptureFrameKind.Source)
            {
                _sourceHashes.Add(request.FrameVisualHash);
                _changeScore += request.FrameChangeScore ?? 0;
            }
            return CommitFrameResult.Committed;
        }
    }

    /// <summary>
    /// Closes the gate and the segment: the encoder is finalized, the sidecar closed, and the
    /// display's manifest entry is built from the sidecar and the encoder. Null when no segment is open.
    /// </summary>
    public SegmentDisplayManifest? SealSegment()
    {
        ISegmentVideoEncoder encoder;
        lock (_sync)
        {
            if (_encoder is null) return null;
            Volatile.Write(ref _floorWallMs, 0);
            Volatile.Write(ref _openedQpc, 0);
            encoder = _encoder;
            _encoder = null;
            _sidecar?.Dispose();
            _sidecar = null;
        }
        try { GateClosed?.Invoke(); }
        catch (Exception ex) { IxvetoLog.Capture($"gate close handler failed display={_displayIndex}: {ex.Message}"); }
        encoder.Dispose();
        LastFinalizeError = encoder.FinalizeError;

        var display = new SegmentDisplayManifest
        {
            DisplayIndex = _displayIndex,
            OriginalScreenIndex = _inputDisplayIndex,
            Backend = _backend,
            VideoFile = VideoFile(_segmentIndex),
            EventsFile = $"events_{_displayIndex}_{_segmentIndex}.json",
            FrameSidecarFile = SidecarFile(_segmentIndex),
            CaptureFps = _captureFps,
            EncodedWidth = _width,
            EncodedHeight = _height,
            BitrateBps = encoder.TargetBitrate,
            EncoderBackend = encoder.EncoderBackend,
            InputMemoryPath = encoder.InputMemoryPath,
            HardwareTransformsRequested = encoder.HardwareTransformsRequested,
            EncoderSelectionReason = encoder.EncoderSelectionReason,
            ActiveInputEventCount = _activeInputEvents,
            UniqueSourceFrameHashCount = _sourceHashes.Count,
            SourceFrameVisualChangeScore = _changeScore,
            CaptureSurfaceStale = _staleReason is not null,
            CaptureSurfaceStaleReason = _staleReason,
        };
        SegmentSet.ApplySidecarStats(display, Path.Combine(_sessionDir, display.FrameSidecarFile));
        IxvetoLog.Capture($"segment sealed display={_displayIndex} seg={_segmentIndex} frames={display.EncodedFrameCount} dropped={Interlocked.Read(ref _dropped)}");
        return display;
    }

    public void Dispose() => SealSegment();
}
