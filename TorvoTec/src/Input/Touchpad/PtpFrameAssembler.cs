namespace TorvoTec.Input.Touchpad;

using System.Diagnostics;
using System.Threading;
using TorvoTec.RecorderCore.Clock;

// One assembled PTP frame: the contacts of one device scan. The assembler reuses a
// single instance for every frame; CopyFrom takes a snapshot of it.
internal sealed class PtpFrame
{
    public const int MaxContacts = 16;

    public readonly PtpContact[] Contacts = new PtpContact[MaxContacts];
    public int Count;
    public int ContactCount; //        device-reported total; equals Count when complete
    public int Buttons;
    public int ScanTimeRaw;
    public long ScanUs;
    public long Qpc;
    public long WallMs;
    public uint OsTime;
    public int Reports;
    public bool Partial;
    public bool Synthetic;
    public bool Transition; //         differs in structure from the previous frame
    public bool AnyPalm; //            some contact carries Palm
    public int Fingers; //             tip && !Palm contacts; the scroll-path count

    public void CopyFrom(PtpFrame other)
    {
        // Only the first Count contacts are copied; slots past Count keep whatever this instance
        // held before, so readers must stop at Count.
        Array.Copy(other.Contacts, Contacts, other.Count);
        Count = other.Count;
        ContactCount = other.ContactCount;
        Buttons = other.Buttons;
        ScanTimeRaw = other.ScanTimeRaw;
        ScanUs = other.ScanUs;
        Qpc = other.Qpc;
        WallMs = other.WallMs;
        OsTime = other.OsTime;
        Reports = other.Reports;
        Partial = other.Partial;
        Synthetic = other.Synthetic;
        Transition = other.Transition;
        AnyPalm = other.AnyPalm;
        Fingers = other.Fingers;
    }
}

/// <summary>
/// Process-wide touch counters. Written from more than one thread; Interlocked only.
/// </summary>
internal sealed class PtpCounters
{
    public long Frames;
    public long Reports;
    public long Partial;
    public long Timeouts;
    public long DupIds;
    public long UnknownReportId;
    public long LenMismatch;
    public long RawFail;
    public long BufferGrow;
    public long ContactsTruncated; //  delivered set filled the contact array
    public long GestureScroll;
    public long GesturePinch;
    public long GestureSwipe;
    public long GesturePan;
    public long GestureOther;
    public long ScrollRows;
    public long OsRows;
    public long OrphanWheels;
    public long PalmContacts; //   contacts first classified Palm
    public long GamepadPackets;
    public long UnknownDevice;
    public long RegisterFail;
    public long Reregisters;
}

// Groups HID reports into PTP frames. A report with a nonzero Contact Count opens a
// frame expecting that many slots; reports with Contact Count 0 join the open frame
// whose Scan Time they repeat; the frame completes when the slots seen reach that
// total. A new nonzero-count report, or an empty report with a new Scan Time, closes
// a frame still open as partial. An empty report with a new Scan Time publishes an
// empty frame; Timeout publishes one when reports stop while contacts are down.
internal sealed class PtpFrameAssembler
{
    // Confidence is usable once any contact reports it; without one within 200
    // contact frames or 5 s of contact, it is declared unusable.
    private const int ConfidenceDecisionFrames = 200;
    private const long ConfidenceDecisionMs = 5000;
    private const long ScanTimeEpochMs = 1000; // a report gap this long re-bases the scan-time clock

    private readonly PtpDevicePlan _plan;
    private readonly PtpCounters _counters;
    private readonly Action<PtpFrame> _onFrame;

    private readonly PtpFrame _frame = new();
    private bool _open;
    private int _expected;
    private int _received;
    private int _openScanTime;
    private long _scanUs;
    private long _lastReportQpc;
    private long _firstReportQpc;
    private int _prevCount;
    private int _prevButtons;
    /// <summary>
    /// -1 means no scan time seen yet; UnwrapScanTime then bases the clock on elapsed QPC time
    /// instead of a delta.
    /// </summary>
    private int _prevRaw = -1;
    private readonly Dictionary<int, PtpContact> _prevContacts = new();
    private int _contactFrames;
    private long _firstContactQpc;

    // Null until decided: true once any contact reports confidence, false after the
    // 200-frame/5 s rule. False from construction when the device declared no
    // confidence field.
    public bool? ConfidenceUsable { get; private set; }
    /// <summary>
    /// Publicly settable, unlike ConfidenceUsable, so it can be reset without clearing the decision
    /// itself.
    /// </summary>
    public bool ConfidenceDecided { get; set; }

