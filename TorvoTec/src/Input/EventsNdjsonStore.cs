using System.Buffers;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Input;

namespace TorvoTec.Input;

public interface IHasTimestamp
{
    long TimestampMs { get; }
}

public struct TouchContact
{
    public int Id;
    public int X;
    public int Y;
    public byte Flags;
}

/// <summary>
/// Fixed storage for up to 8 contacts inside the struct, with no heap array. Touch data beyond
/// Capacity needs another place to go.
/// </summary>
[InlineArray(TouchContacts.Capacity)]
public struct TouchContacts
{
    public const int Capacity = 8;
    private TouchContact _element0;
}

/// <summary>
/// The events store the input rows go to: one <c>events_{display}_{segment}.json</c> per display of the
/// open segment, one JSON line a row. A row for a display goes to that display's file, a row with no
/// display (a key, a free-form record) to every display's. Closing appends each file's
/// <c>segment_end</c> row, the terminator the recovery looks for. Rows arriving while no segment is
/// open are counted as late.
/// </summary>
public sealed class EventsNdjsonStore : IEventSink, IDisposable
{
    private static readonly JsonSerializerOptions PayloadJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly object _sync = new();
    private readonly Dictionary<int, (FileStream File, Utf8JsonWriter Json)> _files = new();
    private int _segmentIndex;
    private long _late;

    public static string FileName(int displayIndex, int segmentIndex) => $"events_{displayIndex}_{segmentIndex}.json";

    public long LateRows => Interlocked.Read(ref _late);

    public void Open(string sessionDir, int segmentIndex, IEnumerable<int> displayIndexes)
    {
        lock (_sync)
        {
            if (_files.Count > 0) throw new InvalidOperationException($"events of segment {_segmentIndex} are still open");
            _segmentIndex = segmentIndex;
            foreach (var display in displayIndexes)
            {
                var file = new FileStream(Path.Combine(sessionDir, FileName(display, segmentIndex)), FileMode.Append, FileAccess.Write, FileShare.Read);
                _files[display] = (file, new Utf8JsonWriter(file));
            }
        }
    }

    public void Enqueue(in EventRow row)
    {
        var copy = row;
        Write((copy.Flags & RowFlags.HasDisplayIndex) != 0 ? copy.DisplayIndex : null, json => copy.WriteJson(json));
    }

    public void Log(object payload, long timestampMs) => Write(null, json =>
    {
        json.WriteStartObject();
        foreach (var field in JsonSerializer.SerializeToElement(payload, payload.GetType(), PayloadJson).EnumerateObject())
            if (field.Name != "timestamp") field.WriteTo(json);
        json.WriteNumber("timestamp", timestampMs);
        json.WriteEndObject();
    });

    /// <summary>Ends each display's file with its segment_end row and closes it.</summary>
    public void Close(string reason, long timestampMs)
    {
        lock (_sync)
        {
            foreach (var (display, (file, json)) in _files)
            {
                json.WriteStartObject();
                json.WriteString("type", "segment_end");
                json.WriteNumber("timestamp", timestampMs);
                json.WriteString("reason", reason);
                json.WriteString("source", "recorder");
                json.WriteNumber("segmentIndex", _segmentIndex);
                json.WriteNumber("displayIndex", display);
                json.WriteEndObject();
                EndLine(file, json);
                json.Dispose();
                file.Dispose();
            }
            _files.Clear();
        }
    }

    public void Dispose() => Close("recorder_disposed", (long)RecordingClock.Shared.NowMs());

    private void Write(int? display, Action<Utf8JsonWriter> row)
    {
        lock (_sync)
        {
            if (_files.Count == 0)
            {
                Interlocked.Increment(ref _late);
                return;
            }
            foreach (var (index, (file, json)) in _files)
            {
                if (display is { } only && only != index && _files.ContainsKey(only)) continue;
                row(json);
                EndLine(file, json);
            }
        }
    }

    private static void EndLine(FileStream file, Utf8JsonWriter json)
    {
        json.Flush();
        json.Reset();
        file.WriteByte((byte)'\n');
        file.Flush();
    }
}
