using System.Net.Http;
using ClientTelemetry;
using TorvoTec.RecorderCore.Segments;

namespace TorvoTec;

/// <summary>
/// The one translation from an exception, platform enum or URL into the
/// platform-agnostic vocabulary of <see cref="ClientTelemetry"/>.
/// There is one mapping per enum and no raw casts, so the app's own numbers never
/// leak into a vocabulary it does not share.
/// </summary>
internal static class TelemetryMap
{
    /// <summary>The <c>failure_reason</c> an <c>upload_failed</c> was bucketed under.</summary>
    public static UploadFailReason UploadFailReasonFor(ErrorKind kind) => kind switch
    {
        ErrorKind.Network or ErrorKind.DnsFailure or ErrorKind.BatchDeferred => UploadFailReason.Network,
        ErrorKind.AuthDenied or ErrorKind.RlsDenied or ErrorKind.TokenMissing or ErrorKind.Forbidden => UploadFailReason.Auth,
        ErrorKind.Timeout => UploadFailReason.Timeout,
        ErrorKind.HttpRejected => UploadFailReason.Server,
        ErrorKind.Malformed => UploadFailReason.Protocol,
        ErrorKind.RateLimited => UploadFailReason.RateLimit,
        ErrorKind.PayloadTooLarge => UploadFailReason.PayloadTooLarge,
        ErrorKind.Tls => UploadFailReason.Tls,
        ErrorKind.Unknown => UploadFailReason.Unknown,
        _ => UploadFailReason.Unknown,
    };

    /// <summary>Why creation could not proceed, taken from the API failure.</summary>
    public static BlockReason BlockReasonFor(Exception ex)
    {
        if (ex is Auth.APIClientException api)
        {
            // These are checked in order, so an exception that sets several flags takes the first
            // match. UpdateRequired wins over SessionExpired, and SessionExpired wins over
            // DeviceBlocked.
            if (api.IsUpdateRequired) return BlockReason.UpdateRequired;
            if (api.IsSessionExpired) return BlockReason.Auth;
            if (api.IsDeviceOrProfileBlocked) return BlockReason.DeviceBanned;
        }
        return BlockReason.Unknown;
    }

    /// <summary>The live HTTP status behind a failed call, or null when there is none.</summary>
    public static long? HttpStatusOf(Exception ex) => ex switch
    {
        Auth.APIClientException api => api.StatusCode,
        HttpRequestException { StatusCode: { } status } => (int)status,
        _ => null,
    };

    /// <summary>
    /// Why sign-in failed, from the HTTP status the auth client carries or the
    /// type of the underlying exception.
    /// </summary>
    public static AuthFailureReason AuthFailureReasonFor(Exception ex)
    {
        if (ex is Auth.APIClientException api)
        {
            // 408 is a request timeout, so it is grouped with network failures rather than server
            // ones. 429 is grouped with server errors.
            return api.StatusCode switch
            {
                401 => AuthFailureReason.Revoked,
                // A 400 or 403 on the auth endpoints is a malformed or refused code or grant.
                400 or 403 => AuthFailureReason.Invalid,
                408 => AuthFailureReason.Network,
                429 or >= 500 => AuthFailureReason.ServerError,
                _ => AuthFailureReason.Unknown,
            };
        }
        // HttpRequestException covers DNS failures and refused or reset connections;
        // TaskCanceledException is how a timeout surfaces.
        return ex is HttpRequestException or TaskCanceledException
            ? AuthFailureReason.Network
            : AuthFailureReason.ServerError;
    }

