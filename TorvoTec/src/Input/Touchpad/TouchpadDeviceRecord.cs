/*
 * Builds and serializes per-device touchpad observations as rows with the metric name
 * touchpad_device. A record is created in one of two ways: Absent, which carries only device
 * counts and architecture, or Of, which copies geometry and descriptor data from a PtpDevicePlan
 * and then applies a settings snapshot through WithSettings. Later refreshes call WithSettings to
 * get updated copies that still share one PreparsedClaim. ToRow turns a record into an anonymous
 * object for output. Callers pass the result of ClaimPreparsed as includePreparsed, so
 * preparsed_base64 goes out at most once per claim.
 */
namespace TorvoTec.Input.Touchpad;

/// <summary>
/// One per-device observation, emitted `touchpad_device`-shaped. Immutable:
/// <see cref="WithSettings"/> / <see cref="Of"/> derive updated snapshots via
/// `with`.
/// </summary>
internal sealed record TouchpadDeviceRecord
{
    /// <summary>
    /// Emitted as contact_fields in every present row. All records and rows share this one static
    /// array instance.
    /// </summary>
    private static readonly string[] ContactFields = ["id", "x", "y", "tip", "conf"];

    /// <summary>Non-nullable convergence scaffold — <c>const_factors</c>.</summary>
    private static readonly object Algo = new
    {
        name = "ptp-scroll-1",
        scroll_speed = 1.0,
        formula = "k*dpi/25.4",
        pan_speed = 1.5,
        min_zoom = 1.0,
        zoom_steps = new[] { 40, 7 },
        pinch_delta_mm = 150,
        tap_move_mm = 4.0,
        hold_ms = 300,
        yield_ms = 100,
        float_ms = 100,
        smooth_frames = 5,
        buffer_y = 16,
        buffer_x = 40,
    };

    /// <summary>
    /// Selects which row shape ToRow emits. Only Of fills the device, geometry and settings fields;
    /// an Absent record keeps their defaults of 0, empty strings, an empty array and null.
    /// </summary>
    public bool Present { get; init; }
    /// <summary>
    /// In Of this comes from the settings snapshot, with null treated as false. WithSettings never
    /// sets it, so a refresh keeps the value the record was created with.
    /// </summary>
    public bool LegacyPresent { get; init; }

    public int Touchscreens { get; init; }

    public int Pens { get; init; }

    public string Arch { get; init; } = "";

    public int Device { get; init; }

    public string Vid { get; init; } = "";

    public string Pid { get; init; } = "";

    public int Version { get; init; }

    public string Iface { get; init; } = "";

    public bool Registered { get; init; }

    /// <summary>
    /// Emitted only when Registered is false; a registered device writes register_error as null,
    /// even if this holds a nonzero value.
    /// </summary>
    public int RegisterError { get; init; }

    public int LogicalXMin { get; init; }

    public int LogicalXMax { get; init; }

    public int LogicalYMin { get; init; }

    public int LogicalYMax { get; init; }

    public int PhysicalXMin { get; init; }

    public int PhysicalXMax { get; init; }

    public int PhysicalYMin { get; init; }

    public int PhysicalYMax { get; init; }

    public uint Units { get; init; }

    public int UnitsExponent { get; init; }

    /// <summary>
    /// MmPerCountX and MmPerCountY, their source, and WidthMm and HeightMm are copied unchanged
    /// from the plan. The record does no unit conversion of its own.
    /// </summary>
    public double MmPerCountX { get; init; }

    public double MmPerCountY { get; init; }

    public string MmPerCountSource { get; init; } = "";

    public double WidthMm { get; init; }

    public double HeightMm { get; init; }

    public int Slots { get; init; }

    public int ReportId { get; init; }

    public int ReportBytes { get; init; }

    public string[] Usages { get; init; } = [];

    /// <summary>
    /// Of sets this only to null, when the plan has the confidence flag, or to false, when it does
    /// not. ToRow emits the value as is.
    /// </summary>
    public bool? ConfidenceUsable { get; init; }

    public string ReportMode { get; init; }

