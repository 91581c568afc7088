/*
 * Keeps a fixed 256-byte record, memory-mapped from a file under the application data folder, that
 * describes the UI Automation operation now in flight. MarkStart writes the operation, target
 * executable, window class, pid and start time, then advances a started counter. MarkDone copies
 * that counter into the done counter. TryReadInFlight reads the file through an ordinary stream
 * and reports a record only while started is ahead of done. Clear closes the mapping and deletes
 * the file. The writers share one lock, and any mapping or write failure disables writing until
 * OverridePathForTests resets it.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace TorvoTec.Diagnostics;

// Why this breadcrumb exists:
// The helper's planned UIA work is bounded per request, but a stalled UIA/COM
// call can still wedge the real helper in AppHang before its timeout returns.
// This 256-byte memory-mapped record is the on-disk evidence that survives the
// helper death, so the next Ixveto startup can attribute the disconnect to the
// exact clipboard/application-window operation actually in flight.
internal static class UiaBreadcrumb
{
    /// <summary>
    /// Layout: two 8-byte counters at 0 and 8, an 8-byte Unix millisecond start time at 16 and a
    /// 4-byte pid at 24. Three strings follow, each stored as one length byte plus up to its
    /// maximum of UTF-8 bytes: op spans 28–68, exe 69–149 and class 150–230, all inside 256.
    /// </summary>
    private const int RecordBytes = 256;
    private const int SeqStartedOffset = 0;
    private const int SeqDoneOffset = 8;
    private const int StartedAtOffset = 16;
    private const int PidOffset = 24;
    private const int OpOffset = 28;
    private const int OpMaxBytes = 40;
    private const int ExeOffset = 69;
    private const int ExeMaxBytes = 80;
    private const int ClassOffset = 150;
    private const int ClassMaxBytes = 80;

    private static readonly object Sync = new();
    private static string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName,
        "diagnostics",
        "uia-breadcrumb.bin");

    private static MemoryMappedFile? _mmf;
    private static MemoryMappedViewAccessor? _view;
    /// <summary>
    /// Once true, MarkStart and MarkDone do nothing; OverridePathForTests clears it, but Clear does
    /// not.
    /// </summary>
    private static bool _failed;

    internal static void OverridePathForTests(string path)
    {
        lock (Sync)
        {
            DisposeWriter();
            _failed = false;
            _filePath = path;
        }
    }

    public static void MarkStart(string op, string targetExe, string targetClass, int targetPid)
    {
        lock (Sync)
        {
            var view = EnsureView();
            if (view == null)
            {
                return;
            }

            try
            {
                // A newly extended file is zero-filled, so the first operation gets sequence 1.
                var seq = view.ReadInt64(SeqStartedOffset) + 1;
                view.Write(StartedAtOffset, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                view.Write(PidOffset, targetPid);
                WriteString(view, OpOffset, OpMaxBytes, op);
                WriteString(view, ExeOffset, ExeMaxBytes, targetExe);
                WriteString(view, ClassOffset, ClassMaxBytes, targetClass);
                // Done is written as seq - 1 before started becomes seq, so the record reads as
                // open from here on with every field above already in place. This holds even when
                // an earlier MarkStart never got a MarkDone.
                view.Write(SeqDoneOffset, seq - 1);
                view.Write(SeqStartedOffset, seq);
            }
            catch
            {
                DisableAfterFailure();
            }
        }
    }

    public static void MarkDone()
    {
        lock (Sync)
        {
            // Uses the current view rather than EnsureView: with no mapping there is no open
            // operation to close.
            var view = _view;
            if (view == null || _failed)
            {
                return;
            }

            try
            {
                // Done equal to started is what TryReadInFlight treats as nothing in flight.
                view.Write(SeqDoneOffset, view.ReadInt64(SeqStartedOffset));
            }
            catch
            {
                DisableAfterFailure();
            }
        }
    }

    public static InFlightRecord? TryReadInFlight()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            // Reads through a plain shared stream without taking the lock, so it works whether or
            // not this process has the file mapped.
            using var stream = new FileStream(
                _filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var buffer = new byte[RecordBytes];
            // A file shorter than one full record yields null.
            if (stream.Read(buffer, 0, RecordBytes) < RecordBytes)
            {
                return null;
            }

            var seqStarted = BitConverter.ToInt64(buffer, SeqStartedOffset);
            var seqDone = BitConverter.ToInt64(buffer, SeqDoneOffset);
            // Example: started 5 and done 4 mean operation 5 began and never finished, so it is
            // returned; started 5 and done 5, or an all-zero file, return null.
            if (seqStarted <= 0 || seqDone >= seqStarted)
            {
                return null;
            }

            var unixMs = BitConverter.ToInt64(buffer, StartedAtOffset);
            // Clamping keeps FromUnixTimeMilliseconds from throwing on a corrupt timestamp; a
            // negative value becomes the Unix epoch.
            unixMs = Math.Clamp(unixMs, 0, DateTimeOffset.MaxValue.ToUnixTimeMilliseconds());
            return new InFlightRecord(
                Op: ReadString(buffer, OpOffset, OpMaxBytes),
                TargetExe: ReadString(buffer, ExeOffset, ExeMaxBytes),
                TargetClass: ReadString(buffer, ClassOffset, ClassMaxBytes),
                TargetPid: BitConverter.ToInt32(buffer, PidOffset),
                SeqStarted: seqStarted,
                SeqDone: seqDone,
                StartedAt: DateTimeOffset.FromUnixTimeMilliseconds(unixMs));
        }
        catch
        {
            return null;
        }
    }

    public static void Clear()
    {
        lock (Sync)
        {
            // The mapping is closed before the delete, and the next MarkStart maps a fresh file
            // through EnsureView.
            DisposeWriter();
            try
            {
                File.Delete(_filePath);
            }
            catch
            {
                // Startup cleanup is best-effort.
            }
        }
    }

    public sealed record InFlightRecord(
        string Op,
        string TargetExe,
        string TargetClass,
        int TargetPid,
        long SeqStarted,
        long SeqDone,
        DateTimeOffset StartedAt);

    private static MemoryMappedViewAccessor? EnsureView()
    {
        if (_failed)
        {
            return null;
        }

        if (_view != null)
        {
            return _view;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var stream = new FileStream(
                _filePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete);
            // Passing RecordBytes as the capacity grows a new or shorter file to 256 bytes; the
            // final false means disposing the mapping also closes the stream.
            _mmf = MemoryMappedFile.CreateFromFile(
                stream,
                null,
                RecordBytes,
                MemoryMappedFileAccess.ReadWrite,
                HandleInheritability.None,
                false);
            _view = _mmf.CreateViewAccessor(0, RecordBytes, MemoryMappedFileAccess.ReadWrite);
            return _view;
        }
        catch
        {
            // A fixed-size local spool should always be available for
            // mapping. If it is not, keep startup and every UIA request alive.
            DisableAfterFailure();
            return null;
        }
    }

    private static void DisableAfterFailure()
    {
        _failed = true;
        DisposeWriter();
    }

    /// <summary>
    /// Disposal errors are swallowed so cleanup cannot throw out of the callers' own catch blocks.
    /// </summary>
    private static void DisposeWriter()
    {
        try { _view?.Dispose(); } catch { }
        _view = null;
        try { _mmf?.Dispose(); } catch { }
        _mmf = null;
    }

    private static void WriteString(
        MemoryMappedViewAccessor view,
        int offset,
        int maxBytes,
        string value)
    {
        // Truncation counts bytes rather than characters, and a null value is stored as length 0.
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        var length = Math.Min(bytes.Length, maxBytes);
        view.Write(offset, (byte)length);
        if (length > 0)
        {
            view.WriteArray(offset + 1, bytes, 0, length);
        }
    }

    private static string ReadString(byte[] buffer, int offset, int maxBytes)
    {
        var length = buffer[offset];
        // A length byte larger than the field's maximum is not a valid entry, so an empty string
        // is returned instead of reading into the next field.
        if (length <= 0 || length > maxBytes)
        {
            return "";
        }

        return Encoding.UTF8.GetString(buffer, offset + 1, length);
    }
}
