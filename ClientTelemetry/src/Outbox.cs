/*
 * Stores sealed event batches as JSON files and hands them to workers one at a time. Seal writes a
 * temporary file, renames it into pending and trims the oldest batches past the limits. TakeOldest
 * renames the oldest file into inflight and parses it. Complete deletes a claimed file and Release
 * renames it back. Recover returns every inflight file to pending, so it should run while no claim
 * is live.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ClientTelemetry;

/// <summary>A claimed batch whose file is under `inflight`.</summary>
internal sealed record OutboxItem(Guid BatchId, string Path, byte[] EventsJson, int EventCount,
    string SealedBy);

/// <summary>
/// File-backed batch outbox (observability-spec.md section 8.4): `pending/` holds sealed
/// batches, `inflight/` batches a worker has claimed. Every state transition is one atomic
/// rename; an `inflight/` file is owned by exactly one worker or left there by a crash.
/// </summary>
internal sealed class Outbox
{
    /// <summary>
    /// EnforceQuota applies these two limits after every seal. MaxReadBytes separately treats any
    /// single batch over 2 MiB as corrupt when it is read.
    /// </summary>
    public const int MaxFiles = 10_000;
    public const long DefaultMaxBytes = 64L * 1024 * 1024;
    private const long MaxReadBytes = 2L * 1024 * 1024;

    private readonly string _pending;
    private readonly string _inflight;
    private readonly Action<string> _log;
    private readonly long _maxBytes;

    public Outbox(string root, Action<string> log, long maxBytes = DefaultMaxBytes)
    {
        _pending = Path.Combine(root, "pending");
        _inflight = Path.Combine(root, "inflight");
        _log = log;
        _maxBytes = maxBytes;
        Directory.CreateDirectory(_pending);
        Directory.CreateDirectory(_inflight);
    }

    public void Recover()
    {
        foreach (var f in SafeList(_inflight, "*.json"))
        {
            var back = Path.Combine(_pending, Path.GetFileName(f));
            // A file that cannot be moved back is deleted, and its batch is dropped.
            try { File.Move(f, back, true); }
            catch (Exception e) { _log?.Invoke("outbox recover failed: " + e.GetType().Name); TryDelete(f); }
        }
        // Leftover .tmp files are interrupted writes from Seal and are never listed as batches, so
        // they are only removed.
        foreach (var dir in new[] { _pending, _inflight })
            foreach (var tmp in SafeList(dir, "*.tmp"))
                TryDelete(tmp);
    }

    /// <summary>Seal: write, atomically rename into pending/, then enforce the quota.</summary>
    public int Seal(Guid batchId, DateTimeOffset now, long order, string appVersion, byte[] eventsJson)
    {
        var verTag = IsFileSafe(appVersion) ? appVersion + "-" : "";
        // Zero-padded widths make ordinal order follow time, then order. 13 + 1 + 12 + 1 = 27
        // characters come before the optional version tag, and the last 32 are the hex Guid; Read
        // relies on both positions.
        var name = $"{now.ToUnixTimeMilliseconds():D13}-{order:D12}-{verTag}{batchId:N}.json";
        var path = Path.Combine(_pending, name);
        var tmp = path + ".tmp";
        // Writing under .tmp and then renaming means a *.json listing never sees a half-written
        // batch.
        File.WriteAllBytes(tmp, eventsJson);
        File.Move(tmp, path, true);
        return EnforceQuota();
    }

    public bool HasPending => SafeList(_pending, "*.json").Length > 0;

    public int PendingCount => SafeList(_pending, "*.json").Length;

    /// <summary>Claim the oldest valid pending batch (rename into inflight/).</summary>
    public OutboxItem TakeOldest(out int corruptDeleted)
    {
        corruptDeleted = 0;
        foreach (var f in SafeList(_pending, "*.json").OrderBy(x => x, StringComparer.Ordinal))
        {
            var claimed = Path.Combine(_inflight, Path.GetFileName(f));
            var moved = false;
            try
            {
                File.Move(f, claimed, true);
                // Once moved is set, any later failure, including an IO error while reading,
                // reaches the catch and deletes the claimed batch as corrupt.
                moved = true;
                var item = Read(claimed);
                if (item is null)
                {
                    corruptDeleted++;
                    TryDelete(claimed);
                    continue;
                }
                return item;
            }
            catch (Exception e)
            {
                _log?.Invoke("outbox take failed: " + e.GetType().Name);
                // A failed rename means this worker does not own the file, so it is left alone.
                if (!moved)
                    continue;
                corruptDeleted++;
                TryDelete(claimed);
            }
        }
        return null;
    }

    public void Complete(OutboxItem item) => TryDelete(item.Path);

    public void Release(OutboxItem item)
    {
        var back = Path.Combine(_pending, Path.GetFileName(item.Path));
        // Returning it under the same name keeps its place in the ordering, so the next TakeOldest
        // picks it again before newer batches. If the rename fails, the batch is deleted.
        try { File.Move(item.Path, back, true); }
        catch (Exception e)
        {
            _log?.Invoke("outbox release failed: " + e.GetType().Name);
            TryDelete(item.Path);
        }
    }

    private static OutboxItem Read(string path)
    {
        var info = new FileInfo(path);
        // Empty, missing or oversized files count as corrupt without being read.
        if (!info.Exists || info.Length == 0 || info.Length > MaxReadBytes)
            return null;
        var bytes = File.ReadAllBytes(path);
        try
        {
            using var doc = JsonDocument.Parse(bytes);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return null;
            var count = doc.RootElement.GetArrayLength();
            var stem = Path.GetFileNameWithoutExtension(path);
            var guidText = stem.Length >= 32 ? stem[^32..] : "";
            // A name whose tail is not a valid Guid still yields an item, with a fresh random id.
            var batch = Guid.TryParseExact(guidText, "N", out var g) ? g : Guid.NewGuid();
            // Name framing is `{ms}-{order}-{appver}-{guid}`; the version part is optional
            // and its absence must not break recovery.
            var sealedBy = stem.Length > 60
                ? stem.Substring(27, stem.Length - 33 - 27) : null;
            return new OutboxItem(batch, path, bytes, count,
                sealedBy is not null && IsFileSafe(sealedBy) ? sealedBy : null);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool IsFileSafe(string v)
    {
        var n = v.Length;
        return n is > 0 and <= 64 && v.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+');
    }

    private int EnforceQuota()
    {
        var files = SafeList(_pending, "*.json").OrderBy(x => x, StringComparer.Ordinal)
            .Select(f => new FileInfo(f)).ToList();
        var total = files.Sum(f => f.Length);
        var deleted = 0;
        // Deletes oldest first while the total bytes exceed the limit or more than MaxFiles would
        // remain; for example, 10,002 small files lose the two oldest.
        for (var i = 0; i < files.Count && (total > _maxBytes || files.Count - i > MaxFiles); i++)
        {
            total -= files[i].Length;
            TryDelete(files[i].FullName);
            deleted++;
        }
        return deleted;
    }

    private static string[] SafeList(string dir, string pattern)
    {
        // Any listing error reads as an empty directory, so HasPending and PendingCount report
        // nothing instead of throwing.
        try { return Directory.GetFiles(dir, pattern); }
        catch { return Array.Empty<string>(); }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { /* best effort */ }
    }
}
