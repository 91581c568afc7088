using TorvoTec.RecorderCore.Clock;
using TorvoTec.RecorderCore.Input;

namespace TorvoTec.Input.Touchpad;

/// <summary>Where one HID data index lands: a finger slot (0xFF for page-level fields) and its field.</summary>
internal readonly record struct PtpDataIndex(byte Collection, PtpField Field);

/// <summary>
/// Reads one PTP input report through the plan: HidP_GetData lists the report's data indices, the
/// plan's table says which finger slot and field each one is.
/// </summary>
internal sealed class PtpReportParser(PtpDevicePlan plan)
{
    private readonly HidInterop.HIDP_DATA[] _data = new HidInterop.HIDP_DATA[Math.Max(1, plan.MaxDataListLength)];

    public PtpSlot[] Slots { get; } = new PtpSlot[Math.Max(1, plan.Slots)];

    /// <summary>False when the report is not one of the plan's or HID refuses it.</summary>
    public bool TryParse(byte[] report, out int slotCount, out int contactCount, out int scanTime, out int buttons)
    {
        (slotCount, contactCount, scanTime, buttons) = (0, 0, -1, 0);
        if (report.Length == 0 || (plan.ReportIds.Count > 0 && !plan.ReportIds.Contains(report[0]))) return false;
        var count = (uint)_data.Length;
        if (HidInterop.HidP_GetData(HidInterop.HIDP_REPORT_TYPE_INPUT, _data, ref count, plan.Preparsed, report, (uint)report.Length)
            != HidInterop.HIDP_STATUS_SUCCESS) return false;
        Array.Clear(Slots);
        var seen = 0;
        for (var i = 0; i < count; i++)
        {
            var item = _data[i];
            if (item.DataIndex >= plan.Table.Length) continue;
            var (slot, field) = plan.Table[item.DataIndex];
            var value = (int)item.RawValue;
            if (slot == 0xFF)
            {
                switch (field)
                {
                    case PtpField.ContactCount: contactCount = value; break;
                    case PtpField.ScanTime: scanTime = value; break;
                    case PtpField.Button1: buttons |= value != 0 ? 1 : 0; break;
                    case PtpField.Button2: buttons |= value != 0 ? 2 : 0; break;
                    case PtpField.Button3: buttons |= value != 0 ? 4 : 0; break;
                }
                continue;
            }
            if (slot >= Slots.Length) continue;
            seen = Math.Max(seen, slot + 1);
            ref var s = ref Slots[slot];
            switch (field)
            {
                case PtpField.ContactId: s.Id = value; break;
                case PtpField.X: s.X = value; break;
                case PtpField.Y: s.Y = value; break;
                case PtpField.Tip: s.Tip = value != 0; break;
                case PtpField.Confidence: s.Conf = value != 0; break;
            }
        }
        slotCount = seen;
        return true;
    }
}

/// <summary>
/// Writes a touchpad's gesture evidence to the events store: scroll rows on the touchpad channel
/// while a two-finger scroll is held, a scroll_end record with its velocity and travel, and one
/// gesture record per completed pinch, swipe or pan; and counts them for the segment's facts.
/// </summary>
internal sealed class PtpGestureSink(IEventSink events, PtpCounters counters, int displayIndex, Func<(int X, int Y)> pointer) : IPtpGestureSink
{
    public void ScrollBegan(int gestureId, double dxPx, double dyPx, long t)
    {
        Interlocked.Increment(ref counters.GestureScroll);
        Scroll(gestureId, dxPx, dyPx, t);
    }

    public void ScrollChanged(int gestureId, double dxPx, double dyPx, long t) => Scroll(gestureId, dxPx, dyPx, t);

    public void ScrollEnded(int gestureId, double velocityX, double velocityY, double totalMmX, double totalMmY, ScrollEndReason reason, long t) =>
        events.Log(new { type = "scroll_end", gesture = gestureId, velocity_x_px_s = velocityX, velocity_y_px_s = velocityY,
            total_mm_x = totalMmX, total_mm_y = totalMmY, reason = reason.ToString().ToLowerInvariant() }, t);

    public void GestureRow(string kind, int fingers, double? scale, double dxMm, double dyMm, long durationMs, int gestureId, long t)
    {
        switch (kind)
        {
            case "pinch": Interlocked.Increment(ref counters.GesturePinch); break;
            case "swipe": Interlocked.Increment(ref counters.GestureSwipe); break;
            case "pan": Interlocked.Increment(ref counters.GesturePan); break;
            default: Interlocked.Increment(ref counters.GestureOther); break;
        }
        events.Log(new { type = "gesture", kind, fingers, scale, dx_mm = dxMm, dy_mm = dyMm, duration_ms = durationMs, gesture = gestureId }, t);
    }

    public void GestureWithoutRow() => Interlocked.Increment(ref counters.GestureOther);

    private void Scroll(int gestureId, double dxPx, double dyPx, long t)
    {
        Interlocked.Increment(ref counters.ScrollRows);
        var (x, y) = pointer();
        events.Enqueue(new EventRow
        {
            Kind = RowKind.Scroll, Flags = RowFlags.IsPrecise | RowFlags.HasDisplayIndex, TimestampMs = t, DisplayIndex = displayIndex,
            X = x, Y = y, Dx = (int)Math.Round(dxPx), Dy = (int)Math.Round(dyPx), Channel = ScrollChannel.Touchpad, GestureId = gestureId,
        });
    }
}