    public int? RateHz { get; init; }

    public string PreparsedSha256 { get; init; } = "";

    public int PreparsedBytes { get; init; }

    public string PreparsedBase64 { get; init; } = "";

    /// <summary>
    /// This and the six properties after it are set only in WithSettings. Each refresh therefore
    /// replaces all seven together from one snapshot.
    /// </summary>
    public bool Reversed { get; init; }

    public string ScrollDirectionSource { get; init; } = "";

    public bool PanEnabled { get; init; }

    public bool ZoomEnabled { get; init; }

    /// <summary>
    /// The nullable settings values pass straight through. A snapshot with no value yields null in
    /// the emitted row.
    /// </summary>
    public bool? TouchpadActive { get; init; }

    public bool? ExternalMousePresent { get; init; }

    public int? MaxContacts { get; init; }

    /// <summary>
    /// The claim lives in a separate reference object. The memberwise copy made by `with` then
    /// points every WithSettings copy at the same instance, so claiming on any copy claims for all
    /// of them. Record equality compares this field by reference, so records from separate Of calls
    /// never compare equal, even with identical data.
    /// </summary>
    private readonly PreparsedClaim _claim = new();

    /// <summary>
    /// Written is a plain field rather than a property so that Interlocked.Exchange can take it by
    /// ref.
    /// </summary>
    private sealed class PreparsedClaim
    {
        /// <summary>0 = unclaimed; 1 = claimed (atomicity-only Interlocked.Exchange).</summary>
        public int Written;
    }

    /// <summary>Absent device/registration record per the shared contract.</summary>
    public static TouchpadDeviceRecord Absent(
        int touchscreens, int pens, bool legacyPresent, string arch) =>
        new() { Present = false, Touchscreens = touchscreens, Pens = pens, LegacyPresent = legacyPresent, Arch = arch };

    /// <summary>
    /// A present record: observed geometry plus the row's own settings.
    /// </summary>
    public static TouchpadDeviceRecord Of(
        int device,
        PtpDevicePlan plan,
        TouchpadSettingsSnapshot settings,
        int touchscreens,
        int pens,
        string arch,
        bool registered,
        int registerError)
    {
        // Only plan and creation data are set here. The settings-driven properties are left at
        // their defaults until WithSettings runs on the next line.
        var record = new TouchpadDeviceRecord
        {
            Present = true,
            Device = device,
            Vid = plan.Vid,
            Pid = plan.Pid,
            Version = plan.Version,
            Iface = plan.Iface,
            Registered = registered,
            RegisterError = registerError,
            LogicalXMin = plan.LogicalXMin,
            LogicalXMax = plan.LogicalXMax,
            LogicalYMin = plan.LogicalYMin,
            LogicalYMax = plan.LogicalYMax,
            PhysicalXMin = plan.PhysicalXMin,
            PhysicalXMax = plan.PhysicalXMax,
            PhysicalYMin = plan.PhysicalYMin,
            PhysicalYMax = plan.PhysicalYMax,
            Units = plan.Units,
            UnitsExponent = plan.UnitsExponent,
            MmPerCountX = plan.MmPerCountX,
            MmPerCountY = plan.MmPerCountY,
            MmPerCountSource = plan.MmPerCountSource,
            WidthMm = plan.WidthMm,
            HeightMm = plan.HeightMm,
            Slots = plan.Slots,
            ReportId = plan.ReportId,
            ReportBytes = plan.ReportBytes,
            Usages = plan.Usages,
            // conf_usable: the plan pins the convergence fallback — false when
            // the confidence flag is absent.
            ConfidenceUsable = plan.HasConfidence ? null : false,
            PreparsedSha256 = plan.PreparsedSha256,
            PreparsedBytes = plan.PreparsedBytes,
            PreparsedBase64 = plan.PreparsedBase64,
            Touchscreens = touchscreens,
            Pens = pens,
            Arch = arch,
            LegacyPresent = settings.LegacyPresent ?? false,
        };
        // Routing settings through WithSettings keeps creation and refresh on one mapping. The
        // returned copy shares the fresh, unclaimed PreparsedClaim of this new record.
        return record.WithSettings(settings);
    }

