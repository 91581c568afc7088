/*
 * Builds the signed headers that prove a request came from this device. The body is hashed with
 * SHA-256 into lowercase hex. A fixed prefix, the trimmed lowercase user id, the decimal Unix
 * timestamp and that digest are joined by newlines. The UTF-8 bytes of that message are signed
 * with the key snapshot. Timestamps are the local clock plus a process-wide offset learned from
 * the server's time, read and swapped atomically.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DeviceIdentity;

internal static class DeviceProof
{
    private static long _clockOffsetSeconds;

    // sha256 over the exact serialized bytes.
    public static string BodyDigestHex(ReadOnlySpan<byte> body) =>
        Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();

    /// <summary>
    /// User ids that differ only in case or surrounding spaces sign the same message, so " Alice "
    /// and "alice" give identical proofs.
    /// </summary>
    public static string CanonicalMessage(string userId, string timestamp, string bodySha256Hex) =>
        $"{Settings.DeviceProofPrefix}\n{userId.Trim().ToLowerInvariant()}\n{timestamp}\n{bodySha256Hex}";

    public static Headers Build(DeviceKey.Snapshot key, string userId, long unixSeconds, ReadOnlySpan<byte> body) =>
        BuildForDigest(key, userId, unixSeconds, BodyDigestHex(body));

    public static Headers BuildForDigest(DeviceKey.Snapshot key, string userId,
        long unixSeconds, string bodySha256Hex)
    {
        var timestamp = unixSeconds.ToString(CultureInfo.InvariantCulture);
        var message = Encoding.UTF8.GetBytes(CanonicalMessage(userId, timestamp, bodySha256Hex));
        return new Headers(key.KeyId, timestamp,
            Convert.ToBase64String(key.Sign(message)));
    }

    public static long ClockOffsetSeconds => Interlocked.Read(ref _clockOffsetSeconds);

    public static long LearnClockOffset(long serverUnixSeconds)
    {
        // With a server time of 1000 and a local time of 990, the offset is 10, so each later
        // NowUnixSeconds adds 10 to the local reading.
        var offset = serverUnixSeconds - LocalUnixSeconds();
        Interlocked.Exchange(ref _clockOffsetSeconds, offset);
        return offset;
    }

    internal static void ResetClockOffset() => Interlocked.Exchange(ref _clockOffsetSeconds, 0);

    public static long NowUnixSeconds() => LocalUnixSeconds() + ClockOffsetSeconds;

    private static long LocalUnixSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal readonly record struct Headers(string KeyId, string Timestamp, string Signature);
}
