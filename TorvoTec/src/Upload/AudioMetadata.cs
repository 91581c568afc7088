/*
 * Describes the JSON form of per-segment audio capture metadata and supplies converters that write
 * DateTimeOffset values as whole-second UTC strings. Each property is bound to a snake_case key
 * through JsonPropertyName, and mix_format holds a nested record. The plain converter and the
 * nullable converter use the same format string, and the nullable one adds handling for JSON null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTec.Upload;

/// <summary>
/// Per-segment audio capture metadata. Apart from <see cref="State"/>, every field is optional.
/// </summary>
internal sealed record AudioMetadata
{
    /// <summary>
    /// Defaults to an empty string, so State is non-null even when the state key is missing from
    /// the input.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; init; } = "";

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("file")]
    public string? File { get; init; }

    [JsonPropertyName("source")]
    public string? Source { get; init; }

    [JsonPropertyName("codec")]
    public string? Codec { get; init; }

    [JsonPropertyName("encoder")]
    public string? Encoder { get; init; }

    /// <summary>
    /// Numeric fields are nullable, so a key that was never reported stays null and is not confused
    /// with a real value of zero.
    /// </summary>
    [JsonPropertyName("sample_rate")]
    public int? SampleRate { get; init; }

    [JsonPropertyName("channels")]
    public int? Channels { get; init; }

    [JsonPropertyName("bitrate")]
    public int? Bitrate { get; init; }

    [JsonPropertyName("bandwidth_hz")]
    public int? BandwidthHz { get; init; }

    [JsonPropertyName("frames")]
    public long? Frames { get; init; }

    [JsonPropertyName("sound_ms")]
    public long? SoundMs { get; init; }

    [JsonPropertyName("delay_samples")]
    public int? DelaySamples { get; init; }

    [JsonPropertyName("anchor_wall_ms")]
    public long? AnchorWallMs { get; init; }

    [JsonPropertyName("end_wall_ms")]
    public long? EndWallMs { get; init; }

    [JsonPropertyName("zeros_filled")]
    public long? ZerosFilled { get; init; }

    [JsonPropertyName("samples_dropped")]
    public long? SamplesDropped { get; init; }

    [JsonPropertyName("corrections")]
    public long? Corrections { get; init; }

    [JsonPropertyName("max_abs_error_us")]
    public long? MaxAbsErrorUs { get; init; }

    [JsonPropertyName("timestamp_errors")]
    public long? TimestampErrors { get; init; }

    [JsonPropertyName("discontinuities")]
    public long? Discontinuities { get; init; }

    [JsonPropertyName("device_reopens")]
    public long? DeviceReopens { get; init; }

    [JsonPropertyName("dropped_ms")]
    public long? DroppedMs { get; init; }

    [JsonPropertyName("starved_periods")]
    public long? StarvedPeriods { get; init; }

    /// <summary>
    /// When the key is absent this is null, but a present object with missing inner keys reads
    /// those keys as 0.
    /// </summary>
    [JsonPropertyName("mix_format")]
    public AudioMixFormatMetadata? MixFormat { get; init; }

    [JsonPropertyName("keepalive")]
    public bool? Keepalive { get; init; }

    [JsonPropertyName("seal_tail_zeros")]
    public long? SealTailZeros { get; init; }

    [JsonPropertyName("seal_overrun_samples")]
    public long? SealOverrunSamples { get; init; }

    [JsonPropertyName("interrupted_at_ms")]
    public long? InterruptedAtMs { get; init; }

    [JsonPropertyName("first_frame_offset_us")]
    public long? FirstFrameOffsetUs { get; init; }
}

/// <summary>Nested mix format metadata for the <c>mix_format</c> key.</summary>
internal sealed record AudioMixFormatMetadata
{
    /// <summary>
    /// The inner fields are non-nullable, so an absent rate, channels or bits key deserializes as
    /// 0.
    /// </summary>
    [JsonPropertyName("rate")]
    public int Rate { get; init; }

    [JsonPropertyName("channels")]
    public int Channels { get; init; }

    [JsonPropertyName("bits")]
    public int Bits { get; init; }
}

/// <summary>
/// Encodes <see cref="System.DateTimeOffset"/> as `yyyy-MM-dd'T'HH:mm:ss'Z'` UTC.
/// </summary>
internal sealed class Iso8601UtcConverter : JsonConverter<System.DateTimeOffset>
{
    /// <summary>
    /// The format has no fractional seconds and appends a literal Z, so it is only correct after
    /// conversion to UTC.
    /// </summary>
    private const string Fmt = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public override System.DateTimeOffset Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        // Parse is used rather than ParseExact, so strings with fractional seconds or an explicit
        // offset are accepted as well as the written format.
        return System.DateTimeOffset.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, System.DateTimeOffset value, JsonSerializerOptions options)
    {
        // Converting to UtcDateTime first makes the literal Z true; for example, 12:34:56.789 at
        // +02:00 is written as 10:34:56Z, dropping the milliseconds.
        writer.WriteStringValue(value.UtcDateTime.ToString(Fmt, System.Globalization.CultureInfo.InvariantCulture));
    }
}

internal sealed class NullableIso8601UtcConverter : JsonConverter<System.DateTimeOffset?>
{
    private const string Fmt = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public override System.DateTimeOffset? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        // The token type is checked before GetString, so a JSON null becomes a null value instead
        // of reaching Parse.
        return reader.TokenType == JsonTokenType.Null
            ? null
            : System.DateTimeOffset.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, System.DateTimeOffset? value, JsonSerializerOptions options)
    {
        // The property pattern unwraps the nullable, so v is a plain DateTimeOffset inside this
        // branch.
        if (value is { } v)
        {
            writer.WriteStringValue(v.UtcDateTime.ToString(Fmt, System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            // Writes an explicit null, so the key stays in the output.
            writer.WriteNullValue();
        }
    }
}