    /// <summary>
    /// An updated snapshot carrying fresh settings. Derived identity fields
    /// (<c>preparsed_sha256</c> / <c>preparsed_bytes</c>) are copied from the
    /// cached constants and are never recomputed per read; the claim is
    /// copied along.
    /// </summary>
    public TouchpadDeviceRecord WithSettings(TouchpadSettingsSnapshot settings) =>
        this with
        {
            Reversed = settings.Reversed,
            ScrollDirectionSource = settings.Source,
            PanEnabled = settings.Pan,
            ZoomEnabled = settings.Zoom,
            TouchpadActive = settings.Active,
            ExternalMousePresent = settings.ExternalMouse,
            MaxContacts = settings.MaxContacts,
        };

    /// <summary>
    /// Once-per-lifetime claim for the `touchpad_device`
    /// <c>preparsed_base64</c> row: true <b>for the first caller per cached
    /// record lifetime</b>, later calls false — including across refresh
    /// copies (<see cref="WithSettings"/> shares the claim; a fresh
    /// <see cref="Of"/> re-arms it with new constants). Atomicity-only — two
    /// racing callers cannot both win.
    /// </summary>
    public bool ClaimPreparsed() =>
        System.Threading.Interlocked.Exchange(ref _claim.Written, 1) == 0;

    /// <summary>
    /// Emission row. <paramref name="includePreparsed"/> is the
    /// <see cref="ClaimPreparsed"/> claim result; absent devices omit
    /// <c>preparsed_base64</c> regardless.
    /// </summary>
    public object ToRow(string evt, long timestamp, bool includePreparsed)
    {
        // An absent device yields a short row with only the legacy flag, counts, arch, event and
        // timestamp. includePreparsed is ignored, so no preparsed field appears at all.
        if (!Present)
        {
            return new
            {
                metric = "touchpad_device",
                evt,
                present = false,
                legacy_present = LegacyPresent,
                touchscreens = Touchscreens,
                pens = Pens,
                arch = Arch,
                at = timestamp,
            };
        }
        // preparsed_sha256 and preparsed_bytes are emitted in every present row, while
        // preparsed_base64 is null unless includePreparsed is true. For example, the first ToRow
        // after a successful ClaimPreparsed carries the base64 text, and each later row carries
        // null. The same static Algo and ContactFields objects are attached to every present row.
        return new
        {
            metric = "touchpad_device",
            evt,
            device = Device,
            vid = Vid,
            pid = Pid,
            version = Version,
            iface = Iface,
            present = true,
            registered = Registered,
            register_error = Registered ? null : (int?)RegisterError,
            logical = new { x_min = LogicalXMin, x_max = LogicalXMax, y_min = LogicalYMin, y_max = LogicalYMax },
            physical = new { x_min = PhysicalXMin, x_max = PhysicalXMax, y_min = PhysicalYMin, y_max = PhysicalYMax, units = Units, unit_exponent = UnitsExponent },
            mm_per_count = new { x = MmPerCountX, y = MmPerCountY, source = MmPerCountSource },
            physical_size_mm = new { width = WidthMm, height = HeightMm },
            slots = Slots,
            report_id = ReportId,
            report_bytes = ReportBytes,
            usages = Usages,
            contact_fields = ContactFields,
            confidence_usable = ConfidenceUsable,
            report_mode = ReportMode,
            rate_hz = RateHz,
            preparsed_sha256 = PreparsedSha256,
            preparsed_bytes = PreparsedBytes,
            preparsed_base64 = includePreparsed ? PreparsedBase64 : null,
            scroll_direction = new { reversed = Reversed, source = ScrollDirectionSource },
            pan_enabled = PanEnabled,
            zoom_enabled = ZoomEnabled,
            touchpad_active = TouchpadActive,
            external_mouse_present = ExternalMousePresent,
            max_contacts = MaxContacts,
            algo = Algo,
            touchscreens = Touchscreens,
            pens = Pens,
            arch = Arch,
            at = timestamp,
        };
    }
}