    // True when the last published frame had a tip contact; Timeout publishes a
    // closing empty frame only then.
    public bool ContactsDown { get; private set; }
    public long LastReportQpc => _lastReportQpc;

    public PtpFrameAssembler(PtpDevicePlan plan, PtpCounters counters, Action<PtpFrame> onFrame)
    {
        _plan = plan;
        _counters = counters;
        _onFrame = onFrame;
        ConfidenceUsable = plan.HasConfidence ? null : false;
    }

    public void OnReport(PtpSlot[] slots, int slotCount, int contactCount, int scanTime,
        int buttons, long qpc, uint osTime)
    {
        // Zero marks "no report yet", so ElapsedUs measures from the first report ever received.
        if (_firstReportQpc == 0) _firstReportQpc = qpc;
        // Unwrap before updating _lastReportQpc: the re-base test compares against the previous
        // report's time.
        var us = UnwrapScanTime(scanTime, qpc);
        _lastReportQpc = qpc;

        if (contactCount > 0)
        {
            // Counted as partial, then the new report starts its own frame; its slots never join
            // the old one.
            if (_open) Finish(partial: true); // a new frame began before the open one completed
            Open(contactCount, scanTime, buttons, qpc, osTime, us);
            Take(slots, slotCount);
            // Slots beyond the declared count are dropped by Take, so _received never exceeds
            // _expected.
            if (_received >= _expected) Finish(partial: false);
            return;
        }

        // contactCount == 0: joins the open frame whose Scan Time it repeats.
        if (_open && scanTime == _openScanTime)
        {
            _frame.Reports++;
            _frame.OsTime = osTime;
            Take(slots, slotCount);
            if (_received >= _expected) Finish(partial: false);
            return;
        }

        // A count-0 report whose Scan Time differs from the open frame cannot belong to it.
        if (_open) Finish(partial: true); // the open frame never completed
        // An empty report with a new Scan Time publishes an empty frame.
        Open(expected: 0, scanTime, buttons, qpc, osTime, us);
        Finish(partial: false);
    }

    /// <summary>
    /// Called when reports stop: closes any open frame and, if contacts were down,
    /// publishes a synthetic empty frame.
    /// </summary>
    public void Timeout(long qpc, uint osTime)
    {
        if (_open) Finish(partial: true);
        if (!ContactsDown) return;
        Interlocked.Increment(ref _counters.Timeouts);
        // Reuses the last raw scan time and passes -1 so UnwrapScanTime takes the QPC path and
        // leaves _prevRaw alone; buttons are reported released.
        Open(expected: 0, _prevRaw, 0, qpc, osTime, UnwrapScanTime(-1, qpc));
        _frame.Synthetic = true;
        Finish(partial: false);
    }

    private void Open(int expected, int scanTime, int buttons, long qpc, uint osTime, long us)
    {
        _open = true;
        _expected = expected;
        _received = 0;
        _openScanTime = scanTime;
        _frame.Count = 0;
        // Expected 0 makes ContactCount 0, so an empty frame counts as complete, not partial.
        _frame.ContactCount = expected;
        _frame.Buttons = buttons;
        _frame.ScanTimeRaw = scanTime;
        _frame.ScanUs = us;
        _frame.Qpc = qpc;
        _frame.WallMs = RecordingClock.Shared.WallMsFromQpc(qpc); //nondeterministic:allowed
        _frame.OsTime = osTime;
        _frame.Reports = 1;
        _frame.Partial = false;
        _frame.Synthetic = false;
    }

    private void Take(PtpSlot[] slots, int slotCount)
    {
        for (var i = 0; i < slotCount && _received < _expected; i++)
        {
            // A slot counts toward the expected total even when it is dropped as a duplicate or
            // for overflow, so a bad report cannot hold a frame open.
            _received++;
            var s = slots[i];
            var dup = false;
            for (var j = 0; j < _frame.Count; j++)
                if (_frame.Contacts[j].Id == s.Id) { dup = true; break; }
            if (dup)
            {
                Interlocked.Increment(ref _counters.DupIds);
                continue;
            }
            // Slots past MaxContacts are discarded and counted; Count stays at 16.
            if (_frame.Count >= PtpFrame.MaxContacts)
            {
                Interlocked.Increment(ref _counters.ContactsTruncated);
                continue;
            }
            _frame.Contacts[_frame.Count++] =
                new PtpContact { Id = s.Id, X = s.X, Y = s.Y, Tip = s.Tip, Conf = s.Conf };
        }
    }

