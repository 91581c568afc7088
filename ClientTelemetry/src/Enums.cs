/*
 * Declares only int-backed enumerations with no methods, fields or shared state. None sets
 * explicit values, so each member's number is its zero-based position in declaration order, and
 * its ToString text is the member name as written. Inserting a member anywhere but at the end
 * shifts the numbers of all later members, and the first member of each enum is also its default
 * value.
 */
namespace ClientTelemetry;

/// <summary>
/// These vocabularies name event fields sent off the device; renaming or reordering members changes
/// the reported values.
/// </summary>
public enum UpdateTrigger { Heartbeat, Required, User, Launch, Quit }
public enum UpdateStage { Download, Apply, Check, InstallLocation, Permission }
/// <summary>
/// default(BlockReason) is UpdateRequired, so an unset field of this type reads as that reason
/// rather than as no reason.
/// </summary>
public enum BlockReason { UpdateRequired, ServerBlocked, DeviceBanned, Auth }
public enum UpdateOutcome { Attempt, Ok, Fail }
/// <summary>
/// SignedOut is 0 and Blocked is 4, so an uninitialized AuthState field reads as SignedOut.
/// </summary>
public enum AuthState { SignedOut, Restoring, SigningIn, SignedIn, Blocked }
public enum AuthFailureReason { Expired, Revoked, Network, Invalid, Unknown }
public enum SignoutTrigger { Upload401, Api401, RefreshRejected }
public enum AvailabilityState { Unavailable, Abandoned }
public enum RelocationOutcome { Moved, OpenedInstalled, Failed }
public enum RelocationSource { DiskImage, Translocated, OtherFolder }
public enum RelocationTarget { Applications, UserApplications }
/// <summary>Interactive setup phase the operator was in when something was reported or skipped.</summary>
public enum SetupStep { Floor, Update, Account, SignIn, Terms, Notifications, DevOptions, Wireless, A11y, Pair, OemToggle, Register, HelperFailed, A11yFailed, Done }
/// <summary>
/// Other sits last at 10, so any member added before it moves Other to a new number.
/// </summary>
public enum SessionEndReason { User, Idle, Privacy, LowDisk, Update, Shutdown, Policy, Error, Topology, CaptureLost, Other }
public enum SessionStartFailure { CaptureFailed, TopologyUnsupported }
public enum TimingQuality { Authoritative, Degraded }
/// <summary>
/// CpuV1 is 0 here and in CaptureBackend, but GpuV2 (1) and Mixed (2) have no counterpart there, so
/// converting between the two by number only lines up for 0.
/// </summary>
public enum RecordingCore { CpuV1, GpuV2, Mixed }
public enum UploadReaction { PresignRefresh, DigestRehash, ObjectExists, UploadGone, HealMissingObject, HealSizeMismatch, HealHashMismatch, HealEscalated, PartsResumed }
public enum RepairOutcome { Succeeded, Failed }
public enum AlreadyUploadedOutcome { Verified, TrustingDelete, Collision }
public enum DeleteCause { BacklogPurged, QuarantineExpired, CorruptManifestExpired, OrphanExpired, DebrisExpired, AlreadyUploadedCollision, RecordingPaused }
public enum EncoderKind { Software, Hardware, Mixed }
/// <summary>
/// Screencapturekit is 2 here but 1 in CaptureBackend, so casting one enum to the other by value
/// does not carry this member across.
/// </summary>
public enum CaptureSource { Dxgi, Wgc, Screencapturekit, Mixed }
public enum CaptureBackend { CpuV1, Screencapturekit }
public enum CaptureRecoveryLabel { Attempt1, Attempt23, Attempt4Plus }
public enum CaptureDenialClass { LockScreen, SecureDesktop, Other }
public enum CaptureStartFailReason { PermissionDenied, LockScreen, BackendUnavailable, DisplayChange, Other }
public enum EncoderStallLabel { Ge250ms, Ge1000ms }
public enum ResumeRefusal { PrivacyStillActive, UserIdle, SuspendLatch, SystemInactive, SuspendFence, SessionNotInteractive, LockShellUnresolved, SegmentActive }
public enum SegmentDisposition { Complete, Suspect }
/// <summary>
/// Legacy is last, at 12, and EncodeFailed, at 0, is what an unset QuarantineReason reads as.
/// </summary>
public enum QuarantineReason { EncodeFailed, ZeroFrames, FileMissing, ContainerInvalid, FinalizeTimeout, ManifestWriteFailed, NoDisplays, DurationZero, SidecarInvalid, TimestampUnresolved, RecoveryFailed, HealEscalated, Legacy }
public enum SeatStatus { Ok, InvalidCode, NotFound, CodeExpired, RecoveryTokenRequired, SecretConflict, NoHardwareUuid, Other }
public enum AppExitReason { Crash, NativeCrash, Anr, InitFailure, LowMemory, ExcessiveResource, Signaled, UserRequested, UserStopped, PackageUpdated, PackageStateChange, PermissionChange, DependencyDied, Freezer, ExitSelf, Other }

