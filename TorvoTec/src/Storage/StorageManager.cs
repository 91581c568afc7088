using System.Text.Json;

namespace TorvoTec.Storage;

/// <summary>
/// Owns the on-disk layout under the roaming app data folder: session folders, free-space and usage
/// figures, and the per-session marker that flags an interrupted recording.
/// </summary>
public class StorageManager
{
    private static readonly string RootPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppConfig.LocalDataFolderName,
        ".data"
    );

    internal const string ActiveSessionMarkerFileName = ".active-session.json";
    private static int _diskProbeFailureLogged;

    /// <summary>
    /// Creates the root on first use and hides its parent folder; later calls return the path
    /// without touching attributes again.
    /// </summary>
    public string RecordingsDirectory()
    {
        if (!Directory.Exists(RootPath))
        {
            Directory.CreateDirectory(RootPath);
            var parent = Path.GetDirectoryName(RootPath)!;
            File.SetAttributes(parent, File.GetAttributes(parent) | FileAttributes.Hidden);
        }
        return RootPath;
    }

    public string CreateSessionDirectory()
    {
        const int attempts = 3;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // Names have one-second resolution, so two sessions started within the same second
            // collide and need the retry below.
            var name = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var candidate = Path.Combine(RecordingsDirectory(), name);
            if (!Directory.Exists(candidate))
            {
                Directory.CreateDirectory(candidate);
                return candidate;
            }

            // 直近のセッションフォルダと衝突（時計が戻った等）したら、秒境界まで
            // 待ってからリトライして一意な名前を取り直す。
            if (attempt < attempts - 1)
            {
                // Sleeps past the next second boundary; at 300 ms into a second this waits 800 ms,
                // landing about 100 ms into the next second.
                Thread.Sleep(1100 - DateTime.Now.Millisecond);
            }
        }

        // Three attempts span roughly two seconds, so repeated collisions mean the clock is going
        // backwards or folders already exist ahead of it.
        throw new IOException("Session directory name collided repeatedly (clock step?).");
    }

    public long AvailableDiskSpaceBytes()
    {
        var target = RootPath;
        // Walks up to the nearest existing ancestor so the query still works before the root
        // folder has been created.
        while (!string.IsNullOrEmpty(target) && !Directory.Exists(target))
        {
            target = Path.GetDirectoryName(target);
        }
        try
        {
            if (!string.IsNullOrEmpty(target) && GetDiskFreeSpaceExW(target, out var free, out _, out _))
            {
                // Clamps the unsigned byte count so a value above long.MaxValue cannot wrap negative.
                return free > (ulong)long.MaxValue ? long.MaxValue : (long)free;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No kernel32 export here: the drive query below answers instead.
        }
        try
        {
            var info = new DriveInfo(Path.GetPathRoot(RootPath)!);
            return info.AvailableFreeSpace;
        }
        catch (Exception ex)
        {
            // 取得失敗は Unlimited（＝保存を止めない）という契約だが、
            // 黙って握り潰すとディスク満杯を見落とすのでログに残す。
            if (Interlocked.Exchange(ref _diskProbeFailureLogged, 1) == 0)
            {
                IxvetoLog.SystemEvent(
                    $"disk free-space probe failed drive={Path.GetPathRoot(RootPath)} " +
                    $"type={ex.GetType().Name}: {ex.Message}; treating as unlimited");
            }
            // Callers treat long.MaxValue as unlimited, so recording is never stopped by a failed
            // probe.
            return long.MaxValue;
        }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool GetDiskFreeSpaceExW(
        string lpDirectoryName,
        out ulong lpFreeBytesAvailableToCaller,
        out ulong lpTotalNumberOfBytes,
        out ulong lpTotalNumberOfFreeBytes);

    public long TotalDiskUsage()
    {
        var dir = RecordingsDirectory();
        if (!Directory.Exists(dir)) return 0L;
        // Counts every file under every session, including marker files, and throws if a file
        // vanishes during enumeration.
        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Sum(f => new FileInfo(f).Length);
    }

    public IEnumerable<string> EnumerateSessionDirectories() =>
        Directory.EnumerateDirectories(RecordingsDirectory());

    /// <summary>
    /// Overwrites the marker each time, so it always reflects the latest segment index written.
    /// </summary>
    public void MarkSessionActive(string sessionDir, int segmentIndex)
    {
        var marker = new ActiveSessionMarker
        {
            SegmentIndex = segmentIndex,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        var json = JsonSerializer.Serialize(marker);
        File.WriteAllText(Path.Combine(sessionDir, ActiveSessionMarkerFileName), json);
    }

    public void ClearSessionActive(string sessionDir)
    {
        var path = Path.Combine(sessionDir, ActiveSessionMarkerFileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Returns null when there is no marker or it cannot be parsed, so a corrupt marker is logged
    /// but the session is not reported as interrupted.
    /// </summary>
    public static InterruptedSessionInfo? TryReadActiveSessionMarker(string sessionDir)
    {
        var path = Path.Combine(sessionDir, ActiveSessionMarkerFileName);
        if (!File.Exists(path)) return null;

        try
        {
            var json = File.ReadAllText(path);
            var marker = JsonSerializer.Deserialize<ActiveSessionMarker>(json);
            return marker is null ? null : new InterruptedSessionInfo(sessionDir, marker.SegmentIndex, marker.UpdatedAtUtc);
        }
        catch (Exception ex)
        {
            IxvetoLog.Recording($"StorageManager: invalid active session marker session={Path.GetFileName(sessionDir)} error={ex.Message}");
            return null;
        }
    }

    private sealed class ActiveSessionMarker
    {
        public int SegmentIndex { get; set; }
        public DateTimeOffset UpdatedAtUtc { get; set; }
    }

    public readonly record struct InterruptedSessionInfo(
        string SessionDir,
        int SegmentIndex,
        DateTimeOffset UpdatedAtUtc);
}
