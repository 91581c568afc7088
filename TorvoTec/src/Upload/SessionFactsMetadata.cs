/*
 * Plain data classes that give each property a fixed snake_case JSON key through
 * System.Text.Json's JsonPropertyName attribute and hold no logic. SessionFactsInputMetadata is
 * the largest record: it nests lists of tag-count and device records and an optional touchpad
 * record, which in turn embeds a gesture-count record. The session and display classes stand apart
 * and reference none of the others. Keys are fixed by attribute, so renaming a C# property leaves
 * the JSON unchanged, but changing an attribute string changes the wire format.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorvoTec.Upload;

/// <summary>
/// When a key is missing on deserialization, numeric counters stay zero and flags stay false. The
/// two lists and Touchpad keep their null default, so readers must check them for null.
/// </summary>
internal sealed class SessionFactsInputMetadata
{
    [JsonPropertyName("events")]
    public long Events { get; set; }

    [JsonPropertyName("injected")]
    public long Injected { get; set; }

    [JsonPropertyName("injected_mouse")]
    public long InjectedMouse { get; set; }

    [JsonPropertyName("injected_key")]
    public long InjectedKey { get; set; }

    /// <summary>
    /// Each entry pairs a tag with its count, and nothing here keeps tags unique. A null list and
    /// an empty list serialize differently.
    /// </summary>
    [JsonPropertyName("extra_info")]
    public List<SessionFactsExtraInfoMetadata>? ExtraInfo { get; set; }

    [JsonPropertyName("raw_packets")]
    public long RawPackets { get; set; }

    [JsonPropertyName("raw_null_device")]
    public long RawNullDevice { get; set; }

    [JsonPropertyName("raw_absolute")]
    public long RawAbsolute { get; set; }

    /// <summary>
    /// Unlike the counters, these entries carry descriptive strings. Nothing prevents duplicate
    /// entries.
    /// </summary>
    [JsonPropertyName("devices")]
    public List<SessionFactsDeviceMetadata>? Devices { get; set; }

    [JsonPropertyName("raw_keyboard")]
    public long RawKeyboard { get; set; }

    [JsonPropertyName("raw_failures")]
    public long RawFailures { get; set; }

    [JsonPropertyName("gamepad_packets")]
    public long GamepadPackets { get; set; }

    [JsonPropertyName("rearms")]
    public long Rearms { get; set; }

    [JsonPropertyName("gap_ms")]
    public long GapMs { get; set; }

    [JsonPropertyName("blind_ms")]
    public long BlindMs { get; set; }

    [JsonPropertyName("dropped")]
    public long Dropped { get; set; }

    [JsonPropertyName("late")]
    public long Late { get; set; }

    [JsonPropertyName("thinned")]
    public long Thinned { get; set; }

    /// <summary>
    /// QueuePeak is an int while the neighbouring counters are long, so a JSON number beyond Int32
    /// range makes deserialization throw.
    /// </summary>
    [JsonPropertyName("queue_peak")]
    public int QueuePeak { get; set; }

    [JsonPropertyName("witness")]
    public bool Witness { get; set; }

    /// <summary>
    /// Null when no touchpad data was set; the counters below exist only inside this object.
    /// </summary>
    [JsonPropertyName("touchpad")]
    public SessionFactsTouchpadMetadata? Touchpad { get; set; }
}

internal sealed class SessionFactsTouchpadMetadata
{
    [JsonPropertyName("devices")]
    public int Devices { get; set; }

    [JsonPropertyName("frames")]
    public long Frames { get; set; }

    [JsonPropertyName("reports")]
    public long Reports { get; set; }

    [JsonPropertyName("partial")]
    public long Partial { get; set; }

    [JsonPropertyName("timeouts")]
    public long Timeouts { get; set; }

    [JsonPropertyName("dup_ids")]
    public long DupIds { get; set; }

    [JsonPropertyName("unknown_report_id")]
    public long UnknownReportId { get; set; }

    [JsonPropertyName("unknown_device")]
    public long UnknownDevice { get; set; }

    [JsonPropertyName("len_mismatch")]
    public long LenMismatch { get; set; }

    [JsonPropertyName("raw_fail")]
    public long RawFail { get; set; }

    [JsonPropertyName("buffer_grow")]
    public long BufferGrow { get; set; }

    [JsonPropertyName("contacts_truncated")]
    public long ContactsTruncated { get; set; }

    [JsonPropertyName("scroll_rows")]
    public long ScrollRows { get; set; }

    [JsonPropertyName("os_rows")]
    public long OsRows { get; set; }

    [JsonPropertyName("orphan_wheels")]
    public long OrphanWheels { get; set; }

    [JsonPropertyName("palm_contacts")]
    public long PalmContacts { get; set; }

    [JsonPropertyName("registered")]
    public bool Registered { get; set; }

    /// <summary>
    /// RegisterFail and Reregisters are ints, not longs, so they have the same Int32 range limit as
    /// QueuePeak.
    /// </summary>
    [JsonPropertyName("register_fail")]
    public int RegisterFail { get; set; }

    [JsonPropertyName("reregisters")]
    public int Reregisters { get; set; }

    /// <summary>
    /// Initialized to a new instance, so a constructed touchpad record starts with zeroed gesture
    /// counts; only an explicit JSON null leaves this null.
    /// </summary>
    [JsonPropertyName("gestures")]
    public SessionFactsTouchpadGestureMetadata Gestures { get; set; } = new();
}

/// <summary>
/// Five independent long counters, all zero by default.
/// </summary>
internal sealed class SessionFactsTouchpadGestureMetadata
{
    [JsonPropertyName("scroll")]
    public long Scroll { get; set; }

    [JsonPropertyName("pinch")]
    public long Pinch { get; set; }

    [JsonPropertyName("swipe")]
    public long Swipe { get; set; }

    [JsonPropertyName("pan")]
    public long Pan { get; set; }

    [JsonPropertyName("other")]
    public long Other { get; set; }
}

/// <summary>
/// RemoteTools and ConnectState are nullable, so a missing key reads back as null, not as an empty
/// value.
/// </summary>
internal sealed class SessionFactsSessionMetadata
{
    [JsonPropertyName("remote")]
    public bool Remote { get; set; }

    [JsonPropertyName("connect_state")]
    public string? ConnectState { get; set; }

    [JsonPropertyName("remote_tools")]
    public List<string>? RemoteTools { get; set; }
}

internal sealed class SessionFactsDisplayMetadata
{
    [JsonPropertyName("tech")]
    public string? Tech { get; set; }

    [JsonPropertyName("mfr")]
    public string? Mfr { get; set; }

    [JsonPropertyName("pid")]
    public string? Pid { get; set; }

    /// <summary>
    /// Serial is a bool, unlike the string fields beside it, so it carries a flag and not a text
    /// value.
    /// </summary>
    [JsonPropertyName("serial")]
    public bool Serial { get; set; }

    [JsonPropertyName("adapter")]
    public string? Adapter { get; set; }

    [JsonPropertyName("builtin")]
    public bool Builtin { get; set; }
}

/// <summary>
/// Tag defaults to an empty string, so it is never null unless the JSON supplies null explicitly.
/// </summary>
internal sealed class SessionFactsExtraInfoMetadata
{
    [JsonPropertyName("tag")]
    public string Tag { get; set; } = "";

    [JsonPropertyName("count")]
    public long Count { get; set; }
}

/// <summary>
/// All four strings default to empty rather than null, so code that reads them after construction
/// needs no null check for keys that were absent.
/// </summary>
internal sealed class SessionFactsDeviceMetadata
{
    [JsonPropertyName("vid")]
    public string Vid { get; set; } = "";

    [JsonPropertyName("pid")]
    public string Pid { get; set; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}