public enum CrashKind { UnhandledException, NativeSignal, WerDump, Metrickit, Hang }
public enum CrashStackSource { Ips, Handler, Metrickit }
public enum ShutdownEvidence { OsShutdown, UnexpectedPower, None }

public enum ContentionMatch { FileName, ProductName, OriginalFilename, InternalName, FileDescription, CompanyName, Signer, Executable, BundleId, TeamId, SigningId }
public enum ContentionEnd { Cleared, RecordingOff, SignedOut, ListChanged }

public enum Endpoint { Auth, Api, Updates, Storage }
/// <summary>
/// Unknown is 14, not 0, so default(ErrorKind) is Network rather than Unknown.
/// </summary>
public enum ErrorKind { Network, Timeout, Http4xx, Http5xx, Tls, Disk, Auth, Blocked, UpdateRequired, Cancelled, PresignRejected, DigestMismatch, UploadGone, IntegrityHeal, Unknown }
public enum UploadPhase { Request, Put, MultipartPart, MultipartComplete, Complete, Local }
public enum UploadFailReason { Network, Http4xx, Http5xx, Disk, PresignRejected, DigestMismatch, UploadGone, IntegrityHeal, Other }

public enum FateOrigin { Seal, LaunchRecovery, Discovery, Upload }
/// <summary>
/// With a single member, BlockedStart is both the only named value and the default.
/// </summary>
public enum DiskAction { BlockedStart }
public enum ClockJumpSource { Detector, WakeRelatch }
public enum ParkEnd { Resumed, SessionEnded }

/// <summary>
/// Members mirror Gate in name and order.
/// </summary>
public enum TelemetryLevel { Required, Standard, Verbose }

/// <summary>
/// Other is 6; casting an int outside 0 to 6 still yields a StandbyBucket, just one with no member
/// name, and its ToString then prints the number instead.
/// </summary>
public enum StandbyBucket { Exempted, Active, WorkingSet, Frequent, Rare, Restricted, Other }

public enum AudioState { On, Failed, Interrupted, Off }

public enum BanScope { Account, Device }
public enum BanNoticeSource { Launch, Sync, Upload }

public enum HelperInputPriority { UrgentDisplay, Refused }
public enum InputNonFiniteLabel { Move, Drag, Click, Scroll, MouseLocation }
public enum UiaProbeEvent { Ready, Lost, SpawnFailed, StoodDown, AppSuppressed, CrashDetected }

public enum DeviceKeyRung { PlatformEcdsaP256, PlatformRsa2048, SoftwareEcdsaP256 }
public enum DeviceKeyRecoveryOutcome { Reopened, StandIn, Failed }

public enum UpdateCacheRepairLabel { MovedAside, Failed }

public enum DnsEvent { Degraded, Recovered, Exhausted }
public enum ContainedExceptionSource { Dispatcher, Winforms, UnobservedTask }

public enum AxHelperEvent { Spawned, Died, SpawnFailed, StoodDown, Deadline, TrustLost }

// Windows A11y row registry. Text is never part of this vocabulary.
public enum AxRecordKind
{
    /// <summary>
    /// Header is 0 and so is also the default row kind.
    /// </summary>
    Header,
    Key,
    Walk,
    Note,
    Act,
    Focus,
    Health,
    Dark,
    Seal,
    Gap,
    Census,
    /// <summary>
    /// Px is last, at 11.
    /// </summary>
    Px
}

/// <summary>
/// default(AxActStatus) is Ok, at 0.
/// </summary>
public enum AxActStatus { Ok, Refined, Late, Timeout, PidMismatch, Dark, Unmatched, Inserted }
public enum AxDarkReason { NoChildren, NotTrusted, Excluded, Suppressed, Hostile, HelperDead, Hung, Elevated, SecureDesktop, OwnProcess }
/// <summary>
/// Budget is last, at 7.
/// </summary>
public enum AxPartialReason { Time, Interaction, MaxNodes, MaxDepth, MaxChildren, Timeout, WindowChange, Budget }
