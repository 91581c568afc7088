/*
 * Computes SHA-256 digests of upload files and caches them by path. For reuses a cached digest
 * only while the file's size and last-write time both match, and otherwise streams the file
 * through Compute, asking for part digests only at or above the multipart threshold. Invalidate
 * forces the next For to recompute.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace TorvoTec.Upload;

/// <summary>Whole-file SHA-256 digests, with a path/size/mtime-keyed cache. Files at or above
/// the multipart threshold also get one digest per part.</summary>
internal static class UploadFileDigests
{
    /// <summary>
    /// Path keys compare case-insensitively; the stored length and write ticks decide whether an
    /// entry is still current.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Length, long LastWriteTicks, UploadFileDigest Digest)> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Multipart threshold and part size.</summary>
    public const long MultipartThresholdBytes = 134_217_728; // 128 MiB

    /// <summary>
    /// Example: a 200 MiB file yields four part digests, for 64, 64, 64 and 8 MiB.
    /// </summary>
    public const long MultipartPartSizeBytes = 67_108_864;   // 64 MiB

    public static UploadFileDigest For(string path)
    {
        var info = new FileInfo(path);
        var length = info.Length;
        var lastWriteTicks = info.LastWriteTimeUtc.Ticks;
        if (Cache.TryGetValue(path, out var entry) && entry.Length == length && entry.LastWriteTicks == lastWriteTicks)
        {
            return entry.Digest;
        }

        UploadFileDigest digest;
        using (var stream = File.OpenRead(path))
        {
            // Only digest into parts when the file will be multipart.
            long? multipartPart = length >= MultipartThresholdBytes
                ? MultipartPartSizeBytes
                : null;
            digest = Compute(stream, multipartPart);
        }

        Cache[path] = (length, lastWriteTicks, digest);
        // Bounded cache: drop entries for files that no longer exist.
        if (Cache.Count > 512)
        {
            foreach (var key in Cache.Keys)
            {
                if (!File.Exists(key))
                {
                    Cache.TryRemove(key, out _);
                }
            }
        }

        return digest;
    }

    public static void Invalidate(string path) => Cache.TryRemove(path, out _);

    /// <summary>
    /// Reads 1 MiB at a time into a whole-file hash and, when partSizeBytes is set, into a part
    /// hash that is emitted and reset at each boundary; otherwise the part list is null.
    /// </summary>
    internal static UploadFileDigest Compute(Stream stream, long? partSizeBytes)
    {
        using var wholeFile = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var part = partSizeBytes is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        List<string>? partDigests = part is null ? null : new List<string>();
        var buffer = new byte[1024 * 1024];
        long partFilled = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            wholeFile.AppendData(buffer, 0, read);
            if (part is not null)
            {
                var offset = 0;
                while (offset < read)
                {
                    // Cap each piece at the part boundary so every part digest covers
                    // exactly one part.
                    var piece = (int)Math.Min(read - offset, partSizeBytes!.Value - partFilled);
                    part.AppendData(buffer, offset, piece);
                    offset += piece;
                    partFilled += piece;
                    if (partFilled == partSizeBytes!.Value)
                    {
                        partDigests!.Add(Hex(part.GetHashAndReset()));
                        partFilled = 0;
                    }
                }
            }
        }
        // A length that is an exact multiple of the part size leaves partFilled at zero, so no
        // empty trailing part is added.
        if (part is not null && partFilled > 0)
        {
            partDigests!.Add(Hex(part.GetHashAndReset()));
        }

        return new UploadFileDigest(Hex(wholeFile.GetHashAndReset()), partDigests);
    }

    private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
}
