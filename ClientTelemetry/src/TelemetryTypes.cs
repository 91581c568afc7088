using System.Text.Json.Serialization;

namespace ClientTelemetry;

/// <summary>A guaranteed-text attribute value, kept distinct from plain identifier strings
/// (see <see cref="Attributes.AddText"/>).</summary>
public readonly record struct Text(string Value);

/// <summary>Append-only, type-discriminated attribute list. The explicit <c>Add</c> shapes are the only way
/// values enter it; there is deliberately no reflection / object serializer.</summary>
public sealed partial class Attributes
{
  internal const int MaxIdentifierChars = 256;
  internal const int MaxTextChars = 8192;

  /// <summary>
  /// Duplicate names are kept in insertion order; nothing replaces or removes an entry.
  /// </summary>
  private readonly List<KeyValuePair<string, object>> _items;

  public Attributes(int capacity = 8) => _items = new List<KeyValuePair<string, object>>(capacity);

  public int Count => _items.Count;
  internal IReadOnlyList<KeyValuePair<string, object>> Items => _items;

  /// <summary>Identifier string — truncated to 256 chars.</summary>
  public void Add(string name, string value) => _items.Add(new(name, Truncate(value, MaxIdentifierChars)));
  public void Add(string name, long value) => _items.Add(new(name, value));
  public void Add(string name, double value) => _items.Add(new(name, value));
  public void Add(string name, bool value) => _items.Add(new(name, value));
  public void Add(string name, Guid value) => _items.Add(new(name, value));
  /// <summary>Text value wrapped as <see cref="Text"/>, truncated to the smaller of <paramref name="max"/> and 8192 chars.</summary>
  public void AddText(string name, string value, int max) => _items.Add(new(name, new Text(Truncate(value, Math.Min(max, MaxTextChars)))));
  /// <summary>
  /// Unlike Add(string, string), this passes the value through Identifier rather than the 256-char
  /// truncation.
  /// </summary>
  public void AddIdentifier(string name, string value) => _items.Add(new(name, Identifier(value)));
  /// <summary>Map-of-scalars attribute.</summary>
  internal void AddMap(string name, IReadOnlyDictionary<string, object> value) => _items.Add(new(name, value));

  /// <summary>
  /// Truncation counts UTF-16 chars, so a cut at the limit can split a surrogate pair. A null value
  /// throws here.
  /// </summary>
  private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}

/// <summary>One client telemetry event.</summary>
public sealed class TelemetryEvent
{
  public TelemetryEvent(string name, Kind kind, Severity severity, Gate gate, Attributes attributes)
  {
    Name = name;
    Kind = kind;
    Severity = severity;
    Gate = gate;
    Attributes = attributes;
  }

  public string Name { get; }
  public Kind Kind { get; }
  public Severity Severity { get; }
  public Gate Gate { get; }
  public Attributes Attributes { get; }

  public Guid Id { get; internal set; }
  public long Seq { get; internal set; }
  public DateTimeOffset Time { get; internal set; }
  public long MonoMs { get; internal set; }
  public string? RecordingId { get; internal set; }
  public int? SegmentIndex { get; internal set; }
  /// <summary>
  /// Settable only inside the assembly, so these stamps stay unset until the library assigns them.
  /// </summary>
  public int Repeats { get; internal set; }

  internal string DedupeKey()
  {
    // Only identifier-string attributes feed the key; Text, numbers, Guids, bools and maps are
    // ignored, so events differing only in those produce the same key.
    var sb = new System.Text.StringBuilder(Name);
    foreach (var (name, v) in Attributes.Items)
      if (v is string s)
        sb.Append('|').Append(name).Append('=').Append(s);
    return sb.ToString();
  }
}

/// <summary>Telemetry settings as read from JSON, with wire-exact snake_case names and init-only members.</summary>
public sealed record TelemetryConfigWire
{
  /// <summary>"verbose" | "standard" | "required".</summary>
  [JsonPropertyName("level")]
  public string? Level { get; init; }

  [JsonPropertyName("upload_interval_s")]
  public int? UploadIntervalS { get; init; }
}

/// <summary>The resolved telemetry configuration: <paramref name="IngestUrl"/> and
/// <paramref name="Enabled"/> come from the caller; only level/interval from the wire settings.</summary>
public sealed record TelemetryConfig(Uri IngestUrl, Gate Level, bool Enabled, TimeSpan UploadInterval)
{
  public static readonly TimeSpan DefaultUploadInterval = TimeSpan.FromMinutes(30);
  public static readonly TimeSpan MinUploadInterval = TimeSpan.FromSeconds(60);
  public static readonly TimeSpan MaxUploadInterval = TimeSpan.FromHours(24);

  public static TelemetryConfig Defaults(Uri ingestUrl) =>
    new(ingestUrl, Gate.Required, Enabled: true, DefaultUploadInterval);

  /// <summary>Resolve wire settings. A null wire object means the settings are absent — the level falls
  /// back to Standard and the default upload interval applies.</summary>
  public static TelemetryConfig Resolve(TelemetryConfigWire? wire, bool loggingEnabled, Uri ingestUrl)
  {
    var resolved = Defaults(ingestUrl);
    // Absent settings resolve to Standard, while Defaults() starts from Required, so a null wire
    // object and a wire object with no level give the same level but differ from Defaults. Enabled
    // always comes from the caller.
    if (wire is null)
      return resolved with { Level = Gate.Standard, Enabled = loggingEnabled };
    // Matching is exact and case-sensitive; null, empty or unknown level strings, including
    // "Verbose" or "standard ", resolve to Standard.
    var level = wire.Level switch { "verbose" => Gate.Verbose, "required" => Gate.Required, _ => Gate.Standard };
    // A missing interval uses the 30-minute default unclamped, while any supplied value, including
    // zero, is clamped into 60 s through 24 h.
    var interval = wire.UploadIntervalS.HasValue
      ? Clamp(TimeSpan.FromSeconds(wire.UploadIntervalS.Value))
      : DefaultUploadInterval;
    return new TelemetryConfig(ingestUrl, level, loggingEnabled, interval);
  }

  /// <summary>
  /// Bounds are inclusive: 0 or negative seconds become 60 s, 100000 s becomes 24 h, and 1800 s
  /// stays 30 min.
  /// </summary>
  private static TimeSpan Clamp(TimeSpan v) => v < MinUploadInterval ? MinUploadInterval
    : v > MaxUploadInterval ? MaxUploadInterval : v;
}

/// <summary>Host identity and services supplied to the telemetry client.</summary>
public sealed record TelemetryHost(
  string AppName,
  string AppVersion,
  string Platform,
  string StateDirectory,
  Uri IngestUrl,
  Func<CancellationToken, ValueTask<string?>> AccessToken)
{
  public bool SendEnabled { get; init; } = true;
  public string? OsVersion { get; init; }
  public string? OsBuild { get; init; }
  public string? Arch { get; init; }
  public Action<string>? LocalLog { get; init; }
  public ITelemetryClock? Clock { get; init; }
  public ITransport? Transport { get; init; }
  public HttpMessageHandler? HttpHandler { get; init; }
}
