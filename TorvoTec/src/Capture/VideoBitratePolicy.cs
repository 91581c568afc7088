/*
 * Decides the video bitrate settings for recorder capture by combining a stored, sanitized policy
 * with optional environment-variable overrides that are read on every Snapshot call. Apply
 * validates and clamps an incoming DesktopVideoPolicy, replaces the shared volatile policy, and
 * logs only when the applied description changes; Clear drops the policy. Snapshot reads the
 * policy once and layers any env values over it, or over fixed env base values when no policy is
 * stored. It then clamps the result and returns null when neither source is present.
 */
using System.Globalization;
using TorvoTec.Sync;

namespace TorvoTec.Capture;

/// <summary>
/// Built only by Snapshot, so bpps lies within 0.5–10, min and max within 4–30 Mbps, and min never
/// exceeds max.
/// </summary>
public sealed record VideoBitrateSnapshot(
    double BitsPerPixelPerSecond,
    double MinMbps,
    double MaxMbps,
    string Source);

/// <summary>
/// The one video-bitrate decision point for recorder capture. The snapshot
/// packet can supply server Desktop policy through Apply. Env vars are
/// staging seams that override any policy without touching call sites.
/// </summary>
public static class VideoBitratePolicy
{
    public const string EnvBppsName = "IXVETO_VIDEO_BPPS";
    public const string EnvMinMbpsName = "IXVETO_VIDEO_MIN_MBPS";
    public const string EnvMaxMbpsName = "IXVETO_VIDEO_MAX_MBPS";

    public const string SourceEnv = "env";
    public const string SourceAppOverride = "app_override";
    public const string SourceGlobalDefault = "global_default";
    public const string SourceFallback = "fallback";

    private const double BppsMin = 0.5;
    private const double BppsMax = 10.0;
    private const double MbpsFloor = 4.0;
    private const double MbpsCeiling = 30.0;
    /// <summary>
    /// Used only when an env override exists but no policy is stored; for example, setting only
    /// IXVETO_VIDEO_MAX_MBPS=20 yields bpps 10, min 10, max 20.
    /// </summary>
    private const double EnvBaseBpps = 10.0;
    private const double EnvBaseMinMbps = 10.0;
    private const double EnvBaseMaxMbps = 24.0;

    /// <summary>
    /// Replaceable so tests can inject values; ResetForTest restores the real environment lookup.
    /// </summary>
    internal static Func<string, string?> EnvironmentReader { get; set; } =
        Environment.GetEnvironmentVariable;

    /// <summary>
    /// Snapshot copies this into a local once, so a single call never mixes fields from two
    /// different policies.
    /// </summary>
    private static volatile PolicyState? _policy;
    private static volatile string? _lastAppliedDescription = "absent";
    /// <summary>
    /// These 0/1 flags are flipped with Interlocked.Exchange so that only the first caller to see
    /// bad input writes a log line.
    /// </summary>
    private static int _invalidPolicyLogged;
    private static int _invalidEnvLogged;

    public static void Apply(DesktopVideoPolicy? video, string? source)
    {
        // A null or invalid video leaves this null, so Apply then also discards any previously
        // stored policy.
        PolicyState? policy = null;
        if (video is not null)
        {
            if (TrySanitize(video, out var clean))
            {
                policy = new PolicyState(clean, NormalizeSource(source));
                // Re-arms the warning so that a later invalid policy is logged again.
                Interlocked.Exchange(ref _invalidPolicyLogged, 0);
            }
            else if (Interlocked.Exchange(ref _invalidPolicyLogged, 1) == 0)
            {
                IxvetoLog.Capture(
                    "video bitrate policy invalid; using compiled-in fallback " +
                    $"bpps={video.BitsPerPixelPerSecond?.ToString() ?? "-"} " +
                    $"min={video.MinMbps?.ToString() ?? "-"} " +
                    $"max={video.MaxMbps?.ToString() ?? "-"}");
            }
        }

        _policy = policy;
        var description = policy is null
            ? "absent"
            : $"bpps={policy.Video.BitsPerPixelPerSecond} min={policy.Video.MinMbps} max={policy.Video.MaxMbps} source={policy.Source}";
        // Reapplying an identical policy, or repeatedly applying nothing, produces no further log
        // lines.
        if (!string.Equals(_lastAppliedDescription, description, StringComparison.Ordinal))
        {
            _lastAppliedDescription = description;
            IxvetoLog.Capture($"video bitrate policy applied {description}");
        }
    }