    private void Finish(bool partial)
    {
        _open = false;
        _frame.Partial = partial;
        if (partial) Interlocked.Increment(ref _counters.Partial);
        Interlocked.Increment(ref _counters.Frames);

        // Only frames with contacts count toward the 200-frame/5 s decision; empty frames neither
        // vote nor advance it.
        if (ConfidenceUsable == null && _frame.Count > 0)
        {
            // The 5 s window starts at the first frame with contacts, not at the first report.
            if (_contactFrames++ == 0) _firstContactQpc = _frame.Qpc;
            var voted = false;
            for (var i = 0; i < _frame.Count; i++) voted |= _frame.Contacts[i].Conf;
            if (voted) { ConfidenceUsable = true; ConfidenceDecided = true; }
            else if (_contactFrames >= ConfidenceDecisionFrames ||
                     RecordingClock.MsBetween(_firstContactQpc, _frame.Qpc) >= ConfidenceDecisionMs)
            { ConfidenceUsable = false; ConfidenceDecided = true; }
        }

        var usable = ConfidenceUsable == true;
        // Comparing ContactCount with the previous Count flags a frame that is partial or reported
        // a different total, even if Count matches.
        var transition = _frame.Count != _prevCount ||
                         _frame.ContactCount != _prevCount ||
                         _frame.Buttons != _prevButtons;
        var anyPalm = false;
        var fingers = 0;
        var down = false;
        for (var i = 0; i < _frame.Count; i++)
        {
            ref var c = ref _frame.Contacts[i];
            var found = _prevContacts.TryGetValue(c.Id, out var p);
            var seenPalm = found && p.Palm;
            // Palm is sticky per id: once a contact is palm it stays palm while it keeps its tip
            // down across frames. Before confidence is decided, nothing new is marked palm.
            c.Palm = seenPalm || (usable && !c.Conf);
            if (c.Palm && !seenPalm) Interlocked.Increment(ref _counters.PalmContacts);
            anyPalm |= c.Palm;
            if (c.Tip)
            {
                down = true;
                if (!c.Palm) fingers++;
            }
            // Only changes of existing or new ids are detected here; an id that vanished shows up
            // through the Count change above.
            if (!found) transition = true; // new id
            else if (p.Tip != c.Tip || p.Conf != c.Conf) transition = true;
        }
        _frame.Transition = transition;
        _frame.AnyPalm = anyPalm;
        _frame.Fingers = fingers;
        ContactsDown = down;

        // The frame is the shared instance; a handler that keeps it past this call must CopyFrom
        // it.
        _onFrame(_frame);

        // Only tip contacts are remembered, so a hovering contact that lands later counts as a new
        // id.
        _prevContacts.Clear();
        for (var i = 0; i < _frame.Count; i++)
            if (_frame.Contacts[i].Tip) _prevContacts[_frame.Contacts[i].Id] = _frame.Contacts[i];
        _prevCount = _frame.Count;
        _prevButtons = _frame.Buttons;
    }

    private long UnwrapScanTime(int raw, long qpc)
    {
        if (!_plan.HasScanTime || raw < 0) return ElapsedUs(qpc);
        // A gap over ScanTimeEpochMs re-bases on QPC time because several wraps may have passed
        // and the delta would be ambiguous.
        if (_prevRaw < 0 || RecordingClock.MsBetween(_lastReportQpc, qpc) > ScanTimeEpochMs)
            _scanUs = ElapsedUs(qpc);
        else
        {
            var d = raw - _prevRaw;
            // Wrap: with modulus 65535, raw 10 after 65530 gives d = 10 - 65530 + 65536 = 16, i.e.
            // 1.6 ms.
            if (d < 0) d += _plan.ScanTimeModulus + 1;
            // Scan Time ticks are 100 µs each.
            _scanUs += d * 100L; //nondeterministic:allowed
        }
        _prevRaw = raw;
        return _scanUs;
    }

    private long ElapsedUs(long qpc)
    {
        var di = qpc - _firstReportQpc;
        var f = Stopwatch.Frequency;
        // Split into whole seconds and remainder to avoid overflowing di * 1_000_000 on long gaps;
        // e.g. di = 15_000_000 at 10 MHz gives 1_000_000 + 500_000 = 1_500_000 µs.
        return di / f * 1_000_000 + di % f * 1_000_000 / f; //nondeterministic:allowed
    }
}
