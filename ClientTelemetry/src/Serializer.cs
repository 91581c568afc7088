/*
 * Turns telemetry events and batch metadata into compact UTF-8 JSON bytes. Event serializes each
 * event once into its own byte array, and Events joins such arrays into one JSON array by copying
 * bytes. Body writes the batch header object, leaves the "events" property open, then appends that
 * array and the closing brace straight into the buffer. The spliced array must already be valid
 * JSON, as Events produces it.
 */
using System.Buffers;
using System.Text.Json;

namespace ClientTelemetry;

/// <summary>
/// The wire serializer. Hand-written, not reflection.
/// </summary>
internal static class Serializer
{
    /// Bumped ONLY for breaking consumer changes.
    public const int SchemaVersion = 1;

    /// <summary>
    /// Flush is needed before reading WrittenSpan because the writer holds output internally until
    /// flushed.
    /// </summary>
    public static byte[] Event(TelemetryEvent e)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        using (var w = new Utf8JsonWriter(buffer, WriterOptions))
        {
            WriteEvent(w, e);
            w.Flush();
            return buffer.WrittenSpan.ToArray();
        }
    }

    /// The events array exactly as it goes into a body, no trailing comma.
    public static byte[] Events(IReadOnlyList<byte[]> events)
    {
        // An empty list yields "[]"; without this the loop would never run, and the one-byte array
        // would hold only '['.
        if (events.Count == 0) return "[]"u8.ToArray();
        // One byte for '[' plus each event's length plus one separator byte, the last separator
        // being ']'; events of 10 and 20 bytes give 1 + 11 + 21 = 33.
        var size = 1;
        foreach (var e in events) size += e.Length + 1;
        var bytes = new byte[size];
        bytes[0] = (byte)'[';
        var i = 1;
        for (var k = 0; k < events.Count; k++)
        {
            events[k].CopyTo(bytes, i);
            i += events[k].Length;
            // Each event is followed by ',' except the last, which gets ']', so the array has no
            // trailing comma.
            bytes[i++] = (byte)(k == events.Count - 1 ? ']' : ',');
        }
        return bytes;
    }

    public static byte[] Body(BatchIdentity id, BatchHeader h, ReadOnlySpan<byte> eventsArray)
    {
        var buffer = new ArrayBufferWriter<byte>(eventsArray.Length + 1024);
        using (var w = new Utf8JsonWriter(buffer, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteNumber("schema_version", SchemaVersion);
            w.WriteString("batch_id", h.BatchId);
            w.WriteString("sent_at", h.SentAt.UtcDateTime.ToString("O"));
            w.WriteString("platform", id.Platform);
            w.WriteStartObject("app");
            w.WriteString("name", id.AppName);
            w.WriteString("version", id.AppVersion);
            w.WriteEndObject();
            w.WriteStartObject("os");
            // The os type repeats the platform, and optional OS details are left out when null.
            w.WriteString("type", id.Platform);
            if (id.OsVersion != null) w.WriteString("version", id.OsVersion);
            if (id.OsBuild != null) w.WriteString("build", id.OsBuild);
            if (id.Arch != null) w.WriteString("arch", id.Arch);
            w.WriteEndObject();
            w.WriteString("install_id", id.InstallId);
            // Unlike the os fields, these identity fields are always present, written as JSON null
            // when absent.
            WriteNullable(w, "user_id", h.UserId);
            WriteNullable(w, "device_id", h.DeviceId);
            WriteNullable(w, "organization_id", h.OrganizationId);
            w.WriteStartObject("health");
            foreach (var (k, v) in h.Health) w.WriteNumber(k, v);
            w.WriteEndObject();
            // Only the property name is written; its value and the top-level closing brace are
            // appended as raw bytes after the writer is flushed and disposed.
            w.WritePropertyName("events");
            w.Flush();
        }
        buffer.Write(eventsArray);
        buffer.Write("}"u8);
        return buffer.WrittenSpan.ToArray();
    }

    private static void WriteEvent(Utf8JsonWriter w, TelemetryEvent e)
    {
        w.WriteStartObject();
        w.WriteString("name", e.Name);
        w.WriteString("id", e.Id);
        w.WriteNumber("seq", e.Seq);
        w.WriteString("time", e.Time.UtcDateTime.ToString("O"));
        w.WriteNumber("mono_ms", e.MonoMs);
        w.WriteNumber("severity", (int)e.Severity);
        w.WriteString("kind", WireName(e.Kind));
        w.WriteString("gate", WireName(e.Gate));
        if (e.RecordingId != null) w.WriteString("recording_id", e.RecordingId);
        // These fields are optional: recording_id and segment_index appear only when set, and
        // repeats only when it is positive.
        if (e.SegmentIndex is { } seg) w.WriteNumber("segment_index", seg);
        if (e.Repeats > 0) w.WriteNumber("repeats", e.Repeats);
        w.WriteStartObject("attrs");
        foreach (var (k, v) in e.Attributes.Items) WriteValue(w, k, v);
        w.WriteEndObject();
        w.WriteEndObject();
    }

    /// <summary>
    /// Nested string-to-object dictionaries recurse. A value of an unmatched type writes nothing,
    /// so that property is dropped.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter w, string name, object value)
    {
        switch (value)
        {
            case string s: w.WriteString(name, s); break;
            case long l: w.WriteNumber(name, l); break;
            case double d: w.WriteNumber(name, d); break;
            case bool b: w.WriteBoolean(name, b); break;
            case Guid g: w.WriteString(name, g); break;
            case Text t: w.WriteString(name, t.Value); break;
            case IReadOnlyDictionary<string, object> o:
                w.WriteStartObject(name);
                foreach (var (k, v) in o) WriteValue(w, k, v);
                w.WriteEndObject();
                break;
            case IReadOnlyDictionary<string, long> counters:
                w.WriteStartObject(name);
                foreach (var (k, v) in counters) w.WriteNumber(k, v);
                w.WriteEndObject();
                break;
        }
    }

    private static void WriteNullable(Utf8JsonWriter w, string name, string? value)
    {
        if (value == null) w.WriteNull(name);
        else w.WriteString(name, value);
    }

    /// <summary>
    /// Unrecognized Kind values fall back to "counters".
    /// </summary>
    public static string WireName(Kind k) => k switch
    {
        Kind.Wide => "wide",
        Kind.Signal => "signal",
        _ => "counters",
    };

    /// <summary>
    /// Unrecognized Gate values fall back to "verbose".
    /// </summary>
    public static string WireName(Gate g) => g switch
    {
        Gate.Required => "required",
        Gate.Standard => "standard",
        _ => "verbose",
    };

    /// <summary>
    /// Validation stays on, so mismatched start and end calls throw instead of producing malformed
    /// JSON.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new() { Indented = false, SkipValidation = false };
}
