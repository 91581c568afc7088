using System.Text.Json;
using TorvoTec.Input;

namespace TorvoTec.RecorderCore.Input;

/// <summary>
/// One typed input row. On disk it is one JSON line of the events file: its kind as <c>type</c>
/// (snake_case), its wall-clock <c>timestamp</c> in ms, and the fields its kind carries. Flags
/// appear only when set (<c>down</c>, <c>injected</c>, <c>repeat</c>, …).
/// </summary>
public struct EventRow : IHasTimestamp
{
    public RowKind Kind;
    public RowFlags Flags;
    public long TimestampMs;
    public int DisplayIndex;
    public int X, Y;
    public int Dx, Dy;
    public MouseButton Button;
    public int VirtualKey;
    public int ScanCode;
    public int Delta;
    public ScrollChannel Channel;
    public long ExtraInfo;
    public int GestureId;
    public int ContactCount;
    public TouchContacts Contacts;

    readonly long IHasTimestamp.TimestampMs => TimestampMs;

    internal readonly void WriteJson(Utf8JsonWriter json)
    {
        json.WriteStartObject();
        json.WriteString("type", JsonNamingPolicy.SnakeCaseLower.ConvertName(Kind.ToString()));
        json.WriteNumber("timestamp", TimestampMs);
        if ((Flags & RowFlags.HasDisplayIndex) != 0) json.WriteNumber("display", DisplayIndex);
        switch (Kind)
        {
            case RowKind.MouseMove or RowKind.Drag or RowKind.InjectedMove or RowKind.ScreenTransition:
                json.WriteNumber("x", X);
                json.WriteNumber("y", Y);
                break;
            case RowKind.Click:
                json.WriteNumber("x", X);
                json.WriteNumber("y", Y);
                json.WriteString("button", Button.ToString().ToLowerInvariant());
                break;
            case RowKind.Scroll or RowKind.ScrollOs:
                json.WriteNumber("x", X);
                json.WriteNumber("y", Y);
                json.WriteNumber("dx", Dx);
                json.WriteNumber("dy", Dy);
                json.WriteString("channel", JsonNamingPolicy.SnakeCaseLower.ConvertName(Channel.ToString()));
                if (GestureId != 0) json.WriteNumber("gesture", GestureId);
                break;
            case RowKind.Key or RowKind.ModifierChange:
                json.WriteNumber("vk", VirtualKey);
                json.WriteNumber("scan", ScanCode);
                break;
            case RowKind.MouseDelta or RowKind.RawDelta:
                json.WriteNumber("dx", Dx);
                json.WriteNumber("dy", Dy);
                break;
            case RowKind.Touch:
                json.WriteStartArray("contacts");
                for (var i = 0; i < Math.Min(ContactCount, TouchContacts.Capacity); i++)
                {
                    var c = Contacts[i];
                    json.WriteStartObject();
                    json.WriteNumber("id", c.Id);
                    json.WriteNumber("x", c.X);
                    json.WriteNumber("y", c.Y);
                    json.WriteNumber("flags", c.Flags);
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                break;
        }
        if ((Flags & RowFlags.IsDown) != 0) json.WriteBoolean("down", true);
        if ((Flags & RowFlags.Injected) != 0) json.WriteBoolean("injected", true);
        if ((Flags & RowFlags.LowerIl) != 0) json.WriteBoolean("lower_il", true);
        if ((Flags & RowFlags.IsRepeat) != 0) json.WriteBoolean("repeat", true);
        if ((Flags & RowFlags.Extended) != 0) json.WriteBoolean("extended", true);
        if ((Flags & RowFlags.IsPrecise) != 0) json.WriteBoolean("precise", true);
        if ((Flags & RowFlags.Ended) != 0) json.WriteBoolean("ended", true);
        if ((Flags & RowFlags.Coalesced) != 0) json.WriteBoolean("coalesced", true);
        if ((Flags & RowFlags.HasExtraInfo) != 0) json.WriteString("extra_info", ExtraInfo.ToString("x"));
        json.WriteEndObject();
    }
}
