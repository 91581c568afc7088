/*
 * Turns telemetry field values into the lowercase strings sent on the wire. Each enum is a closed
 * set a caller picks from, and a matching ToWire extension in WireEnums maps it through a switch
 * expression. The methods share no state and need no call order; each is a pure function of one
 * value. The strings are written out by hand rather than derived from member names, so they can
 * split digits, keep acronyms whole or differ from a plain snake_case rendering. A new member
 * compiles without a new arm, because the discard arm covers it, so a missing arm shows up only as
 * "unknown" in the data.
 */
namespace ClientTelemetry;

// ─────────────────────────────────────────────────────────────────────
//  WIRE ENUMS — the C# enums here give callers compile-checked values;
//  the ToWire() mappings give each enum's exact wire string, with
//  "unknown" for anything unmapped.
// ─────────────────────────────────────────────────────────────────────
public enum ErrorKind { Network, Timeout, Http4xx, Http5xx, Tls, Disk, Auth, Blocked, UpdateRequired, Cancelled, PresignRejected, DigestMismatch, UploadGone, IntegrityHeal, DnsFailure, BatchDeferred, AuthDenied, RlsDenied, TokenMissing, Forbidden, HttpRejected, Malformed, RateLimited, PayloadTooLarge, Unknown }
/// <summary>
/// Every enum in this file declares Unknown last, and members are numbered from 0 in declaration
/// order, so default(UploadPhase) is Request, not Unknown, and an unset field of this type
/// serializes as "request". Inserting a member mid-list renumbers the members after it; ToWire is
/// unaffected because it matches named members, not integers.
/// </summary>
public enum UploadPhase { Request, Put, MultipartPart, MultipartComplete, Complete, Local, Unknown }
/// <summary>
/// CaptureBackend.CpuV1 and RecordingCore.CpuV1 both map to "cpu_v1", so a wire string alone does
/// not say which enum produced it, and reading a value back needs to know which enum to parse into.
/// </summary>
public enum CaptureBackend { CpuV1, Screencapturekit, Unknown }
public enum RecordingCore { CpuV1, GpuV2, Mixed, Unknown }               // wire vocab: cpu_v1 | gpu_v2 | mixed | unknown
/// <summary>
/// Integers do not line up between this enum and CaptureBackend: Screencapturekit is 2 here (after
/// Dxgi and Wgc) but 1 in CaptureBackend, so casting one to the other through int gives a different
/// member.
/// </summary>
public enum CaptureSource { Dxgi, Wgc, Screencapturekit, Mixed, Unknown }
public enum EncoderKind { Software, Hardware, Mixed, Unknown }
public enum CaptureDenialClass { LockScreen, SecureDesktop, Other, AccessDenied, SecondaryWindowAppCaptureDenied, Unknown }
/// <summary>
/// Other and Unknown are separate members with separate strings: Other maps to "other", while
/// Unknown and any unnamed value fall to "unknown", so the two stay distinguishable in the data.
/// </summary>
public enum SessionEndReason { User, Idle, Privacy, LowDisk, Update, Shutdown, Policy, Error, Topology, CaptureLost, Other, Unknown }
public enum SessionStartFailure { CaptureFailed, TopologyUnsupported, Unknown }
public enum SegmentDisposition { Complete, Suspect, Unknown }
public enum FateOrigin { Seal, LaunchRecovery, Discovery, Upload, Unknown }
/// <summary>
/// QuarantineReason.HealEscalated and UploadReaction.HealEscalated both serialize as
/// "heal_escalated", so the same string can arrive from two different enums.
/// </summary>
public enum QuarantineReason
{
    EncodeFailed, ZeroFrames, FileMissing, ContainerInvalid, FinalizeTimeout,
    ManifestWriteFailed, NoDisplays, DurationZero, SidecarInvalid,
    TimestampUnresolved, RecoveryFailed, HealEscalated, Legacy, BacklogOpportunityExpired, Unknown
}
/// <summary>
/// DeleteCause.AlreadyUploadedCollision yields "already_uploaded_collision" while
/// AlreadyUploadedOutcome.Collision yields just "collision"; related enums here do not share a
/// common string for overlapping words.
/// </summary>
public enum DeleteCause
{
    BacklogPurged, QuarantineExpired, CorruptManifestExpired, OrphanExpired,
    DebrisExpired, AlreadyUploadedCollision, RecordingPaused, OutputCap, Unknown
}
/// <summary>
/// AuthState.Blocked and ErrorKind.Blocked both emit "blocked", while BlockReason uses entirely
/// different strings for its members.
/// </summary>
public enum AuthState { SignedOut, Restoring, SigningIn, SignedIn, Blocked, Unknown }
public enum BanScope { Account, Device, Unknown }
public enum BanNoticeSource { Launch, Sync, Upload, SignIn, Unknown }            // wire vocab: launch | sync | upload | sign_in
public enum AuthFailureReason { Expired, Revoked, Network, Invalid, ServerError, Unknown }
public enum SignoutTrigger { Upload401, Api401, RefreshRejected, Unknown }
public enum TelemetryLevel { Required, Standard, Verbose, Unknown }
public enum UpdateStage { Download, Apply, Check, InstallLocation, Permission, Unknown }
public enum UpdateTrigger { Heartbeat, Required, User, Launch, Quit, Staged, Unknown }
public enum CrashKind { UnhandledException, NativeSignal, WerDump, Metrickit, Hang, Unknown }
public enum CrashStackSource { Ips, Handler, Metrickit, Unknown }
public enum ClockJumpSource { Detector, WakeRelatch, Unknown }          // wire vocab: detector | wake_relatch
/// <summary>
/// None is an ordinary member with its own string "none", separate from Unknown. It holds integer
/// 2, after OsShutdown 0 and UnexpectedPower 1, so default(ShutdownEvidence) is OsShutdown and
/// serializes as "os_shutdown", not "none".
/// </summary>
public enum ShutdownEvidence { OsShutdown, UnexpectedPower, None, Unknown }
public enum AvailabilityState { Unavailable, Abandoned, Unknown }
public enum DiskAction { BlockedStart, Unknown }                         // wire vocab: blocked_start
public enum RepairOutcome { Succeeded, Failed, Unknown }
public enum Endpoint { Auth, Api, Updates, Storage, Ingest, Unknown }
public enum BlockReason { UpdateRequired, ServerBlocked, DeviceBanned, Auth, Unknown }
/// <summary>
/// Ok is member 0, so default(SeatStatus) is Ok and an unset status serializes as "ok" rather than
/// "unknown".
/// </summary>
public enum SeatStatus
{
    Ok, InvalidCode, NotFound, CodeExpired, RecoveryTokenRequired,
    SecretConflict, NoHardwareUuid, Other, Unknown
}
/// <summary>
/// Some names echo ErrorKind, but not every string matches. ErrorKind.RateLimited gives
/// "rate_limited" while RateLimit here gives "rate_limit". Network, Http4xx, Http5xx, Disk, Tls and
/// PayloadTooLarge give identical strings in both enums.
/// </summary>
public enum UploadFailReason { Network, Http4xx, Http5xx, Disk, PresignRejected, DigestMismatch, UploadGone, IntegrityHeal, Other, Auth, Timeout, Server, Protocol, RateLimit, PayloadTooLarge, Tls, Unknown }
public enum UploadReaction
{
    PresignRefresh, DigestRehash, ObjectExists, UploadGone,
    HealMissingObject, HealSizeMismatch, HealHashMismatch, HealEscalated, PartsResumed, Unknown
}
public enum AlreadyUploadedOutcome { Verified, TrustingDelete, Collision, Unknown }
public enum CaptureStartFailReason { PermissionDenied, LockScreen, BackendUnavailable, DisplayChange, Other, Unknown }
public enum UpdateOutcome { Attempt, Ok, Fail, Unknown }
public enum RelocationSource { DiskImage, Translocated, OtherFolder, Unknown }
public enum RelocationTarget { Applications, UserApplications, Unknown }
public enum RelocationOutcome { Moved, OpenedInstalled, Failed, Unknown }
public enum DnsEvent { Degraded, Recovered, Exhausted, Rescued, Unknown }
public enum ContainedExceptionSource { Dispatcher, Winforms, UnobservedTask, Unknown }
public enum UiaProbeEvent { Ready, Lost, SpawnFailed, StoodDown, AppSuppressed, CrashDetected, Unknown }
public enum AxRecordKind { Header, Key, Walk, Note, Act, Focus, Health, Dark, Seal, Gap, Census, Px, Unknown }
public enum AxPartialReason { Time, Interaction, MaxNodes, MaxDepth, MaxChildren, Timeout, WindowChange, Budget, Unknown }
public enum AxActStatus { Ok, Refined, Late, Timeout, PidMismatch, Dark, Unmatched, Inserted, Unknown }
public enum ContentionMatch
{
    FileName, ProductName, OriginalFilename, InternalName, FileDescription,
    CompanyName, Signer, Executable, BundleId, TeamId, SigningId, Unknown
}
public enum ContentionEnd { Cleared, RecordingOff, SignedOut, ListChanged, Unknown }
public enum ParkEnd { Resumed, SessionEnded, Unknown }
public enum ResumeRefusal { PrivacyStillActive, UserIdle, SuspendLatch, SystemInactive, SuspendFence, SessionNotInteractive, LockShellUnresolved, SegmentActive, Unknown }
public enum AxDarkReason { NoChildren, NotTrusted, Excluded, Suppressed, Hostile, HelperDead, Hung, Elevated, SecureDesktop, OwnProcess, Unknown }
public enum AxHelperEvent { Spawned, Died, SpawnFailed, StoodDown, Deadline, TrustLost, Unknown }
public enum StandbyBucket { Exempted, Active, WorkingSet, Frequent, Rare, Restricted, Other, Unknown }
public enum AppExitReason {
    Crash, NativeCrash, Anr, InitFailure, LowMemory, ExcessiveResource,
    Signaled, UserRequested, UserStopped, PackageUpdated, PackageStateChange,
    PermissionChange, DependencyDied, Freezer, ExitSelf, Other, Unknown }
