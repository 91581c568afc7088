/*
 * Holds one event: its name, kind, severity, gate and attribute set are set once in the
 * constructor and exposed only through get-only properties.
 */
namespace ClientTelemetry;

public sealed class TelemetryEvent
{
    public TelemetryEvent(string eventName, Kind kind, Severity severity, Gate gate, Attributes attributes)
    {
        EventName = eventName; Kind = kind; Severity = severity; Gate = gate; Attributes = attributes;
    }
    public string EventName { get; }
    public Kind Kind { get; }
    public Severity Severity { get; }
    public Gate Gate { get; }
    public Attributes Attributes { get; }
}
