using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTec.Auth;

namespace TorvoTec.Settings;

/// <summary>
/// User preferences persisted as JSON; a single shared instance lives in Current.
/// </summary>
public class UserSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName,
        "settings.json"
    );

    [JsonPropertyName("recordingEnabled")]
    public bool RecordingEnabled { get; set; } = true;

    [JsonPropertyName("onboardingCompleted")]
    public bool OnboardingCompleted { get; set; }

    [JsonPropertyName("launchAtStartup")]
    public bool LaunchAtStartup { get; set; } = true;

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "light";

    [JsonPropertyName("dismissedNoticeIds")]
    public string[] DismissedNoticeIds { get => Volatile.Read(ref _dismissedNoticeIds); set => Volatile.Write(ref _dismissedNoticeIds, value ?? Array.Empty<string>()); }
    // atomic read-modify-writeで同期更新する。DismissedNoticeIdsはgetter/setterそれぞれが
    // 原子的なだけでプロパティ全体ではLOSTアップデートが起きるため、呼出側で配列を取って
    // 自分で書き戻すのではなく、このヘルパーを経由させる。
    private string[] _dismissedNoticeIds = Array.Empty<string>();
    /// <summary>
    /// Lock-free append that retries when another thread swapped the array between the read and the
    /// exchange; adding an id already present returns the array unchanged.
    /// </summary>
    public string[] AddDismissedNotice(string id)
    {
        while (true)
        {
            var cur = Volatile.Read(ref _dismissedNoticeIds);
            if (Array.IndexOf(cur, id) >= 0) return cur;
            var next = new string[cur.Length + 1];
            Array.Copy(cur, next, cur.Length);
            next[cur.Length] = id;
            if (Interlocked.CompareExchange(ref _dismissedNoticeIds, next, cur) == cur)
                return next;
        }
    }

    [JsonPropertyName("pendingConsents")]
    public PendingConsent[] PendingConsents { get => Volatile.Read(ref _pendingConsents); set => Volatile.Write(ref _pendingConsents, value ?? Array.Empty<PendingConsent>()); }
    private PendingConsent[] _pendingConsents = Array.Empty<PendingConsent>();
    public PendingConsent[] AddPendingConsents(IEnumerable<PendingConsent> entries)
    {
        while (true)
        {
            var cur = Volatile.Read(ref _pendingConsents);
            // Skips entries already stored and duplicates within the input; when nothing is new
            // the current array is returned and no swap happens.
            var next = cur.Concat(entries.Where(e => !cur.Contains(e))).Distinct().ToArray();
            if (next.Length == cur.Length) return cur;
            if (Interlocked.CompareExchange(ref _pendingConsents, next, cur) == cur)
                return next;
        }
    }
    public PendingConsent[] RemovePendingConsent(PendingConsent entry)
    {
        while (true)
        {
            var cur = Volatile.Read(ref _pendingConsents);
            // Removes every equal entry; an entry that is not present leaves the array unchanged.
            var next = cur.Where(e => e != entry).ToArray();
            if (next.Length == cur.Length) return cur;
            if (Interlocked.CompareExchange(ref _pendingConsents, next, cur) == cur)
                return next;
        }
    }

    public static UserSettings Current { get; private set; } = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static void Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // A null document falls back to defaults; a missing file keeps whatever Current
                // already holds.
                Current = JsonSerializer.Deserialize<UserSettings>(json, JsonOptions) ?? new();
            }
        }
        catch (Exception ex)
        {
            // Any read or parse failure replaces all settings with defaults, which clears the
            // onboarding flag and turns startup registration off until onboarding is redone.
            Current = new();
            IxvetoLog.App(
                $"UserSettings load failed; reverting to defaults (onboarding+recording flags reset) " +
                $"type={ex.GetType().Name} hr=0x{ex.HResult:X8}: {ex.Message}");
        }
    }

    private static readonly object SaveLock = new();

    public static void Save()
    {
        try
        {
            // 呼び出し元がすべてMainForm.UIへポストする構成なので、エクスポートや
            // アプリ終了と実際にディスクへ書く処理が別スレッドから走る可能性がある。
            // 同じpathに.tmpを共有して書くと衝突するのでロックで直列化する。
            lock (SaveLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                var json = JsonSerializer.Serialize(Current, JsonOptions);
                // The temp name includes the process id so another running instance does not write
                // the same temp file.
                var tmp = $"{SettingsPath}.{Environment.ProcessId}.tmp";
                File.WriteAllText(tmp, json);
                // Writing to a temp file then moving over the target means a crash mid-write never
                // leaves a truncated settings file.
                File.Move(tmp, SettingsPath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            IxvetoLog.App(
                $"UserSettings save failed type={ex.GetType().Name} hr=0x{ex.HResult:X8}: {ex.Message}");
        }
    }
}