public enum SetupStep
{
    Floor, Update, Account, SignIn, Terms, Notifications, DevOptions,
    Wireless, A11y, Pair, OemToggle, Register, HelperFailed, A11yFailed, Done, Unknown
}
public enum AudioState { On, Failed, Interrupted, Off, Unknown }
public enum HelperInputPriority { UrgentDisplay, Refused, Unknown }
public enum TimingQuality { Authoritative, Degraded, Unknown }
public enum DeviceKeyRung { PlatformEcdsaP256, PlatformRsa2048, SoftwareEcdsaP256, Unknown }
public enum DeviceKeyRecoveryOutcome { Reopened, StandIn, Failed, Unknown }
public enum CaptureRecoveryLabel { Attempt1, Attempt23, Attempt4Plus, Unknown }
public enum EncoderStallLabel { Ge250ms, Ge1000ms, Unknown }
public enum UpdateCacheRepairLabel { MovedAside, Failed, Unknown }
public enum InputNonFiniteLabel { Move, Drag, Click, Scroll, MouseLocation, Unknown }

/// <summary>
/// Every method here is an extension on one specific enum type, so callers write value.ToWire().
/// Overload resolution picks the method from the value's static enum type, and an expression typed
/// as System.Enum or object binds to none of them.
/// </summary>
public static class WireEnums
{
    /// <summary>
    /// Each named ErrorKind member has its own arm, including Unknown, which is listed mid-table
    /// rather than last. Arm order does not matter because every arm tests a distinct constant, so
    /// the discard arm is reached only by integers outside the declared set, such as (ErrorKind)99.
    /// </summary>
    public static string ToWire(this ErrorKind v) => v switch
    {
        ErrorKind.Network => "network",
        ErrorKind.Timeout => "timeout",
        ErrorKind.Http4xx => "http_4xx",
        ErrorKind.Http5xx => "http_5xx",
        ErrorKind.Tls => "tls",
        ErrorKind.Disk => "disk",
        ErrorKind.Auth => "auth",
        ErrorKind.Blocked => "blocked",
        ErrorKind.UpdateRequired => "update_required",
        ErrorKind.Cancelled => "cancelled",
        ErrorKind.PresignRejected => "presign_rejected",
        ErrorKind.DigestMismatch => "digest_mismatch",
        ErrorKind.UploadGone => "upload_gone",
        ErrorKind.IntegrityHeal => "integrity_heal",
        ErrorKind.Unknown => "unknown",
        ErrorKind.DnsFailure => "dns_failure",
        ErrorKind.BatchDeferred => "batch_deferred",
        ErrorKind.AuthDenied => "auth_denied",
        ErrorKind.RlsDenied => "rls_denied",
        ErrorKind.TokenMissing => "token_missing",
        ErrorKind.Forbidden => "forbidden",
        ErrorKind.HttpRejected => "http_rejected",
        ErrorKind.Malformed => "malformed",
        ErrorKind.RateLimited => "rate_limited",
        ErrorKind.PayloadTooLarge => "payload_too_large",
        _ => "unknown",
    };
    /// <summary>
    /// Unknown (integer 6) has no arm of its own. It reaches "unknown" through the discard, exactly
    /// as an out-of-range value such as (UploadPhase)7 does.
    /// </summary>
    public static string ToWire(this UploadPhase v) => v switch
    {
        UploadPhase.Request => "request",
        UploadPhase.Put => "put",
        UploadPhase.MultipartPart => "multipart_part",
        UploadPhase.MultipartComplete => "multipart_complete",
        UploadPhase.Complete => "complete",
        UploadPhase.Local => "local",
        _ => "unknown",
    };
    /// <summary>
    /// Only two members yield a specific string, and "screencapturekit" is the member name
    /// lowercased as one word, with no underscore inserted where the casing changes.
    /// </summary>
    public static string ToWire(this CaptureBackend v) => v switch
    {
        CaptureBackend.CpuV1 => "cpu_v1",
        CaptureBackend.Screencapturekit => "screencapturekit",
        _ => "unknown",
    };
    public static string ToWire(this RecordingCore v) => v switch
    {
        RecordingCore.CpuV1 => "cpu_v1",
        RecordingCore.GpuV2 => "gpu_v2",
        RecordingCore.Mixed => "mixed",
        _ => "unknown",
    };
    /// <summary>
    /// Mixed maps to the same "mixed" string that RecordingCore.Mixed and EncoderKind.Mixed
    /// produce.
    /// </summary>
    public static string ToWire(this CaptureSource v) => v switch
    {
        CaptureSource.Dxgi => "dxgi",
        CaptureSource.Wgc => "wgc",
        CaptureSource.Screencapturekit => "screencapturekit",
        CaptureSource.Mixed => "mixed",
        _ => "unknown",
    };
    public static string ToWire(this EncoderKind v) => v switch
    {
        EncoderKind.Software => "software",
        EncoderKind.Hardware => "hardware",
        EncoderKind.Mixed => "mixed",
        _ => "unknown",
    };
    /// <summary>
    /// Other sits at integer 2 here, ahead of AccessDenied and SecondaryWindowAppCaptureDenied, so
    /// it is not a trailing catch-all; it remains a reported value, "other", distinct from
    /// "unknown".
    /// </summary>
    public static string ToWire(this CaptureDenialClass v) => v switch
    {
        CaptureDenialClass.LockScreen => "lock_screen",
        CaptureDenialClass.SecureDesktop => "secure_desktop",
        CaptureDenialClass.Other => "other",
        CaptureDenialClass.AccessDenied => "access_denied",
        CaptureDenialClass.SecondaryWindowAppCaptureDenied => "secondary_window_app_capture_denied",
        _ => "unknown",
    };
    public static string ToWire(this SessionEndReason v) => v switch
    {
        SessionEndReason.User => "user",
        SessionEndReason.Idle => "idle",
        SessionEndReason.Privacy => "privacy",
        SessionEndReason.LowDisk => "low_disk",
        SessionEndReason.Update => "update",
        SessionEndReason.Shutdown => "shutdown",
        SessionEndReason.Policy => "policy",
        SessionEndReason.Error => "error",
        SessionEndReason.Topology => "topology",
        SessionEndReason.CaptureLost => "capture_lost",
        SessionEndReason.Other => "other",
        _ => "unknown",
    };
    public static string ToWire(this SessionStartFailure v) => v switch
    {
        SessionStartFailure.CaptureFailed => "capture_failed",
        SessionStartFailure.TopologyUnsupported => "topology_unsupported",
        _ => "unknown",
    };
    public static string ToWire(this SegmentDisposition v) => v switch
    {
        SegmentDisposition.Complete => "complete",
        SegmentDisposition.Suspect => "suspect",
        _ => "unknown",
    };
    public static string ToWire(this FateOrigin v) => v switch
    {
        FateOrigin.Seal => "seal",
        FateOrigin.LaunchRecovery => "launch_recovery",
        FateOrigin.Discovery => "discovery",
        FateOrigin.Upload => "upload",
        _ => "unknown",
    };
    public static string ToWire(this QuarantineReason v) => v switch
    {
        QuarantineReason.EncodeFailed => "encode_failed",
        QuarantineReason.ZeroFrames => "zero_frames",
        QuarantineReason.FileMissing => "file_missing",
        QuarantineReason.ContainerInvalid => "container_invalid",
        QuarantineReason.FinalizeTimeout => "finalize_timeout",
        QuarantineReason.ManifestWriteFailed => "manifest_write_failed",
        QuarantineReason.NoDisplays => "no_displays",
        QuarantineReason.DurationZero => "duration_zero",
        QuarantineReason.SidecarInvalid => "sidecar_invalid",
        QuarantineReason.TimestampUnresolved => "timestamp_unresolved",
        QuarantineReason.RecoveryFailed => "recovery_failed",
        QuarantineReason.HealEscalated => "heal_escalated",
        QuarantineReason.Legacy => "legacy",
        QuarantineReason.BacklogOpportunityExpired => "backlog_opportunity_expired",
        _ => "unknown",
    };
    public static string ToWire(this DeleteCause v) => v switch
    {
        DeleteCause.BacklogPurged => "backlog_purged",
        DeleteCause.QuarantineExpired => "quarantine_expired",
        DeleteCause.CorruptManifestExpired => "corrupt_manifest_expired",
        DeleteCause.OrphanExpired => "orphan_expired",
        DeleteCause.DebrisExpired => "debris_expired",
        DeleteCause.AlreadyUploadedCollision => "already_uploaded_collision",
        DeleteCause.RecordingPaused => "recording_paused",
        DeleteCause.OutputCap => "output_cap",
        _ => "unknown",
    };
    public static string ToWire(this AuthState v) => v switch
    {
        AuthState.SignedOut => "signed_out",
        AuthState.Restoring => "restoring",
        AuthState.SigningIn => "signing_in",
        AuthState.SignedIn => "signed_in",
        AuthState.Blocked => "blocked",
        _ => "unknown",
    };
    public static string ToWire(this BanScope v) => v switch
    {
        BanScope.Account => "account",
        BanScope.Device => "device",
        _ => "unknown",
    };
    /// <summary>
    /// SignIn becomes "sign_in", the same string SetupStep.SignIn produces.
    /// </summary>
    public static string ToWire(this BanNoticeSource v) => v switch
    {
        BanNoticeSource.Launch => "launch",
        BanNoticeSource.Sync => "sync",
        BanNoticeSource.Upload => "upload",
        BanNoticeSource.SignIn => "sign_in",
        _ => "unknown",
    };
    /// <summary>
    /// ServerError is declared before Unknown, so it is 4 and Unknown is 5. Its arm comes after an
    /// explicit Unknown arm, which changes nothing because each arm tests one constant; any other
    /// integer still falls to the discard.
    /// </summary>
    public static string ToWire(this AuthFailureReason v) => v switch
    {
        AuthFailureReason.Expired => "expired",
        AuthFailureReason.Revoked => "revoked",
        AuthFailureReason.Network => "network",
        AuthFailureReason.Invalid => "invalid",
        AuthFailureReason.Unknown => "unknown",
        AuthFailureReason.ServerError => "server_error",
        _ => "unknown",
    };
    /// <summary>
    /// Digits stay grouped after an underscore: Upload401 gives "upload_401" and Api401 gives
    /// "api_401", whereas enum ToString would give the run-together "Upload401".
    /// </summary>
    public static string ToWire(this SignoutTrigger v) => v switch
    {
        SignoutTrigger.Upload401 => "upload_401",
        SignoutTrigger.Api401 => "api_401",
        SignoutTrigger.RefreshRejected => "refresh_rejected",
        _ => "unknown",
    };
    /// <summary>
    /// Required is member 0, so default(TelemetryLevel) serializes as "required" rather than
    /// "unknown".
    /// </summary>
    public static string ToWire(this TelemetryLevel v) => v switch
    {
        TelemetryLevel.Required => "required",
        TelemetryLevel.Standard => "standard",
        TelemetryLevel.Verbose => "verbose",
        _ => "unknown",
    };
    public static string ToWire(this UpdateStage v) => v switch
    {
        UpdateStage.Download => "download",
        UpdateStage.Apply => "apply",
        UpdateStage.Check => "check",
        UpdateStage.InstallLocation => "install_location",
        UpdateStage.Permission => "permission",
        _ => "unknown",
    };
    public static string ToWire(this UpdateTrigger v) => v switch
    {
        UpdateTrigger.Heartbeat => "heartbeat",
        UpdateTrigger.Required => "required",
        UpdateTrigger.User => "user",
        UpdateTrigger.Launch => "launch",
        UpdateTrigger.Quit => "quit",
        UpdateTrigger.Staged => "staged",
        _ => "unknown",
    };
    /// <summary>
    /// WerDump splits into "wer_dump" while Metrickit stays "metrickit" as one word, which shows
    /// the strings follow a fixed table rather than a casing rule.
    /// </summary>
    public static string ToWire(this CrashKind v) => v switch
    {
        CrashKind.UnhandledException => "unhandled_exception",
        CrashKind.NativeSignal => "native_signal",
        CrashKind.WerDump => "wer_dump",
        CrashKind.Metrickit => "metrickit",
        CrashKind.Hang => "hang",
        _ => "unknown",
    };
    /// <summary>
    /// Metrickit gives "metrickit", the same string as CrashKind.Metrickit.
    /// </summary>
    public static string ToWire(this CrashStackSource v) => v switch
    {
        CrashStackSource.Ips => "ips",
        CrashStackSource.Handler => "handler",
        CrashStackSource.Metrickit => "metrickit",
        _ => "unknown",
    };
    public static string ToWire(this ClockJumpSource v) => v switch
    {
        ClockJumpSource.Detector => "detector",
        ClockJumpSource.WakeRelatch => "wake_relatch",
        _ => "unknown",
    };
    /// <summary>
    /// None has an explicit arm and yields "none"; only Unknown and unnamed integers reach the
    /// discard and yield "unknown".
    /// </summary>
    public static string ToWire(this ShutdownEvidence v) => v switch
    {
        ShutdownEvidence.OsShutdown => "os_shutdown",
        ShutdownEvidence.UnexpectedPower => "unexpected_power",
        ShutdownEvidence.None => "none",
        _ => "unknown",
    };
    public static string ToWire(this AvailabilityState v) => v switch
    {
        AvailabilityState.Unavailable => "unavailable",
        AvailabilityState.Abandoned => "abandoned",
        _ => "unknown",
    };
    /// <summary>
    /// With one real member, only BlockedStart yields a specific string; Unknown (integer 1) and
    /// any cast integer yield "unknown".
    /// </summary>
    public static string ToWire(this DiskAction v) => v switch
    {
        DiskAction.BlockedStart => "blocked_start",
        _ => "unknown",
    };
    public static string ToWire(this RepairOutcome v) => v switch
    {
        RepairOutcome.Succeeded => "succeeded",
        RepairOutcome.Failed => "failed",
        _ => "unknown",
    };
    public static string ToWire(this Endpoint v) => v switch
    {
        Endpoint.Auth => "auth",
        Endpoint.Api => "api",
        Endpoint.Updates => "updates",
        Endpoint.Storage => "storage",
        Endpoint.Ingest => "ingest",
        _ => "unknown",
    };
    /// <summary>
    /// UpdateRequired and Auth reuse the strings ErrorKind gives its members of the same names,
    /// "update_required" and "auth", while ServerBlocked and DeviceBanned have strings of their
    /// own.
    /// </summary>
    public static string ToWire(this BlockReason v) => v switch
    {
        BlockReason.UpdateRequired => "update_required",
        BlockReason.ServerBlocked => "server_blocked",
        BlockReason.DeviceBanned => "device_banned",
        BlockReason.Auth => "auth",
        _ => "unknown",
    };
    public static string ToWire(this SeatStatus v) => v switch
    {
        SeatStatus.Ok => "ok",
        SeatStatus.InvalidCode => "invalid_code",
        SeatStatus.NotFound => "not_found",
        SeatStatus.CodeExpired => "code_expired",
        SeatStatus.RecoveryTokenRequired => "recovery_token_required",
        SeatStatus.SecretConflict => "secret_conflict",
        SeatStatus.NoHardwareUuid => "no_hardware_uuid",
        SeatStatus.Other => "other",
        _ => "unknown",
    };
    /// <summary>
    /// Every member except Unknown has an arm. Other and Unknown stay distinct on the wire as
    /// "other" and "unknown", and Server and Protocol have no counterpart in ErrorKind.
    /// </summary>
    public static string ToWire(this UploadFailReason v) => v switch
    {
        UploadFailReason.Network => "network",
        UploadFailReason.Http4xx => "http_4xx",
        UploadFailReason.Http5xx => "http_5xx",
        UploadFailReason.Disk => "disk",
        UploadFailReason.PresignRejected => "presign_rejected",
        UploadFailReason.DigestMismatch => "digest_mismatch",
        UploadFailReason.UploadGone => "upload_gone",
        UploadFailReason.IntegrityHeal => "integrity_heal",
        UploadFailReason.Other => "other",
        UploadFailReason.Auth => "auth",
        UploadFailReason.Timeout => "timeout",
        UploadFailReason.Server => "server",
        UploadFailReason.Protocol => "protocol",
        UploadFailReason.RateLimit => "rate_limit",
        UploadFailReason.PayloadTooLarge => "payload_too_large",
        UploadFailReason.Tls => "tls",
        _ => "unknown",
    };
    /// <summary>
    /// UploadGone and HealEscalated give strings that also appear elsewhere: "upload_gone" comes
    /// from ErrorKind and UploadFailReason too, and "heal_escalated" from QuarantineReason.
    /// </summary>
    public static string ToWire(this UploadReaction v) => v switch
    {
        UploadReaction.PresignRefresh => "presign_refresh",
        UploadReaction.DigestRehash => "digest_rehash",
        UploadReaction.ObjectExists => "object_exists",
        UploadReaction.UploadGone => "upload_gone",
        UploadReaction.HealMissingObject => "heal_missing_object",
        UploadReaction.HealSizeMismatch => "heal_size_mismatch",
        UploadReaction.HealHashMismatch => "heal_hash_mismatch",
        UploadReaction.HealEscalated => "heal_escalated",
        UploadReaction.PartsResumed => "parts_resumed",
        _ => "unknown",
    };
    public static string ToWire(this AlreadyUploadedOutcome v) => v switch
    {
        AlreadyUploadedOutcome.Verified => "verified",
        AlreadyUploadedOutcome.TrustingDelete => "trusting_delete",
        AlreadyUploadedOutcome.Collision => "collision",
        _ => "unknown",
    };
    public static string ToWire(this CaptureStartFailReason v) => v switch
    {
        CaptureStartFailReason.PermissionDenied => "permission_denied",
        CaptureStartFailReason.LockScreen => "lock_screen",
        CaptureStartFailReason.BackendUnavailable => "backend_unavailable",
        CaptureStartFailReason.DisplayChange => "display_change",
        CaptureStartFailReason.Other => "other",
        _ => "unknown",
    };
    /// <summary>
    /// Attempt is member 0, so default(UpdateOutcome) serializes as "attempt", the same as an
    /// explicit attempt.
    /// </summary>
    public static string ToWire(this UpdateOutcome v) => v switch
    {
        UpdateOutcome.Attempt => "attempt",
        UpdateOutcome.Ok => "ok",
        UpdateOutcome.Fail => "fail",
        _ => "unknown",
    };
    public static string ToWire(this RelocationSource v) => v switch
    {
        RelocationSource.DiskImage => "disk_image",
        RelocationSource.Translocated => "translocated",
        RelocationSource.OtherFolder => "other_folder",
        _ => "unknown",
    };
    public static string ToWire(this RelocationTarget v) => v switch
    {
        RelocationTarget.Applications => "applications",
        RelocationTarget.UserApplications => "user_applications",
        _ => "unknown",
    };
    public static string ToWire(this RelocationOutcome v) => v switch
    {
        RelocationOutcome.Moved => "moved",
        RelocationOutcome.OpenedInstalled => "opened_installed",
        RelocationOutcome.Failed => "failed",
        _ => "unknown",
    };
    public static string ToWire(this DnsEvent v) => v switch
    {
        DnsEvent.Degraded => "degraded",
        DnsEvent.Recovered => "recovered",
        DnsEvent.Exhausted => "exhausted",
        DnsEvent.Rescued => "rescued",
        _ => "unknown",
    };
    /// <summary>
    /// Winforms maps to "winforms" as a single token, while UnobservedTask is split into
    /// "unobserved_task".
    /// </summary>
    public static string ToWire(this ContainedExceptionSource v) => v switch
    {
        ContainedExceptionSource.Dispatcher => "dispatcher",
        ContainedExceptionSource.Winforms => "winforms",
        ContainedExceptionSource.UnobservedTask => "unobserved_task",
        _ => "unknown",
    };
    /// <summary>
    /// SpawnFailed and StoodDown give "spawn_failed" and "stood_down", the same strings
    /// AxHelperEvent uses for its members of those names.
    /// </summary>
    public static string ToWire(this UiaProbeEvent v) => v switch
    {
        UiaProbeEvent.Ready => "ready",
        UiaProbeEvent.Lost => "lost",
        UiaProbeEvent.SpawnFailed => "spawn_failed",
        UiaProbeEvent.StoodDown => "stood_down",
        UiaProbeEvent.AppSuppressed => "app_suppressed",
        UiaProbeEvent.CrashDetected => "crash_detected",
        _ => "unknown",
    };
    /// <summary>
    /// Each member here is a single word and maps to its name in lowercase, for example Census to
    /// "census" and Px to "px".
    /// </summary>
    public static string ToWire(this AxRecordKind v) => v switch
    {
        AxRecordKind.Header => "header",
        AxRecordKind.Key => "key",
        AxRecordKind.Walk => "walk",
        AxRecordKind.Note => "note",
        AxRecordKind.Act => "act",
        AxRecordKind.Focus => "focus",
        AxRecordKind.Health => "health",
        AxRecordKind.Dark => "dark",
        AxRecordKind.Seal => "seal",
        AxRecordKind.Gap => "gap",
        AxRecordKind.Census => "census",
        AxRecordKind.Px => "px",
        _ => "unknown",
    };
    /// <summary>
    /// Time and Timeout are separate members with separate strings, "time" and "timeout". MaxNodes,
    /// MaxDepth and MaxChildren each split at the casing change.
    /// </summary>
    public static string ToWire(this AxPartialReason v) => v switch
    {
        AxPartialReason.Time => "time",
        AxPartialReason.Interaction => "interaction",
        AxPartialReason.MaxNodes => "max_nodes",
        AxPartialReason.MaxDepth => "max_depth",
        AxPartialReason.MaxChildren => "max_children",
        AxPartialReason.Timeout => "timeout",
        AxPartialReason.WindowChange => "window_change",
        AxPartialReason.Budget => "budget",
        _ => "unknown",
    };
    /// <summary>
    /// PidMismatch splits into "pid_mismatch"; Dark here gives "dark", the same string as
    /// AxRecordKind.Dark.
    /// </summary>
    public static string ToWire(this AxActStatus v) => v switch
    {
        AxActStatus.Ok => "ok",
        AxActStatus.Refined => "refined",
        AxActStatus.Late => "late",
        AxActStatus.Timeout => "timeout",
        AxActStatus.PidMismatch => "pid_mismatch",
        AxActStatus.Dark => "dark",
        AxActStatus.Unmatched => "unmatched",
        AxActStatus.Inserted => "inserted",
        _ => "unknown",
    };
    /// <summary>
    /// OriginalFilename gives "original_filename" with filename as one word, while FileName gives
    /// "file_name" in two, so the two members stay apart on the wire despite similar names.
    /// </summary>
    public static string ToWire(this ContentionMatch v) => v switch
    {
        ContentionMatch.FileName => "file_name",
        ContentionMatch.ProductName => "product_name",
        ContentionMatch.OriginalFilename => "original_filename",
        ContentionMatch.InternalName => "internal_name",
        ContentionMatch.FileDescription => "file_description",
        ContentionMatch.CompanyName => "company_name",
        ContentionMatch.Signer => "signer",
        ContentionMatch.Executable => "executable",
        ContentionMatch.BundleId => "bundle_id",
        ContentionMatch.TeamId => "team_id",
        ContentionMatch.SigningId => "signing_id",
        _ => "unknown",
    };
    public static string ToWire(this ContentionEnd v) => v switch
    {
        ContentionEnd.Cleared => "cleared",
        ContentionEnd.RecordingOff => "recording_off",
        ContentionEnd.SignedOut => "signed_out",
        ContentionEnd.ListChanged => "list_changed",
        _ => "unknown",
    };
    public static string ToWire(this ParkEnd v) => v switch
    {
        ParkEnd.Resumed => "resumed",
        ParkEnd.SessionEnded => "session_ended",
        _ => "unknown",
    };
    public static string ToWire(this ResumeRefusal v) => v switch
    {
        ResumeRefusal.PrivacyStillActive => "privacy_still_active",
        ResumeRefusal.UserIdle => "user_idle",
        ResumeRefusal.SuspendLatch => "suspend_latch",
        ResumeRefusal.SystemInactive => "system_inactive",
        ResumeRefusal.SuspendFence => "suspend_fence",
        ResumeRefusal.SessionNotInteractive => "session_not_interactive",
        ResumeRefusal.LockShellUnresolved => "lock_shell_unresolved",
        ResumeRefusal.SegmentActive => "segment_active",
        _ => "unknown",
    };
    /// <summary>
    /// SecureDesktop gives "secure_desktop", the same string as CaptureDenialClass.SecureDesktop,
    /// and OwnProcess gives "own_process".
    /// </summary>
    public static string ToWire(this AxDarkReason v) => v switch
    {
        AxDarkReason.NoChildren => "no_children",
        AxDarkReason.NotTrusted => "not_trusted",
        AxDarkReason.Excluded => "excluded",
        AxDarkReason.Suppressed => "suppressed",
        AxDarkReason.Hostile => "hostile",
        AxDarkReason.HelperDead => "helper_dead",
        AxDarkReason.Hung => "hung",
        AxDarkReason.Elevated => "elevated",
        AxDarkReason.SecureDesktop => "secure_desktop",
        AxDarkReason.OwnProcess => "own_process",
        _ => "unknown",
    };
    public static string ToWire(this AxHelperEvent v) => v switch
    {
        AxHelperEvent.Spawned => "spawned",
        AxHelperEvent.Died => "died",
        AxHelperEvent.SpawnFailed => "spawn_failed",
        AxHelperEvent.StoodDown => "stood_down",
        AxHelperEvent.Deadline => "deadline",
        AxHelperEvent.TrustLost => "trust_lost",
        _ => "unknown",
    };
    /// <summary>
    /// WorkingSet becomes "working_set"; Other is a reported value separate from Unknown, so an
    /// unnamed integer still yields "unknown", not "other".
    /// </summary>
    public static string ToWire(this StandbyBucket v) => v switch
    {
        StandbyBucket.Exempted => "exempted",
        StandbyBucket.Active => "active",
        StandbyBucket.WorkingSet => "working_set",
        StandbyBucket.Frequent => "frequent",
        StandbyBucket.Rare => "rare",
        StandbyBucket.Restricted => "restricted",
        StandbyBucket.Other => "other",
        _ => "unknown",
    };
    /// <summary>
    /// Each member except Unknown has an arm, Anr included, which lowercases to the single token
    /// "anr". Other yields "other", so only Unknown and cast integers reach "unknown".
    /// </summary>
    public static string ToWire(this AppExitReason v) => v switch
    {
        AppExitReason.Crash => "crash",
        AppExitReason.NativeCrash => "native_crash",
        AppExitReason.Anr => "anr",
        AppExitReason.InitFailure => "init_failure",
        AppExitReason.LowMemory => "low_memory",
        AppExitReason.ExcessiveResource => "excessive_resource",
        AppExitReason.Signaled => "signaled",
        AppExitReason.UserRequested => "user_requested",
        AppExitReason.UserStopped => "user_stopped",
        AppExitReason.PackageUpdated => "package_updated",
        AppExitReason.PackageStateChange => "package_state_change",
        AppExitReason.PermissionChange => "permission_change",
        AppExitReason.DependencyDied => "dependency_died",
        AppExitReason.Freezer => "freezer",
        AppExitReason.ExitSelf => "exit_self",
        AppExitReason.Other => "other",
        _ => "unknown",
    };
    /// <summary>
    /// A11y and A11yFailed keep the digits inside the token, as "a11y" and "a11y_failed", so a rule
    /// that split at every digit run would not reproduce these strings.
    /// </summary>
    public static string ToWire(this SetupStep v) => v switch
    {
        SetupStep.Floor => "floor",
        SetupStep.Update => "update",
        SetupStep.Account => "account",
        SetupStep.SignIn => "sign_in",
        SetupStep.Terms => "terms",
        SetupStep.Notifications => "notifications",
        SetupStep.DevOptions => "dev_options",
        SetupStep.Wireless => "wireless",
        SetupStep.A11y => "a11y",
        SetupStep.Pair => "pair",
        SetupStep.OemToggle => "oem_toggle",
        SetupStep.Register => "register",
        SetupStep.HelperFailed => "helper_failed",
        SetupStep.A11yFailed => "a11y_failed",
        SetupStep.Done => "done",
        _ => "unknown",
    };
    /// <summary>
    /// On is member 0, so default(AudioState) serializes as "on" rather than "unknown".
    /// </summary>
    public static string ToWire(this AudioState v) => v switch
    {
        AudioState.On => "on",
        AudioState.Failed => "failed",
        AudioState.Interrupted => "interrupted",
        AudioState.Off => "off",
        _ => "unknown",
    };
    public static string ToWire(this HelperInputPriority v) => v switch
    {
        HelperInputPriority.UrgentDisplay => "urgent_display",
        HelperInputPriority.Refused => "refused",
        _ => "unknown",
    };
    public static string ToWire(this TimingQuality v) => v switch
    {
        TimingQuality.Authoritative => "authoritative",
        TimingQuality.Degraded => "degraded",
        _ => "unknown",
    };
    /// <summary>
    /// Key names are split by hand: PlatformRsa2048 gives "platform_rsa_2048" with the size as its
    /// own token, while "p256" stays one token in "platform_ecdsa_p256" and "software_ecdsa_p256".
    /// </summary>
    public static string ToWire(this DeviceKeyRung v) => v switch
    {
        DeviceKeyRung.PlatformEcdsaP256 => "platform_ecdsa_p256",
        DeviceKeyRung.PlatformRsa2048 => "platform_rsa_2048",
        DeviceKeyRung.SoftwareEcdsaP256 => "software_ecdsa_p256",
        _ => "unknown",
    };
    /// <summary>
    /// StandIn becomes "stand_in"; Failed yields the same "failed" used by several other outcome
    /// enums in this class.
    /// </summary>
    public static string ToWire(this DeviceKeyRecoveryOutcome v) => v switch
    {
        DeviceKeyRecoveryOutcome.Reopened => "reopened",
        DeviceKeyRecoveryOutcome.StandIn => "stand_in",
        DeviceKeyRecoveryOutcome.Failed => "failed",
        _ => "unknown",
    };
    /// <summary>
    /// Attempt23 gives "attempt_2_3" and Attempt4Plus gives "attempt_4_plus", splitting digits that
    /// the member names run together, so the string cannot be rebuilt from the member name.
    /// </summary>
    public static string ToWire(this CaptureRecoveryLabel v) => v switch
    {
        CaptureRecoveryLabel.Attempt1 => "attempt_1",
        CaptureRecoveryLabel.Attempt23 => "attempt_2_3",
        CaptureRecoveryLabel.Attempt4Plus => "attempt_4_plus",
        _ => "unknown",
    };
    /// <summary>
    /// Here the digits stay joined to their unit: Ge250ms gives "ge_250ms" and Ge1000ms gives
    /// "ge_1000ms", unlike the attempt labels in the method above.
    /// </summary>
    public static string ToWire(this EncoderStallLabel v) => v switch
    {
        EncoderStallLabel.Ge250ms => "ge_250ms",
        EncoderStallLabel.Ge1000ms => "ge_1000ms",
        _ => "unknown",
    };
    /// <summary>
    /// Failed gives "failed", the same string as RepairOutcome.Failed, RelocationOutcome.Failed,
    /// DeviceKeyRecoveryOutcome.Failed and AudioState.Failed.
    /// </summary>
    public static string ToWire(this UpdateCacheRepairLabel v) => v switch
    {
        UpdateCacheRepairLabel.MovedAside => "moved_aside",
        UpdateCacheRepairLabel.Failed => "failed",
        _ => "unknown",
    };
    /// <summary>
    /// MouseLocation becomes "mouse_location". Like every mapping in this class, the method returns
    /// a non-null string for any input, including integers cast to the enum outside its declared
    /// range.
    /// </summary>
    public static string ToWire(this InputNonFiniteLabel v) => v switch
    {
        InputNonFiniteLabel.Move => "move",
        InputNonFiniteLabel.Drag => "drag",
        InputNonFiniteLabel.Click => "click",
        InputNonFiniteLabel.Scroll => "scroll",
        InputNonFiniteLabel.MouseLocation => "mouse_location",
        _ => "unknown",
    };
}
