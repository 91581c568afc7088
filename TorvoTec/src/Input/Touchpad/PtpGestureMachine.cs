/*
 * Turns touch frames into scroll, pinch, pan and swipe events for a sink, working in millimetres
 * from the device plan's per-axis scale. OnFrame keeps only tip, non-palm contacts, then handles
 * finger-count changes: it adopts a new count at once when idle, pending or single-finger, and
 * otherwise only after the new count has held for DebounceMs. A two-finger Pending gesture is then
 * classified by Decide; scroll motion is accumulated in px and flushed per window. EndGesture
 * writes the closing row for the current state and resets to Idle. Shared per-id baselines
 * (_initial), last-frame positions (_prev) and scroll samples (_ring) tie these steps together.
 */
namespace TorvoTec.Input.Touchpad;

// The scroll recognizer. Two fingers moving together scroll, two fingers moving
// apart pinch; three or more fingers end as a swipe when they travelled SwipeMm.
// Scroll motion is mm scaled by the live gain and sign, flushed to the sink every
// CoalesceMs.
internal sealed class PtpGestureMachine
{
    public const string AlgoId = "ptp-scroll-1";
    public const string GainFormula = "k*dpi/25.4";
    public const double K = 1.0;
    /// <summary>
    /// DecideMm is the travel each finger needs before direction can choose scroll or pinch; below
    /// UndecidedMm on both fingers, Decide keeps waiting.
    /// </summary>
    public const double DecideMm = 1.5;
    public const double UndecidedMm = 1.0;
    /// <summary>
    /// These limits apply to the current separation of the two fingers, not to their travel: closer
    /// than 40 mm across and 7 mm down, more than 150 ms after adoption.
    /// </summary>
    public const double BoxWidthMm = 40.0;
    public const double BoxHeightMm = 7.0;
    public const int BoxMs = 150;
    public const double ThumbMm = 4.0;
    public const int PinchMs = 300;
    /// <summary>
    /// A changed finger count during a decided gesture must persist this many WallMs before the
    /// gesture is ended and the new count adopted.
    /// </summary>
    public const int DebounceMs = 100;
    public const int LiftMs = 100;
    public const double SwipeMm = 5.0;
    public const int CoalesceMs = 16;
    public const int SingleFingerMs = 40;

    /// <summary>
    /// Compared against ScanUs differences, so the unit is microseconds.
    /// </summary>
    private const long VelocityWindowUs = 50_000; // 50 ms
    /// <summary>
    /// Contacts beyond 16 tip fingers in one frame are ignored by OnFrame.
    /// </summary>
    private const int MaxFingers = PtpFrame.MaxContacts;

    public enum GestureState { Idle, Pending, Scroll, Pinch, Other }

    private readonly PtpDevicePlan _plan;
    private readonly IPtpGestureSink _sink;
    private readonly Func<int> _nextGestureId;

