/*
 * Turns a precision touchpad's preparsed HID descriptor into a fixed lookup plan. The plan records
 * which HID data index carries which contact field in which slot, which report IDs carry contact
 * data, the logical X and Y ranges, and millimetres per count. TryBuild reads the caps, then the
 * link collections to number the slots, then the value caps and the button caps, filling a table
 * indexed by data index as it goes. It then derives the pad size from the first slot's X and Y
 * caps, or uses a fixed fallback size. The plan keeps the preparsed buffer: every failure path
 * frees it through Fail, and on success it stays in Preparsed until Dispose.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TorvoTec.Input.Touchpad;

/// <summary>
/// Touchpad layout resolved once from a PTP pad's preparsed HID descriptor:
/// unit exponents, collection-scoped slots, report shape, descriptor ranges
/// and the physical size in millimetres.
/// </summary>
internal sealed class PtpDevicePlan : IDisposable {
    /// <summary>
    /// Pad size used on both axes when the size from the descriptor is outside MinPadMm..MaxPadMm
    /// on either axis.
    /// </summary>
    const double FallbackWidthMm  = 69.0;
    const double FallbackHeightMm = 50.0;
    const double MinPadMm = 25.0, MaxPadMm = 250.0;
    /// <summary>
    /// Unit codes checked against cap.Units in PhysicalMm, where they give 10 mm and 25.4 mm per
    /// unit; any other code yields no size.
    /// </summary>
    const uint UnitsCentimetre = 0x11;
    const uint UnitsInch = 0x13;

    public int Version { get; private init; }
    public string Vid { get; private init; } = "";
    public string Pid { get; private init; } = "";
    public string Iface { get; private init; } = "";
    /// <summary>
    /// Settable so Dispose can zero it; a nonzero value means the plan still owns the buffer.
    /// </summary>
    public nint Preparsed { get; private set; }
    public int PreparsedBytes { get; private init; }
    public string PreparsedSha256 { get; private init; } = "";
    public string PreparsedBase64 { get; private init; } = "";
    public int ReportBytes { get; private init; }
    public int Slots { get; private init; }
    public byte ReportId { get; private init; }
    public HashSet<byte> ReportIds { get; private init; } = [];
    /// <summary>
    /// Indexed by HID data index; slots with no recognised usage keep their default entry.
    /// </summary>
    public PtpDataIndex[] Table { get; private init; } = [];
    public uint MaxDataListLength { get; private init; }
    public bool HasConfidence { get; private init; }
    public bool HasContactCount { get; private init; }
    public bool HasScanTime { get; private init; }
    /// <summary>
    /// Stays at 0xFFFF when the descriptor has no scan time usage.
    /// </summary>
    public int ScanTimeModulus { get; private init; } = 0xFFFF;
    public int LogicalXMin { get; private init; }
    public int LogicalXMax { get; private init; }
    public int LogicalYMin { get; private init; }
    public int LogicalYMax { get; private init; }
    public int PhysicalXMin { get; private init; }
    public int PhysicalXMax { get; private init; }
    public int PhysicalYMin { get; private init; }
    public int PhysicalYMax { get; private init; }
    public uint Units { get; private init; }
    public int UnitsExponent { get; private init; }
    public double MmPerCountX { get; private init; }
    public double MmPerCountY { get; private init; }
    public string MmPerCountSource { get; private init; } = "fallback";
    public double WidthMm { get; private init; }
    public double HeightMm { get; private init; }
    public string[] Usages { get; private init; } = [];

    /// <summary>
    /// Returns null when the descriptor can't be read or queried, has no touch slot collection, or
    /// lacks slot-0 X, Y or a contact ID anywhere.
    /// </summary>
    public static PtpDevicePlan? TryBuild(nint hDevice, in HidInterop.RidDeviceInfo info)
    {
        var preparsed = HidInterop.ReadPreparsedData(hDevice, out var length);
        if (preparsed == nint.Zero) return null;
        try {
            if (HidInterop.HidP_GetCaps(preparsed, out var caps) != HidInterop.HIDP_STATUS_SUCCESS || caps.InputReportByteLength == 0)
                return Fail(preparsed);
            // Maps a link collection index to a slot number, assigned in node order to nodes with
            // page 0x0D usage 0x22; for example, finger nodes 3 and 5 become slots 0 and 1.
            var slotByCollection = new Dictionary<ushort, byte>();
            if (caps.NumberLinkCollectionNodes > 0) {
                var nodes = new HidInterop.HIDP_LINK_COLLECTION_NODE[caps.NumberLinkCollectionNodes];
                var nodeCount = (uint) nodes.Length;
                if (HidInterop.HidP_GetLinkCollectionNodes(nodes, ref nodeCount, preparsed) != HidInterop.HIDP_STATUS_SUCCESS) return Fail(preparsed);
                for (ushort i = 0; i < nodeCount; i++)
                    if (nodes[i].LinkUsagePage == 0x0D && nodes[i].LinkUsage == 0x22) slotByCollection[i] = (byte) slotByCollection.Count;
            }
            var table = new PtpDataIndex[caps.NumberInputDataIndices];
            var reportIds = new HashSet<byte>();
            var usages = new List<string>();
            bool hasContact = false, hasScan = false, hasConfidence = false;
            int scanModulus = 0xFFFF;
            byte firstSlotReport = 0;
            HidInterop.HIDP_VALUE_CAPS? xCap = null, yCap = null;
            if (caps.NumberInputValueCaps > 0) {
                var value = new HidInterop.HIDP_VALUE_CAPS[caps.NumberInputValueCaps];
                var valueCount = caps.NumberInputValueCaps;
                if (HidInterop.HidP_GetValueCaps(HidInterop.HIDP_REPORT_TYPE_INPUT, value, ref valueCount, preparsed) != HidInterop.HIDP_STATUS_SUCCESS)
                    return Fail(preparsed);
                for (var c = 0; c < valueCount; c++) {
                    var cap = value[c];
                    // 0xFF marks a cap outside any slot collection and selects the non-slot usage
                    // mapping.
                    var collection = slotByCollection.TryGetValue(cap.LinkCollection, out var mapped) ? mapped : (byte) 0xFF;
                    var last = cap.IsRange != 0 ? cap.UsageMax : cap.UsageMin;
                    for (int usage = cap.UsageMin; usage <= last; usage++) {
                        var field = ValueField(cap.UsagePage, (ushort) usage, collection != 0xFF);
                        if (field == PtpField.None) continue;
                        // A ranged cap spreads its usages over consecutive data indices; for
                        // example, UsageMin 0x30 with DataIndexMin 4 puts usage 0x31 at index 5.
                        var index = cap.DataIndexMin + (usage - cap.UsageMin);
                        // Indices past NumberInputDataIndices are dropped rather than written out
                        // of bounds.
                        if (index >= table.Length) continue;
                        table[index] = new PtpDataIndex(collection, field);
                        Note(usages, field);
                        // Geometry and the primary report ID come only from slot 0's caps, so
                        // later slots never change them.
                        if (collection == 0) {
                            if (field == PtpField.X) xCap = cap; else if (field == PtpField.Y) yCap = cap;
                            if (field == PtpField.ContactId && firstSlotReport == 0) firstSlotReport = cap.ReportID;
                        }
                        // Collects every report ID that carries slot data, plus the report
                        // carrying contact count, so callers can tell which reports to parse.
                        if (collection != 0xFF) reportIds.Add(cap.ReportID);
                        if (field == PtpField.ContactCount) { hasContact = true; reportIds.Add(cap.ReportID); }
                        // A sign-extended logical max is first masked back to the field width; for
                        // example, -1 in 16 bits gives 65535. The floor of 1 keeps the modulus
                        // usable as a divisor.
                        if (field == PtpField.ScanTime) { hasScan = true; scanModulus = Math.Max(1, Unsigned(cap.LogicalMax, cap.BitSize)); }
                    }
                }
            }
            if (caps.NumberInputButtonCaps > 0) {
                var button = new HidInterop.HIDP_BUTTON_CAPS[caps.NumberInputButtonCaps];
                var buttonCount = caps.NumberInputButtonCaps;
                if (HidInterop.HidP_GetButtonCaps(HidInterop.HIDP_REPORT_TYPE_INPUT, button, ref buttonCount, preparsed) != HidInterop.HIDP_STATUS_SUCCESS)
                    return Fail(preparsed);
                for (var c = 0; c < buttonCount; c++) {
                    var cap = button[c];
                    var collection = slotByCollection.TryGetValue(cap.LinkCollection, out var mapped) ? mapped : (byte) 0xFF;
                    var last = cap.IsRange != 0 ? cap.UsageMax : cap.UsageMin;
                    for (int usage = cap.UsageMin; usage <= last; usage++) {
                        var field = ButtonField(cap.UsagePage, (ushort) usage, collection != 0xFF);
                        if (field == PtpField.None) continue;
                        var index = cap.DataIndexMin + (usage - cap.UsageMin);
                        if (index >= table.Length) continue;
                        table[index] = new PtpDataIndex(collection, field);
                        Note(usages, field);
                        if (field == PtpField.Confidence) hasConfidence = true;
                    }
                }
            }
            // Contact ID may come from any slot, but X and Y must come from slot 0.
            if (slotByCollection.Count == 0 || xCap is null || yCap is null || !usages.Contains("contactId")) return Fail(preparsed);

            var x = xCap.Value;
            var y = yCap.Value;
            int lx = x.LogicalMin, mx = Unsigned(x.LogicalMax, x.BitSize);
            int ly = y.LogicalMin, my = Unsigned(y.LogicalMax, y.BitSize);
            // Only X's exponent and units are stored on the plan; Y's exponent is used only for
            // the height.
            int xe = DecodeExponent(x.UnitsExp), ye = DecodeExponent(y.UnitsExp);
            var widthMm = PhysicalMm(x, xe);
            var heightMm = PhysicalMm(y, ye);
            // PhysicalMm returns 0 for unknown units or an empty span, which fails this range
            // check and selects the fallback.
            var ok = widthMm is >= MinPadMm and <= MaxPadMm && heightMm is >= MinPadMm and <= MaxPadMm;
            if (!ok) { widthMm = FallbackWidthMm; heightMm = FallbackHeightMm; }
            // Floored at 1 so the division below can't be by zero; for example, logical 0..1000 at
            // 69 mm gives 0.069 mm per count.
            var width = Math.Max(1, mx - lx);
            var height = Math.Max(1, my - ly);
            // The copy feeds the hash and base64 strings, while the plan keeps the original
            // buffer.
            var blob = new byte[length];
            Marshal.Copy(preparsed, blob, 0, length);
            // The device name is only exposed as the first 16 lowercase hex characters of its
            // SHA-256.
            var rawName = HidInterop.DeviceName(hDevice) ?? "";
            return new PtpDevicePlan {
                Vid = (info.VendorId & 0xFFFF).ToString("X4"), Pid = (info.ProductId & 0xFFFF).ToString("X4"), Version = info.VersionNumber,
                Iface = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawName)))[..16].ToLowerInvariant(),
                Preparsed = preparsed, PreparsedBytes = length, PreparsedSha256 = Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant(),
                PreparsedBase64 = Convert.ToBase64String(blob), ReportBytes = caps.InputReportByteLength, Slots = slotByCollection.Count,
                ReportId = firstSlotReport, ReportIds = reportIds, Table = table, MaxDataListLength = HidInterop.HidP_MaxDataListLength(HidInterop.HIDP_REPORT_TYPE_INPUT, preparsed),
                HasConfidence = hasConfidence, HasContactCount = hasContact, HasScanTime = hasScan, ScanTimeModulus = scanModulus,
                LogicalXMin = lx, LogicalXMax = mx, LogicalYMin = ly, LogicalYMax = my,
                PhysicalXMin = x.PhysicalMin, PhysicalXMax = x.PhysicalMax, PhysicalYMin = y.PhysicalMin, PhysicalYMax = y.PhysicalMax,
                Units = x.Units, UnitsExponent = xe, MmPerCountX = widthMm / width, MmPerCountY = heightMm / height,
                MmPerCountSource = ok ? "descriptor" : "fallback", WidthMm = widthMm, HeightMm = heightMm, Usages = [.. usages]
            };
        } catch {
            // Any exception still frees the buffer, so a failed build leaks nothing.
            return Fail(preparsed);
        }
    }
    /// <summary>
    /// Frees the preparsed buffer and returns null; the pointer must not be used after this.
    /// </summary>
    static PtpDevicePlan? Fail(nint preparsed) { Marshal.FreeHGlobal(preparsed); return null; }

    /// <summary>
    /// Maps a value usage to a field. X, Y, contact ID, width, height and pressure count only
    /// inside a slot, while scan time and contact count count only outside one.
    /// </summary>
    static PtpField ValueField(ushort page, ushort usage, bool inSlot)
    {
        if (page == 0x01 && inSlot) return usage switch { 0x30 => PtpField.X, 0x31 => PtpField.Y, _ => PtpField.None };
        if (page != 0x0D) return PtpField.None;
        return usage switch {
            0x51 when inSlot => PtpField.ContactId,
            0x48 when inSlot => PtpField.Width,
            0x49 when inSlot => PtpField.Height,
            0x30 when inSlot => PtpField.Pressure,
            0x56 when !inSlot => PtpField.ScanTime,
            0x54 when !inSlot => PtpField.ContactCount,
            _ => PtpField.None
        };
    }
    /// <summary>
    /// Tip and confidence are recognised only inside a slot, and buttons 1 to 3 only outside one.
    /// </summary>
    static PtpField ButtonField(ushort page, ushort usage, bool inSlot)
    {
        if (page == 0x0D && inSlot) return usage switch { 0x42 => PtpField.Tip, 0x47 => PtpField.Confidence, _ => PtpField.None };
        if (page == 0x09 && !inSlot) return usage switch { 1 => PtpField.Button1, 2 => PtpField.Button2, 3 => PtpField.Button3, _ => PtpField.None };
        return PtpField.None;
    }
    /// <summary>
    /// Records each field name once, in first-seen order. The last arm covers Button3, because
    /// callers never pass None.
    /// </summary>
    static void Note(List<string> usages, PtpField field)
    {
        var name = field switch { PtpField.ContactId => "contactId", PtpField.X => "x", PtpField.Y => "y", PtpField.Tip => "tip",
            PtpField.Confidence => "confidence", PtpField.Width => "width", PtpField.Height => "height", PtpField.Pressure => "pressure",
            PtpField.ScanTime => "scanTime", PtpField.ContactCount => "contactCount", PtpField.Button1 => "button1", PtpField.Button2 => "button2", _ => "button3" };
        if (!usages.Contains(name)) usages.Add(name);
    }
    /// <summary>
    /// Masks a negative value to its low bitSize bits, turning a sign-extended maximum back into
    /// unsigned; for example, -1 with 8 bits becomes 255. The value is left alone when bitSize is
    /// outside 1..31.
    /// </summary>
    static int Unsigned(int value, int bitSize) => value >= 0 || bitSize <= 0 || bitSize >= 32 ? value : value & ((1 << bitSize) - 1);
    static int DecodeExponent(uint unitsExp)
    {
        // A value up to 0x0F is read as a 4-bit two's complement nibble, so 0x0E gives -2. Larger
        // values are read as an already signed int and kept only within -8..7, otherwise treated
        // as 0.
        if (unitsExp <= 0x0F) { var v = (int) unitsExp & 0x0F; return v <= 7 ? v : v - 16; }
        var exponent = unchecked((int) unitsExp);
        return exponent is >= -8 and <= 7 ? exponent : 0;
    }
    static double PhysicalMm(in HidInterop.HIDP_VALUE_CAPS cap, int exponent)
    {
        var unitMm = cap.Units switch { UnitsCentimetre => 10.0, UnitsInch => 25.4, _ => 0.0 };
        var span = (double) cap.PhysicalMax - cap.PhysicalMin;
        // For example, centimetres with exponent -2 over a physical span of 0..1000 gives 1000 ×
        // 0.01 × 10 = 100 mm.
        return unitMm == 0 || span <= 0 ? 0 : span * Math.Pow(10, exponent) * unitMm;
    }

    public void Dispose()
    {
        // Zeroing after the free makes repeated Dispose calls harmless; the plan's other data
        // stays readable afterwards.
        if (Preparsed != nint.Zero) { Marshal.FreeHGlobal(Preparsed); Preparsed = nint.Zero; }
    }
}
