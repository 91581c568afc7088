using System.Diagnostics;
using System.Net.Http;

namespace DeviceIdentity;

// What a caller learns from a call it owns: the raw answer, plus whether
// this call asked the device key to sign.
internal readonly record struct ProofSent(
    HttpResponseMessage Response, bool Signed, string? KeyId = null);

internal sealed class ProofUnavailableException : Exception
{
    public ProofUnavailableException() : base(
        "the device proof is required and the device key cannot sign now")
    {
    }
}

// Uploads are signed once the device key was acknowledged at registration,
// or once a proof was demanded.
internal static class DeviceProofState
{
    private static string? _acknowledgedKeyId;
    private static int _demanded;

    public static string? AcknowledgedKeyId => Volatile.Read(ref _acknowledgedKeyId);

    public static bool Demanded => Volatile.Read(ref _demanded) == 1;

    public static bool IsAcknowledged(DeviceKey.Snapshot? key) =>
        key is not null && key.KeyId == AcknowledgedKeyId;

    public static bool SignsUploads(DeviceKey.Snapshot? key) =>
        key is not null && (IsAcknowledged(key) || Demanded);

    /// <summary>
    /// Only an acknowledged status with a signed registration sets the key; "absent" clears it; any
    /// other status leaves the previous acknowledgement as it was.
    /// </summary>
    public static void NoteRegistration(string? signedKeyId, string? keyStatus)
    {
        string outcome;
        if (signedKeyId is not null &&
            keyStatus is not null &&
            Settings.DeviceKeyAcknowledgedStatuses.Contains(keyStatus))
        {
            Interlocked.Exchange(ref _acknowledgedKeyId, signedKeyId);
            outcome = "set";
        }
        else if (keyStatus == "absent")
        {
            // The key row is gone, whatever this registration was signed with.
            Interlocked.Exchange(ref _acknowledgedKeyId, null);
            outcome = "cleared";
        }
        else
        {
            outcome = "unchanged";
        }
        Log.Auth($"device proof acknowledgement {outcome} " +
            $"key_id={AcknowledgedKeyId ?? "-"} " +
            $"after registration signed={signedKeyId is not null} " +
            $"key_status={keyStatus ?? "-"}");
    }

    // A poll that learned the device is gone, or a sign that refused an
    // acknowledged key, must not leave that key acknowledged.
    public static void ForgetAcknowledgement(string keyId) =>
        Interlocked.CompareExchange(ref _acknowledgedKeyId, null, keyId);

    // True only for the call that wins the transition — lets the caller log the
    // demand once instead of once per upload that later trips on it.
    public static bool NoteDemand() => Interlocked.Exchange(ref _demanded, 1) == 0;

    internal static void ResetForTests()
    {
        Interlocked.Exchange(ref _acknowledgedKeyId, null);
        Interlocked.Exchange(ref _demanded, 0);
    }
}

// One proof per request, built from the device key, the user, the clock and
// the exact bytes sent.
internal sealed class ProofContext
{
    private static readonly TimeSpan SigningFailureLogInterval =
        TimeSpan.FromMinutes(10);

    // A signing failure logs at most one line per interval.
    private static long _signingFailureLoggedAt;

    private readonly Func<DeviceKey.Snapshot, Exception, DeviceKey.Snapshot> _reopen;
    private readonly Action<DeviceKey.Snapshot, Exception> _recover;
    private readonly bool _bodyNamesKey;
    private readonly bool _holdable;
    private DeviceProof.Headers? _prepared;

    // bodyNamesKey: the caller sends the key_id in the request body, so a
    // reopen onto a different key cannot be re-signed.
    //
    // holdable: false for a caller that holds the proof across two sends.
    internal ProofContext(DeviceKey.Snapshot key, string userId, byte[] signedBody, string operation,
        Func<DeviceKey.Snapshot, Exception, DeviceKey.Snapshot> reopen,
        Action<DeviceKey.Snapshot, Exception> recover, bool bodyNamesKey = false,
        bool holdable = true)
    {
        _bodyNamesKey = bodyNamesKey;
        _holdable = holdable;
        Key = key;
        UserId = userId;
        SignedBody = signedBody;
        BodySha256Hex = DeviceProof.BodyDigestHex(signedBody);
        Operation = operation;
        _reopen = reopen;
        _recover = recover;
    }

    // The snapshot the last signature was made with.
    public DeviceKey.Snapshot Key { get; private set; }

    public string UserId { get; }

    public byte[] SignedBody { get; }

    // The digest Sign builds over.
    public string BodySha256Hex { get; }
    public string Operation { get; }

    /// <summary>
    /// A non-holdable caller never reports MustSign, even after a demand.
    /// </summary>
    public bool MustSign => _holdable && DeviceProofState.Demanded;

    // Compute the proof before the connection is borrowed. False is "cannot
    // sign now", and the caller decides. A sign-attempt failure is the
    // caller's to log.
    internal bool Prepare()
    {
        if (!TrySignNow(out var headers))
        {
            return false;
        }
        _prepared = headers;
        return true;
    }

    // A prepared proof is used once; otherwise a proof is signed now.
    public bool TrySign(out DeviceProof.Headers headers)
    {
        if (_prepared is { } prepared)
        {
            // One-shot even if the caller never sends it: the proof's
            // timestamp is the attempt's clock.
            _prepared = null;
            headers = prepared;
            return true;
        }
        return TrySignNow(out headers);
    }

    private bool TrySignNow(out DeviceProof.Headers headers)
    {
        try
        {
            headers = Sign(Key);
            return true;
        }
        catch (Exception ex)
        {
            DeviceKey.Snapshot? reopened = null;
            string? reopenFailure;
            try
            {
                // The reopened snapshot is adopted only after it signs, so Key stays the last
                // snapshot that produced a signature.
                reopened = _reopen(Key, ex);
                if (_bodyNamesKey && reopened.KeyId != Key.KeyId)
                {
                    // The body names a different key than the reopened one:
                    // refuse cleanly, and do not run recover either.
                    headers = default;
                    return false;
                }
                headers = Sign(reopened);
                Key = reopened;
                return true;
            }
            catch (Exception second)
            {
                // A null reopened means the reopen itself threw; otherwise the reopen worked and
                // the second signature failed.
                reopenFailure = reopened is null
                    ? $"reopen failed: {DeviceKey.Describe(second)}"
                    : $"re-sign after reopen failed: {DeviceKey.Describe(second)}";
            }

            // recover runs once, with whichever snapshot the attempts ended on.
            _recover(reopened ?? Key, ex);
            headers = default;
            var nowTicks = Stopwatch.GetTimestamp();
            // Zero marks "never logged", so the first failure always logs.
            var loggedAt = Interlocked.Read(ref _signingFailureLoggedAt);
            if (loggedAt == 0 || Stopwatch.GetElapsedTime(loggedAt, nowTicks) >= SigningFailureLogInterval)
            {
                // Only the thread that swaps its read value in logs, so racing failures in the
                // same interval write one line.
                if (Interlocked.CompareExchange(ref _signingFailureLoggedAt, nowTicks, loggedAt) == loggedAt)
                {
                    Log.Auth($"device proof signing failed operation={Operation} " +
                        $"rung={DeviceKey.Name(Key.Rung)}: {DeviceKey.Describe(ex)}; " +
                        $"{reopenFailure}; key recovery asked");
                }
            }
            return false;
        }
    }

    // Sign over exactly what is sent.
    private DeviceProof.Headers Sign(DeviceKey.Snapshot key) =>
        DeviceProof.BuildForDigest(key, UserId, DeviceProof.NowUnixSeconds(), BodySha256Hex);
}