    private readonly struct Finger
    {
        public readonly int Id;
        public readonly double X;
        public readonly double Y;

        public Finger(int id, double x, double y)
        {
            Id = id;
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Scratch array refilled from index 0 on every frame; only the first n entries are valid.
    /// </summary>
    private readonly Finger[] _fingers = new Finger[MaxFingers];
    private int _fingerCount;
    /// <summary>
    /// Count at adoption, read by EndGesture to choose the row; zeroed by a button press during
    /// scroll so the later end writes nothing.
    /// </summary>
    private int _gestureFingers;
    private long _startT;
    /// <summary>
    /// Candidate new count and the WallMs it first appeared; zero means no change is pending.
    /// </summary>
    private int _pendingCount;
    private long _pendingSince;
    /// <summary>
    /// First position in mm per contact id since adoption; Moved also adds ids seen for the first
    /// time.
    /// </summary>
    private readonly Dictionary<int, (double X, double Y)> _initial = new();
    private readonly Dictionary<int, (double X, double Y)> _prev = new();
    /// <summary>
    /// Samples of ScanUs and cumulative px, trimmed to the newest 64, feeding Velocity.
    /// </summary>
    private readonly List<(long Us, double X, double Y)> _ring = new();

    public GestureState State { get; private set; } = GestureState.Idle;
    /// <summary>
    /// Replaced only when Adopt takes two or more fingers, so single-finger gestures keep the
    /// previous id.
    /// </summary>
    public int GestureId { get; private set; }

    // Live parameters, set on every frame with fingers: px per mm and scroll sign.
    private double _gain;
    private int _sign;
    private bool _scrollRows;

    /// <summary>
    /// _acc is px since the last flush, _totalMm is ungained mm since the scroll began, _cum is
    /// cumulative px for the ring.
    /// </summary>
    private double _accX;
    private double _accY;
    private double _totalMmX;
    private double _totalMmY;
    private double _cumX;
    private double _cumY;
    private long _windowStart;
    private long _lastT;
    private long _lastUs;
    /// <summary>
    /// _dist0 is the baseline finger spacing, _pinchDist the latest; EndGesture reports their
    /// ratio.
    /// </summary>
    private double _dist0;
    private double _pinchDist;
    private double _pinchDxMm;
    private double _pinchDyMm;

    public PtpGestureMachine(PtpDevicePlan plan, IPtpGestureSink sink, Func<int> nextGestureId)
    {
        _plan = plan;
        _sink = sink;
        _nextGestureId = nextGestureId;
    }

    /// <summary>
    /// t is the frame's wall-clock ms; liftReason is used only when the frame has no fingers.
    /// </summary>
    public void OnFrame(PtpFrame frame, double gainPxPerMm, int sign, bool scrollRows, ScrollEndReason liftReason)
    {
        var t = frame.WallMs;
        var n = 0;
        for (var i = 0; i < frame.Count && n < MaxFingers; i++)
        {
            ref var c = ref frame.Contacts[i];
            // Palm-classified contacts leave the gesture logic.
            if (!c.Tip || c.Palm) continue;
            _fingers[n++] = new Finger(c.Id, c.X * _plan.MmPerCountX, c.Y * _plan.MmPerCountY);
        }
        // With no fingers the gesture ends and the count returns to zero, so the next touch takes
        // the immediate adopt path.
        if (n == 0)
        {
            EndGesture(t, liftReason);
            _fingerCount = 0;
            _prev.Clear();
            return;
        }

        // A mid-gesture count bump that outlives the debounce is a real finger
        // change: close the current gesture and adopt the new count cleanly.
        _gain = gainPxPerMm;
        _sign = sign;
        _lastT = t;
        _lastUs = frame.ScanUs;

        // Example: a two-finger scroll sees three fingers at t=1000, so 3 becomes pending; if
        // three remain at t=1100 the scroll ends with Fingers and three are adopted. A return to
        // two fingers first clears the pending count.
        if (n != _fingerCount)
        {
            if (State is GestureState.Idle or GestureState.Pending ||
                (State == GestureState.Other && _gestureFingers == 1))
            {
                // A Pending gesture that gains a finger is re-adopted without an end event; one
                // that loses a finger ends first.
                if (State == GestureState.Pending && n < _fingerCount)
                    EndGesture(t, ScrollEndReason.Fingers); // the gesture never decided
                Adopt(n, t, scrollRows);
            }
            else if (_pendingCount != n)
            {
                _pendingCount = n;
                _pendingSince = t;
            }
            else if (t - _pendingSince >= DebounceMs)
            {
                EndGesture(t, ScrollEndReason.Fingers);
                Adopt(n, t, scrollRows);
            }
        }
        else
            _pendingCount = 0;

        // Bit 0 of Buttons stops gesture logic for this frame; a scroll in progress ends with the
        // Button reason.
        if ((frame.Buttons & 0x01) != 0)
        {
            if (State == GestureState.Scroll)
            {
                EndGesture(t, ScrollEndReason.Button);
                _gestureFingers = 0;
            }
            State = GestureState.Other;
            UpdatePrev(n);
            return;
        }

        // Idle and Other need no per-frame work beyond recording positions.
        switch (State)
        {
            case GestureState.Pending:
                Decide(n, t, scrollRows);
                break;
            case GestureState.Scroll:
                // Two fingers moving apart within PinchMs turn the scroll into a pinch.
                if (t - _startT < PinchMs && n == 2 && IsPinch())
                {
                    // keepInitial preserves the adoption baselines so ToPinch can measure the
                    // starting spacing; the pinch keeps the same GestureId.
                    EndGesture(t, ScrollEndReason.Pinch, keepInitial: true);
                    ToPinch();
                }
                else
                    Accumulate(n, frame.ScanUs, t);
                break;
            case GestureState.Pinch:
                // Spacing uses the first two fingers; displacement averages every finger that has
                // a baseline.
                if (n >= 2) MeasurePinch(n);
                break;
        }
        // Must run after the switch so the next Accumulate sees this frame's positions as its
        // previous ones.
        UpdatePrev(n);
    }

    /// <summary>
    /// Frame arrival cannot close a gesture that went silent -- the next finger
    /// event timestamps the old end -- so the recorder arms a timer at
    /// last report + LiftMs and calls this.
    /// </summary>
    public void End(long t, ScrollEndReason reason)
    {
        // Same reset as a lift frame, so the next touch is adopted immediately.
        EndGesture(t, reason);
        _fingerCount = 0;
        _prev.Clear();
    }

    private void Adopt(int n, long t, bool scrollRows)
    {
        _fingerCount = n;
        _gestureFingers = n;
        _startT = t;
        _pendingCount = 0;
        _scrollRows = scrollRows;
        _initial.Clear();
        _prev.Clear();
        for (var i = 0; i < n; i++) _initial[_fingers[i].Id] = (_fingers[i].X, _fingers[i].Y);
        if (n >= 2) GestureId = _nextGestureId();
        // Only exactly two fingers go to Pending; one or three-plus fingers are tracked as Other
        // until they end.
        State = n == 2 ? GestureState.Pending : GestureState.Other;
    }

    private void Decide(int n, long t, bool scrollRows)
    {
        if (n != 2)
        {
            State = GestureState.Other;
            return;
        }

        var a = _fingers[0];
        var b = _fingers[1];
        var ma = Moved(a);
        var mb = Moved(b);
        // Moved also records any finger without a baseline, which guarantees both ids exist in
        // _initial for Direction and ToScroll.
        if (ma < UndecidedMm && mb < UndecidedMm) return; // nobody has moved yet
        var dx0 = Math.Abs(a.X - b.X);
        var dy0 = Math.Abs(a.Y - b.Y);
        // Example: fingers 20 mm apart across and 3 mm apart down, 200 ms after adoption, with one
        // having moved 1 mm: scroll.
        if (dx0 < BoxWidthMm && dy0 < BoxHeightMm && t - _startT > BoxMs)
        {
            // Fingers side by side within the box after BoxMs: it's a scroll.
            ToScroll(n, t, scrollRows);
            return;
        }
        // Once a finger has moved ThumbMm, a near-still second finger no longer blocks the scroll.
        if (Math.Max(ma, mb) >= ThumbMm)
        {
            // The finger with the smaller Y is treated as the moving one, the other as the possible
            // resting thumb.
            var moving = a.Y < b.Y ? ma : mb;
            // Example: a has the smaller Y and moved 5 mm while b moved 0.5 mm, so scroll; if a
            // had moved only 0.5 mm and b 5 mm, Decide keeps waiting.
            var thumb = a.Y < b.Y ? mb : ma;
            if (moving < DecideMm) return;
            if (thumb < DecideMm) { ToScroll(n, t, scrollRows); return; }
        }
        // Past this point both fingers moved at least DecideMm, so direction sectors alone decide.
        if (ma < DecideMm || mb < DecideMm) return;
        if (SameDirections(Direction(a), Direction(b))) ToScroll(n, t, scrollRows);
        else ToPinch();
    }

    /// <summary>
    /// Seeds the totals with the mean travel since adoption, so movement made during the decision
    /// is not lost. The first ring sample uses the current frame's ScanUs.
    /// </summary>
    private void ToScroll(int n, long t, bool scrollRows)
    {
        State = GestureState.Scroll;
        _scrollRows = scrollRows;
        _ring.Clear();
        _windowStart = t;
        _accX = _accY = 0;
        double dx = 0, dy = 0;
        for (var i = 0; i < n; i++)
        {
            var init = _initial[_fingers[i].Id];
            dx += _fingers[i].X - init.X;
            dy += _fingers[i].Y - init.Y;
        }
        // n is 2 here, since Decide calls this only after its n check.
        dx /= n;
        dy /= n;
        _totalMmX = dx;
        _totalMmY = dy;
        _cumX = Px(dx);
        _cumY = Px(dy);
        _ring.Add((_lastUs, _cumX, _cumY));
        if (_scrollRows) _sink.ScrollBegan(GestureId, _cumX, _cumY, t);
    }

    private void ToPinch()
    {
        State = GestureState.Pinch;
        // The baseline comes from the first two entries _initial enumerates; fewer than two gives
        // 0.
        _dist0 = InitialDistance();
        MeasurePinch(2);
    }

    private void MeasurePinch(int n)
    {
        var a = _fingers[0];
        var b = _fingers[1];
        _pinchDist = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        double dx = 0, dy = 0;
        var k = 0;
        for (var i = 0; i < n; i++)
            if (_initial.TryGetValue(_fingers[i].Id, out var init))
            {
                dx += _fingers[i].X - init.X;
                dy += _fingers[i].Y - init.Y;
                k++;
            }
        // No finger with a baseline leaves the displacement at zero.
        if (k == 0) { _pinchDxMm = 0; _pinchDyMm = 0; return; }
        _pinchDxMm = dx / k;
        _pinchDyMm = dy / k;
    }

    // Averages each finger's motion since the previous frame and adds it, in px,
    // to the open window and the cumulative scroll.
    private void Accumulate(int n, long us, long t)
    {
        double dx = 0, dy = 0;
        var k = 0;
        for (var i = 0; i < n; i++)
            if (_prev.TryGetValue(_fingers[i].Id, out var p))
            {
                dx += _fingers[i].X - p.X;
                dy += _fingers[i].Y - p.Y;
                k++;
            }
        // k is zero when no current finger was in the previous frame, so such a frame adds
        // nothing.
        if (k == 0) return;
        dx /= k;
        dy /= k;
        _totalMmX += dx;
        _totalMmY += dy;
        var px = Px(dx);
        var py = Px(dy);
        _accX += px;
        _accY += py;
        _cumX += px;
        _cumY += py;

        _ring.Add((us, _cumX, _cumY));
        // Keeps only the 64 newest samples; Velocity looks back at most VelocityWindowUs anyway.
        if (_ring.Count > 64) _ring.RemoveRange(0, _ring.Count - 64);

        // The window is timed on WallMs, so flushes are at least CoalesceMs apart.
        if (t - _windowStart >= CoalesceMs) FlushWindow(t);
    }

    private double Px(double mm)
    {
        // Example: 2 mm with gain 4 px/mm and sign -1 gives -8 px.
        if (mm == 0) return 0;
        return mm * _gain * _sign;
    }

    private void FlushWindow(long t)
    {
        // The window resets even when nothing is sent, including when scroll rows are off.
        if (_scrollRows && (_accX != 0 || _accY != 0))
            _sink.ScrollChanged(GestureId, _accX, _accY, t);
        _accX = _accY = 0;
        _windowStart = t;
    }

    /// <summary>
    /// A scroll ends with ScrollEnded and velocity, or a pan row when rows are off. A pinch reports
    /// the spacing ratio, 1 without a baseline. Three or more fingers give a swipe only past
    /// SwipeMm. Idle, single-finger and button-zeroed gestures emit nothing.
    /// </summary>
    private void EndGesture(long t, ScrollEndReason reason, bool keepInitial = false)
    {
        switch (State)
        {
            case GestureState.Scroll:
                FlushWindow(_lastT);
                if (_scrollRows)
                {
                    var (vx, vy) = Velocity();
                    _sink.ScrollEnded(GestureId, vx, vy, _totalMmX, _totalMmY, reason, t);
                }
                else
                    _sink.GestureRow("pan", _gestureFingers, null, _totalMmX, _totalMmY, t - _startT, GestureId, t);
                break;
            case GestureState.Pinch:
                _sink.GestureRow("pinch", _gestureFingers, _dist0 > 0 ? _pinchDist / _dist0 : 1, _pinchDxMm, _pinchDyMm, t - _startT, GestureId, t);
                break;
            case GestureState.Other when _gestureFingers >= 3:
            {
                // Uses _prev, which still holds the last frame's positions because EndGesture runs
                // before UpdatePrev.
                var (dx, dy) = MeanMove();
                if (Math.Sqrt(dx * dx + dy * dy) >= SwipeMm)
                    _sink.GestureRow("swipe", _gestureFingers, null, dx, dy, t - _startT, GestureId, t);
                else
                    _sink.GestureWithoutRow();
                break;
            }
            case GestureState.Pending:
            case GestureState.Other when _gestureFingers == 2:
                _sink.GestureWithoutRow();
                break;
        }
        State = GestureState.Idle;
        // Clearing here makes the next Moved call re-baseline every finger.
        if (!keepInitial) _initial.Clear();
        _ring.Clear();
        _accX = _accY = 0;
        _totalMmX = _totalMmY = 0;
        _cumX = _cumY = 0;
        _pendingCount = 0;
    }

    private void UpdatePrev(int n)
    {
        _prev.Clear();
        for (var i = 0; i < n; i++) _prev[_fingers[i].Id] = (_fingers[i].X, _fingers[i].Y);
    }

    // Distance from the finger's first position; a finger seen for the first time
    // is recorded there and has not moved.
    private double Moved(in Finger finger)
    {
        // A first sighting stores the baseline as a side effect, so calling order matters.
        if (!_initial.TryGetValue(finger.Id, out var init))
        {
            _initial[finger.Id] = (finger.X, finger.Y);
            return 0;
        }
        var dx = finger.X - init.X;
        var dy = finger.Y - init.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // One of eight compass sectors of the finger's motion since its first position.
    private int Direction(in Finger finger)
    {
        var init = _initial[finger.Id];
        // Rounds the angle to 45° steps: motion (1,1) gives sector 1, (-1,0) gives 4, (0,-1) gives
        // -2+8 = 6.
        return ((int)Math.Round(Math.Atan2(finger.Y - init.Y, finger.X - init.X) / (Math.PI / 4)) + 8) % 8;
    }

    private static bool SameDirections(int a, int b)
    {
        // Circular sector distance: 7 and 0 differ by 1 and count as the same direction; 2 and 6
        // differ by 4 and do not.
        var d = Math.Abs(a - b) % 8;
        return Math.Min(d, 8 - d) <= 1;
    }

    private bool IsPinch()
    {
        var a = _fingers[0];
        var b = _fingers[1];
        return Moved(a) >= DecideMm && Moved(b) >= DecideMm && !SameDirections(Direction(a), Direction(b));
    }

    private double InitialDistance()
    {
        if (_initial.Count < 2) return 0;
        var (a, b) = TwoInitials();
        return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    private ((double X, double Y) First, (double X, double Y) Second) TwoInitials()
    {
        (double X, double Y) first = default;
        (double X, double Y) second = default;
        var i = 0;
        foreach (var entry in _initial)
        {
            if (i == 0) first = entry.Value;
            else if (i == 1) second = entry.Value;
            i++;
        }
        return (first, second);
    }

    private (double X, double Y) MeanMove()
    {
        double dx = 0, dy = 0;
        var k = 0;
        foreach (var entry in _prev)
            if (_initial.TryGetValue(entry.Key, out var init))
            {
                dx += entry.Value.X - init.X;
                dy += entry.Value.Y - init.Y;
                k++;
            }
        if (k == 0) return (0, 0);
        return (dx / k, dy / k);
    }

    // Scroll velocity in px/s: the least-squares slope of the cumulative scroll over
    // the samples within VelocityWindowUs of the last one; with fewer than three
    // such samples, the slope between the last two.
    private (double X, double Y) Velocity()
    {
        if (_ring.Count < 2) return (0, 0);
        var lastUs = _ring[^1].Us;
        var start = _ring.Count - 1;
        while (start > 0 && lastUs - _ring[start - 1].Us <= VelocityWindowUs) start--;
        var k = _ring.Count - start;

        if (k < 3)
        {
            var p = _ring[^2];
            var q = _ring[^1];
            // Example: X=10 at 100000 µs and X=18 at 116000 µs gives 8/0.016 = 500 px/s.
            var dt = (q.Us - p.Us) / 1e6;
            if (dt <= 0) return (0, 0);
            return ((q.X - p.X) / dt, (q.Y - p.Y) / dt);
        }

        double sumT = 0, sumX = 0, sumY = 0;
        for (var i = start; i < _ring.Count; i++)
        {
            // Times are taken relative to the newest sample, in seconds, before fitting.
            sumT += (_ring[i].Us - lastUs) / 1e6;
            sumX += _ring[i].X;
            sumY += _ring[i].Y;
        }
        var meanT = sumT / k;
        var meanX = sumX / k;
        var meanY = sumY / k;

        double stt = 0, stx = 0, sty = 0;
        for (var i = start; i < _ring.Count; i++)
        {
            var dt = (_ring[i].Us - lastUs) / 1e6 - meanT;
            stt += dt * dt;
            stx += dt * (_ring[i].X - meanX);
            sty += dt * (_ring[i].Y - meanY);
        }
        // stt is zero when every sample in the window shares one timestamp.
        if (stt <= 0) return (0, 0);
        return (stx / stt, sty / stt);
    }
}