    /// <summary>How a session ended, from the reason string the state machine records.</summary>
    public static SessionEndReason SessionEndReasonFor(string? endReason) => endReason switch
    {
        // A user stop and the local "not expected" guard are the same intent:
        // the recording was not meant to be running.
        "user_stop" or "recording_not_expected" => SessionEndReason.User,
        // Every automatic stop (idle, sleep, lock, logoff, RDP) is one decision
        // the client makes: the machine is no longer in a recordable state.
        "idle" or "system_sleep" or "screen_lock" or "session_logoff"
            or "session_disconnect" => SessionEndReason.Idle,
        "privacy_mask" => SessionEndReason.Privacy,
        "low_disk" => SessionEndReason.LowDisk,
        "force_update" => SessionEndReason.Update,
        "app_quit" => SessionEndReason.Shutdown,
        // Recording stopped because credentials or the synced config were not
        // trusted. "auth" is a prefix family (see below), so an unforeseen
        // auth code lands there rather than in Unknown.
        "desktop_sync_access_denied" or "recording_paused"
            => SessionEndReason.Policy,
        "capture_access_denied" => SessionEndReason.CaptureLost,
        "capture_failure" => SessionEndReason.CaptureLost,
        // A topology change and an unsupported topology are one condition
        // viewed from its two sides: display geometry the capture could not use.
        "topology_change" or "unsupported_display_topology"
            => SessionEndReason.Topology,
        _ when endReason?.StartsWith("auth", StringComparison.Ordinal) == true
            => SessionEndReason.Policy,
        // null or a code this build does not know yet.
        _ => SessionEndReason.Unknown,
    };

    /// <summary>Splits capture access denials by the HResult the failure carries.</summary>
    public static CaptureDenialClass DenialClassFor(Exception ex)
    {
        // The two known codes are split out, and any other HResult, including none, falls to
        // OtherDenial.
        var hResult = Capture.CaptureAccessDeniedClassifier.LoggableHResult(ex);
        return hResult switch
        {
            // E_ACCESSDENIED
            unchecked((int)0x80070005) => CaptureDenialClass.AccessDenied,
            // DXGI_ERROR_ACCESS_DENIED
            unchecked((int)0x887A002B) => CaptureDenialClass.SecondaryWindowAppCaptureDenied,
            _ => CaptureDenialClass.Other,
        };
    }

    /// <summary>Which of ixveto's own origins a URL belongs to — receipt metadata only, never content.</summary>
    public static Endpoint EndpointFor(string host)
    {
        // An exact host match is tried first, so the ingest host is never caught by the substring
        // checks below.
        if (host.Equals(AppConfig.TelemetryIngestUrl.Host, StringComparison.OrdinalIgnoreCase))
        {
            return Endpoint.Ingest;
        }
        // These are substring tests checked in order. A host that contains both "auth." and "s3"
        // is classed as Auth.
        if (host.Contains("auth.", StringComparison.OrdinalIgnoreCase) ||
            host.Contains("supabase", StringComparison.OrdinalIgnoreCase))
        {
            return Endpoint.Auth;
        }
        if (host.Contains("updates", StringComparison.OrdinalIgnoreCase))
        {
            return Endpoint.Updates;
        }
        // "s3" matches anywhere in the host, so any host containing those two letters counts as
        // Storage.
        if (host.Contains("amazonaws", StringComparison.OrdinalIgnoreCase) ||
            host.Contains("s3", StringComparison.OrdinalIgnoreCase))
        {
            return Endpoint.Storage;
        }
        // An unrecognised host still gets a value rather than disappearing.
        return Endpoint.Ingest;
    }

    /// <summary>
    /// The level an answer names, or null for one this build does not know.
    /// A value nobody set must never mint a level.
    /// </summary>
    public static TelemetryLevel? TelemetryLevelFor(string? level) => level switch
    {
        "required" => TelemetryLevel.Required,
        "standard" => TelemetryLevel.Standard,
        "verbose" => TelemetryLevel.Verbose,
        _ => null,
    };

    /// <summary>The coarse bucket for a recovery attempt number.</summary>
    public static CaptureRecoveryLabel RecoveryAttemptBucket(int attempt) => attempt switch
    {
        <= 1 => CaptureRecoveryLabel.Attempt1,
        <= 3 => CaptureRecoveryLabel.Attempt23,
        _ => CaptureRecoveryLabel.Attempt4Plus,
    };