    public static void Clear(string reason)
    {
        // Returns early so that clearing an already empty policy stays silent.
        if (_policy is null) return;
        _policy = null;
        _lastAppliedDescription = "absent";
        IxvetoLog.Capture($"video bitrate policy cleared reason={reason}");
    }

    public static VideoBitrateSnapshot? Snapshot()
    {
        var policy = _policy;
        var envBpps = ReadEnvDouble(EnvBppsName);
        var envMin = ReadEnvDouble(EnvMinMbpsName);
        var envMax = ReadEnvDouble(EnvMaxMbpsName);
        var anyEnv = envBpps.HasValue || envMin.HasValue || envMax.HasValue;
        if (policy is null && !anyEnv) return null;

        var baseBpps = policy?.Video.BitsPerPixelPerSecond ?? EnvBaseBpps;
        var baseMin = policy?.Video.MinMbps ?? EnvBaseMinMbps;
        var baseMax = policy?.Video.MaxMbps ?? EnvBaseMaxMbps;
        var bpps = Math.Clamp(envBpps ?? baseBpps, BppsMin, BppsMax);
        var min = Math.Clamp(envMin ?? baseMin, MbpsFloor, MbpsCeiling);
        var max = Math.Clamp(envMax ?? baseMax, MbpsFloor, MbpsCeiling);
        // A crossed range is narrowed here rather than rejected; for example, env min 20 with
        // policy max 12 gives min 12 and max 12.
        if (min > max) min = max;
        // Any single parsed env var labels the whole snapshot "env", even when the other values
        // came from the policy.
        var source = anyEnv ? SourceEnv : policy!.Source;
        return new VideoBitrateSnapshot(bpps, min, max, source);
    }

    private static bool TrySanitize(
        DesktopVideoPolicy video,
        out DesktopVideoPolicy clean)
    {
        // Assigned first because the out parameter must be set on every return path.
        clean = video;
        if (!video.BitsPerPixelPerSecond.HasValue ||
            !video.MinMbps.HasValue ||
            !video.MaxMbps.HasValue ||
            !double.IsFinite(video.BitsPerPixelPerSecond.Value) ||
            !double.IsFinite(video.MinMbps.Value) ||
            !double.IsFinite(video.MaxMbps.Value))
        {
            return false;
        }

        var bpps = Math.Clamp(video.BitsPerPixelPerSecond.Value, BppsMin, BppsMax);
        var min = Math.Clamp(video.MinMbps.Value, MbpsFloor, MbpsCeiling);
        var max = Math.Clamp(video.MaxMbps.Value, MbpsFloor, MbpsCeiling);
        // This check runs after clamping: min 25 with max 8 is rejected, while min 40 with max 35
        // both clamp to 30 and are accepted.
        if (min > max)
        {
            return false;
        }

        clean = new DesktopVideoPolicy
        {
            BitsPerPixelPerSecond = bpps,
            MinMbps = min,
            MaxMbps = max,
        };
        return true;
    }

    /// <summary>
    /// A null or unrecognized source string becomes the global default.
    /// </summary>
    private static string NormalizeSource(string? source) => source switch
    {
        SourceAppOverride => SourceAppOverride,
        SourceGlobalDefault => SourceGlobalDefault,
        _ => SourceGlobalDefault,
    };

    private static double? ReadEnvDouble(string name)
    {
        var raw = EnvironmentReader(name);
        // Blank values count as unset and are not logged.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Parsing uses the invariant culture, so "2.5" reads the same under every locale; NaN and
        // infinities are rejected.
        if (double.TryParse(
                raw.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value) && double.IsFinite(value))
        {
            return value;
        }
        // Only ResetForTest clears this flag, so only the first unparseable env value is logged.
        if (Interlocked.Exchange(ref _invalidEnvLogged, 1) == 0)
        {
            IxvetoLog.Capture($"video bitrate env seam unparseable; ignoring {name}={raw}");
        }
        return null;
    }

    /// <summary>
    /// Returns every static field and the environment reader to their initial values.
    /// </summary>
    internal static void ResetForTest()
    {
        _policy = null;
        _lastAppliedDescription = "absent";
        _invalidPolicyLogged = 0;
        _invalidEnvLogged = 0;
        EnvironmentReader = Environment.GetEnvironmentVariable;
    }

    private sealed record PolicyState(DesktopVideoPolicy Video, string Source);
}
