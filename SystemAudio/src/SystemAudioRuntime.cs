namespace SystemAudio;

/// <summary>
/// Process-wide wiring, configured once at entry startup: the entry reads its environment seams
/// and passes the settings, the log sinks and the callbacks to the audio library.
/// <see cref="Current"/> throws until <see cref="Configure"/> has run.
/// </summary>
public static class SystemAudioRuntime
{
    /// <summary>
    /// Each field is written once by Configure and read without a lock; volatile makes the written
    /// references visible to other threads.
    /// </summary>
    private static volatile SystemAudioSettings? _settings;
    private static volatile SystemAudioLogSink? _capture;
    private static volatile SystemAudioLogSink? _local;
    private static volatile Action? _writerLeaked;
    private static volatile Action? _latched;

    /// <summary>
    /// Throws rather than returning null so use before Configure fails loudly. IsConfigured below
    /// offers a non-throwing check.
    /// </summary>
    internal static SystemAudioSettings Current => _settings ?? throw new InvalidOperationException(ConfigureFirst);

    internal static bool IsConfigured => _settings is not null;

    internal static SystemAudioLogSink? CaptureSink => _capture;

    internal static SystemAudioLogSink? LocalSink => _local;

    internal static Action? WriterLeaked => _writerLeaked;

    internal static Action? Latched => _latched;

    private const string ConfigureFirst = "SystemAudioRuntime.Configure must run before the system audio module is used";

    public static void Configure(
        SystemAudioSettings settings,
        SystemAudioLogSink capture,
        SystemAudioLogSink local,
        Action writerLeaked,
        Action latched)
    {
        // All arguments are checked before any field is assigned, so a null argument leaves a
        // previous configuration fully intact.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(writerLeaked);
        ArgumentNullException.ThrowIfNull(latched);
        // The fields are assigned one after another without a lock, so a concurrent reader can see
        // settings already set while the sinks are still the old ones.
        _settings = settings;
        _capture = capture;
        _local = local;
        _writerLeaked = writerLeaked;
        _latched = latched;
        // Applying the env seam here lets the first preview reflect it without changing the
        // per-open snapshot model — opens still re-read through SnapshotForOpen.
        SystemAudioPolicy.ApplyEnvironment(settings.EnvironmentOverrideRaw);
    }
}