    /// <summary>
    /// Maps the app's auth states onto <see cref="AuthState"/>. A banned device,
    /// a banned user and a device linked to another user are all recorded as a
    /// device that cannot be used.
    /// </summary>
    public static AuthState AuthStateFor(Auth.AuthState state) => state switch
    {
        Auth.AuthState.SignedOut => AuthState.SignedOut,
        Auth.AuthState.Restoring => AuthState.Restoring,
        Auth.AuthState.SigningIn => AuthState.SigningIn,
        Auth.AuthState.SignedIn => AuthState.SignedIn,
        Auth.AuthState.DeviceBanned or Auth.AuthState.UserBanned
            or Auth.AuthState.DeviceLinkedToOtherUser => AuthState.Blocked,
        _ => throw new System.Diagnostics.UnreachableException(),
    };

    /// <summary>Audio capture state from the recorder's string vocabulary.</summary>
    public static AudioState AudioStateFor(string state) => state switch
    {
        "on" => AudioState.On,
        "failed" => AudioState.Failed,
        "interrupted" => AudioState.Interrupted,
        _ => AudioState.Off, // Off, Disabled and anything unforeseen
    };

    /// <summary>Which recording core produced this recording, or null when no manifest says.</summary>
    public static RecordingCore? RecordingCoreFor(IReadOnlyList<SegmentDisplayManifest> displays) =>
        Agreed(displays, static d => EncoderFactsOf(d.EncoderBackend)?.Core, RecordingCore.Mixed);

    /// <summary>Which encoder implementation produced this recording, or null when no manifest says.</summary>
    public static EncoderKind? EncoderKindFor(IReadOnlyList<SegmentDisplayManifest> displays) =>
        Agreed(displays, static d => EncoderFactsOf(d.EncoderBackend)?.Encoder, EncoderKind.Mixed);

    /// <summary>The backend that captured this recording, or null when no manifest says.</summary>
    public static CaptureSource? CaptureSourceFor(IReadOnlyList<SegmentDisplayManifest> displays) =>
        Agreed(displays, static d => d.Backend switch
        {
            RecorderCore.Capture.CaptureBackendKind.WindowsGraphicsCapture => CaptureSource.Wgc,
            RecorderCore.Capture.CaptureBackendKind.DesktopDuplication => CaptureSource.Dxgi,
            _ => null,
        }, CaptureSource.Mixed);

    // Core and encoder are one claim about one implementation, read together
    // from the manifest's encoder backend. An unlisted value gives null.
    private static (RecordingCore Core, EncoderKind Encoder)? EncoderFactsOf(string encoderBackend) => encoderBackend switch
    {
        "mf_h264_software_cpu_memory" => (RecordingCore.CpuV1, EncoderKind.Software),
        "mf_h264_hardware_d3d11_texture" => (RecordingCore.GpuV2, EncoderKind.Hardware),
        _ => null,
    };

    // Combines one fact across a recording's manifests. One agreed value is
    // returned as is, no value gives null, and a disagreement gives Mixed.
    private static T? Agreed<T>(
        IReadOnlyList<SegmentDisplayManifest> displays,
        Func<SegmentDisplayManifest, T?> fact,
        T mixed)
        where T : struct, Enum
    {
        T? chosen = null;
        foreach (var display in displays)
        {
            // A manifest with no known value is skipped and does not count as a disagreement. For
            // example, [Hw, unknown, Hw] gives Hw.
            if (fact(display) is not { } v)
            {
                continue;
            }
            // A repeat of the chosen value changes nothing. The first different value after one
            // has been chosen ends the scan with mixed, for example [Sw, Hw] gives Mixed.
            if (!Nullable.Equals(chosen, v))
            {
                if (chosen is not null)
                {
                    return mixed;
                }
                chosen = v;
            }
        }
        // This is null when the list is empty or no manifest yields a value.
        return chosen;
    }
}
