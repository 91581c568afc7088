namespace TorvoTec.RecorderCore;

/// <summary>
/// Resolves the RecorderCore capture implementation at each recording lifecycle.
/// Resolution order: <c>IXVETO_RECORDER_CORE</c> environment variable →
/// applied remote policy → <see cref="RecorderCoreKind.CpuV1"/>.
///
/// Unknown values conservatively fall back to cpu_v1.
/// </summary>
public static class RecorderCorePolicy
{
    public const string EnvVarName = "IXVETO_RECORDER_CORE";

    public const string CpuV1Name = "cpu_v1";
    public const string GpuV2Name = "gpu_v2";

    public const string SourceEnv = "env";
    public const string SourceUserOverride = "user_override";
    public const string SourceGlobalDefault = "global_default";
    public const string SourceFallback = "fallback";

    /// <summary>
    /// Written by ApplyPolicy and ClearPolicy and read by Resolve on any thread; volatile makes a
    /// newly applied policy visible to the next read without a lock.
    /// </summary>
    private static volatile PolicyState? _policy;

    /// <summary>
    /// Applies a resolved recorder-core policy. A null or unknown <paramref name="recorderCore"/>
    /// clears the explicit policy, returning resolution to the <c>cpu_v1</c> floor
    /// (unknown values never throw or half-apply).
    /// </summary>
    public static void ApplyPolicy(string? recorderCore, string source)
    {
        var trimmed = recorderCore?.Trim();
        if (string.Equals(trimmed, CpuV1Name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, GpuV2Name, StringComparison.OrdinalIgnoreCase))
        {
            // The null-forgiving operator is sound because the equality checks above only match
            // when trimmed is non-null.
            _policy = new PolicyState(Parse(trimmed!), NormalizeSource(source));
            return;
        }

        // Any value other than the two known names drops the whole policy, so a bad remote value
        // can never leave the previous engine in place.
        _policy = null;
    }

    /// <summary>
    /// Clears any previously applied policy, restoring the <c>cpu_v1</c> fallback floor.
    /// </summary>
    public static void ClearPolicy()
    {
        _policy = null;
    }

    public static RecorderCoreResolution Resolve()
    {
        // Environment variable — always wins, even over a fresh remote policy.
        var raw = EnvironmentReader(EnvVarName);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Any non-blank value wins, even an unknown one, which parses to cpu_v1; a value that
            // is only whitespace falls through to the policy.
            return new RecorderCoreResolution(Parse(raw!), SourceEnv);
        }

        // In-memory applied policy.
        if (_policy is { } policy)
        {
            return new RecorderCoreResolution(policy.Kind, policy.Source);
        }

        // cpu_v1 floor.
        return new RecorderCoreResolution(RecorderCoreKind.CpuV1, SourceFallback);
    }

    public static RecorderCoreKind Requested() => Resolve().Kind;

    public static RecorderCoreKind Parse(string? raw)
    {
        // Only gpu_v2 selects the GPU engine; null, blank or misspelled input all yield CpuV1, so
        // " GPU_V2 " → GpuV2 and "gpu" → CpuV1.
        return string.Equals(raw?.Trim(), GpuV2Name, StringComparison.OrdinalIgnoreCase)
            ? RecorderCoreKind.GpuV2
            : RecorderCoreKind.CpuV1;
    }

    public static string Name(RecorderCoreKind kind) => kind == RecorderCoreKind.GpuV2
        ? GpuV2Name
        : CpuV1Name;

    /// <summary>
    /// Only user_override is kept as given; every other string, including env or fallback, is
    /// recorded as global_default.
    /// </summary>
    private static string NormalizeSource(string source) => source switch
    {
        SourceUserOverride => SourceUserOverride,
        SourceGlobalDefault => SourceGlobalDefault,
        // Every non-recognized applied source ranks as global_default.
        _ => SourceGlobalDefault
    };

    internal static void ResetForTest()
    {
        _policy = null;
        // Restores the real reader so a test that substituted EnvironmentReader does not leak into
        // the tests after it.
        EnvironmentReader = Environment.GetEnvironmentVariable;
    }

    internal static Func<string, string?> EnvironmentReader { get; set; } =
        Environment.GetEnvironmentVariable ;

    private sealed record PolicyState(RecorderCoreKind Kind, string Source);
}
