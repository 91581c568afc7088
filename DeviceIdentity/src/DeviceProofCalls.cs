namespace DeviceIdentity;

using System.Net;
using System.Net.Http;
using System.Diagnostics;

/// <summary>
/// Centralized access to the proof sends of one call site. Every event call
/// goes through this type so the refusal stories are written once instead of
/// per call.
/// </summary>
/// <remarks>
/// The loop body is shared through <see cref="ProofTransport"/>, so every
/// transport follows the same refusal actions.
/// </remarks>
internal sealed class DeviceProofCalls
{
    private readonly Func<DeviceKey.Snapshot> _key;
    private readonly Func<string, string, CancellationToken, Task<bool>> _reregister;
    private readonly Func<DeviceKey.Snapshot, Exception, DeviceKey.Snapshot> _reopen;
    private readonly Action<DeviceKey.Snapshot, Exception> _recover;

    /// <summary>
    /// The key to open and refresh, the re-registration action and the
    /// verified-key recovery the client owns. When <paramref name="reopen"/> or
    /// <paramref name="recover"/> is not given, the <see cref="DeviceKey"/>
    /// statics are used.
    /// </summary>
    internal DeviceProofCalls(
        Func<DeviceKey.Snapshot> key,
        Func<string, string, CancellationToken, Task<bool>> reregister,
        Func<DeviceKey.Snapshot, Exception, DeviceKey.Snapshot>? reopen = null,
        Action<DeviceKey.Snapshot, Exception>? recover = null
    )
    {
        _key = key;
        _reregister = reregister;
        _reopen = reopen ?? DeviceKey.Reopen;
        _recover = recover ?? DeviceKey.Recover;
    }

    /// <summary>
    /// How often a held call restates that it is waiting for the demand: one
    /// line per ten minutes per process.
    /// </summary>
    private static readonly TimeSpan HeldLogInterval = TimeSpan.FromMinutes(10);
    private static long _heldLoggedAt;

    /// <summary>
    /// Sends the call through <paramref name="send"/>, signed when a key can
    /// sign it, and resends it once on a clock refusal, a key mismatch, a
    /// refused proof or a demand.
    /// </summary>
    public async Task<ProofSent> SendAsync(
        ProofCall call,
        string operation,
        string? userId,
        byte[] unsignedBytes,
        byte[]? signedBytes,
        ProofTransport send,
        CancellationToken cancellationToken
    )
    {
        bool signable = signedBytes is not null && !string.IsNullOrWhiteSpace(userId);
        DeviceKey.Snapshot? key = signable ? _key() : null;
        bool signingAllowed =
            call != ProofCall.Upload
            || DeviceProofState.IsAcknowledged(key)
            || DeviceProofState.Demanded;
        ProofContext? proof =
            key is not null && signingAllowed ? Prepared(key, userId!, signedBytes!, operation, call) : null;
        // Holding only applies to a signable call under a standing demand; sending it unsigned
        // would meet the same demand again. A remint is never held.
        if (proof is null && Holds(call, signable))
        {
            return Held(operation);
        }
        // A null result means the transport found no key able to sign at send time, which is
        // answered the same way as a hold.
        if (
            await GuardedAsync(send, unsignedBytes, proof, operation, cancellationToken).ConfigureAwait(false)
            is not { } sent
        )
        {
            return Held(operation);
        }
        // No verdict means the response carries nothing this loop acts on, so it is returned as it
        // stands.
        ProofVerdict? verdict = await ProofVerdict.ReadAsync(sent.Response).ConfigureAwait(false);
        if (verdict is null)
        {
            return sent;
        }

        // Clock drift: a signed refusal carrying the server's clock teaches
        // the offset, and the request goes out once more.
        if (sent.Signed && verdict.IsClockRefusalWithServerTime)
        {
            LearnClock(verdict);
            sent.Response.Dispose();
            if (
                await GuardedAsync(send, unsignedBytes, proof, operation, cancellationToken).ConfigureAwait(false)
                is not { } resent
            )
            {
                return Held(operation);
            }
            sent = resent;
            verdict = await ProofVerdict.ReadAsync(sent.Response).ConfigureAwait(false);
            if (verdict is null)
            {
                return sent;
            }
        }
        // The mismatch path runs first; when re-registration cannot resend, the refusal falls
        // through to the unsigned resend below.
        if (sent.Signed && verdict.IsRefusal)
        {
            if (call == ProofCall.Upload && verdict.Code == "device_key_mismatch")
            {
                if (
                    await ResendAfterReregistrationAsync(
                        sent,
                        verdict.Code!,
                        operation,
                        userId!,
                        unsignedBytes,
                        signedBytes!,
                        send,
                        cancellationToken
                    ).ConfigureAwait(false)
                    is { } reRecorded
                )
                {
                    return reRecorded;
                }
            }
            // Unsigned resend is allowed for a remint always, and for other calls only while no
            // demand stands; under a demand the signed refusal is returned as it is.
            if (call == ProofCall.Remint || !DeviceProofState.Demanded)
            {
                Log.Auth(
                    $"{operation} refused the device proof status={(int)sent.Response.StatusCode} code={verdict.Code} reason={verdict.Reason ?? "-"}; re-sending once unsigned"
                );
                sent.Response.Dispose();
                // This resend is not guarded and is not resent again, so the call goes out at most
                // twice here.
                ProofSent unsigned = await send(unsignedBytes, null, cancellationToken).ConfigureAwait(false);
                ProofVerdict? also = await ProofVerdict.ReadAsync(unsigned.Response).ConfigureAwait(false);
                // A demand seen on the unsigned answer is recorded for the next calls in the
                // process, but this answer is still returned.
                if (also is { IsDemand: true })
                {
                    NoteDemand(operation);
                }
                return unsigned;
            }
            return sent;
        }
        // An unsigned answer that demands the proof is resent signed once, using a freshly read
        // key.
        if (!sent.Signed && verdict.IsDemand)
        {
            NoteDemand(operation);
            key = signable ? _key() : null;
            ProofContext? demanded = key is not null ? Prepared(key, userId!, signedBytes!, operation, call) : null;
            // Without a key that prepares a proof, the demand answer itself is returned.
            if (demanded is null)
            {
                return sent;
            }
            Log.Auth($"{operation} answered code={verdict.Code}; re-sending once signed");
            sent.Response.Dispose();
            if (
                await GuardedAsync(send, unsignedBytes, demanded, operation, cancellationToken).ConfigureAwait(false)
                is not { } signedSent
            )
            {
                return Held(operation);
            }
            sent = signedSent;

            // Only a signed resend is read again; the clock offset is learned for the next call
            // and not retried here.
            ProofVerdict? signedVerdict = sent.Signed
                ? await ProofVerdict.ReadAsync(sent.Response).ConfigureAwait(false)
                : null;
            if (signedVerdict is { IsClockRefusalWithServerTime: true })
            {
                LearnClock(signedVerdict);
            }
            else if (call == ProofCall.Upload && signedVerdict?.Code == "device_key_mismatch")
            {
                if (
                    await ResendAfterReregistrationAsync(
                        sent,
                        signedVerdict.Code,
                        operation,
                        userId!,
                        unsignedBytes,
                        signedBytes!,
                        send,
                        cancellationToken
                    ).ConfigureAwait(false)
                    is { } reRecorded
                )
                {
                    return reRecorded;
                }
            }
            return sent;
        }
        return sent;
    }

    /// <summary>
    /// A verified upload met "device_key_mismatch": the acknowledgement of the
    /// refused key is forgotten, the device is re-registered once, the key is
    /// re-read, and the upload is sent again, signed when the new key is
    /// acknowledged and unsigned otherwise unless the proof is demanded. A
    /// registration that fails, or a demand no key can sign, returns null so
    /// the caller keeps the original refusal. The refused response is disposed
    /// on the success path; the caller disposes only the returned one.
    /// </summary>
    private async Task<ProofSent?> ResendAfterReregistrationAsync(
        ProofSent refused,
        string code,
        string operation,
        string userId,
        byte[] unsignedBytes,
        byte[] signedBytes,
        ProofTransport send,
        CancellationToken cancellationToken
    )
    {
        // The refused key loses its acknowledgement before re-registration, so uploads with it
        // stop being signed until it is acknowledged again.
        if (refused.KeyId is not null)
        {
            DeviceProofState.ForgetAcknowledgement(refused.KeyId);
        }
        bool registered;
        try
        {
            registered = await _reregister(code, operation, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            refused.Response.Dispose();
            throw;
        }
        if (!registered)
        {
            // A failed registration leaves the refused response undisposed for the caller to
            // return.
            return null;
        }
        DeviceKey.Snapshot? key = _key();
        ProofContext? proof = null;
        if (DeviceProofState.IsAcknowledged(key))
        {
            proof = Prepared(key, userId, signedBytes, operation, ProofCall.Upload);
        }
        // An unsigned resend under a demand would only be demanded again, so the original refusal
        // is kept.
        if (proof is null && DeviceProofState.Demanded)
        {
            return null;
        }
        refused.Response.Dispose();
        // The guarded resend is null only when no key signs now, which then returns the local hold
        // response.
        return await GuardedAsync(send, unsignedBytes, proof, operation, cancellationToken).ConfigureAwait(false)
            ?? Held(operation);
    }

    private static async Task<ProofSent?> GuardedAsync(
        ProofTransport send,
        byte[] unsignedBytes,
        ProofContext? proof,
        string operation,
        CancellationToken cancellationToken
    )
    {
        try
        {
            return await send(unsignedBytes, proof, cancellationToken).ConfigureAwait(false);
        }
        catch (ProofUnavailableException)
        {
            // No key signs now: the call holds until its next attempt.
            return null;
        }
    }

    private ProofContext? Prepared(
        DeviceKey.Snapshot key,
        string userId,
        byte[] signedBytes,
        string operation,
        ProofCall call
    )
    {
        ProofContext proof = new(
            key,
            userId,
            signedBytes,
            operation,
            _reopen,
            _recover,
            bodyNamesKey: call == ProofCall.Registration,
            holdable: call != ProofCall.Remint
        );
        return proof.Prepare() ? proof : null;
    }

    private static bool Holds(ProofCall call, bool signable) => signable && call != ProofCall.Remint && DeviceProofState.Demanded;

    private static ProofSent Held(string operation)
    {
        long now = Stopwatch.GetTimestamp();
        // The compare-exchange lets only one thread win each ten-minute window; zero means never
        // logged. For example, holds at 0, 4 and 11 minutes after the first log give lines at the
        // first and the last.
        long loggedAt = Interlocked.Read(ref _heldLoggedAt);
        if (
            (loggedAt == 0L || Stopwatch.GetElapsedTime(loggedAt, now) >= HeldLogInterval)
            && Interlocked.CompareExchange(ref _heldLoggedAt, now, loggedAt) == loggedAt
        )
        {
            Log.Auth(
                $"{operation} held: the server requires the device proof and no key signs now; the call waits for its next attempt"
            );
        }
        // The local 403 mirrors a server demand body and is marked local, so callers read it like
        // any demand; it is unsigned and carries no key.
        return new ProofSent(
                new HttpResponseMessage(HttpStatusCode.Forbidden)
                {
                    Content = new StringContent(
                        "{\"error\":{\"code\":\"device_proof_required\",\"message\":\"The device proof is required and the device key cannot sign now.\",\"local\":true}}",
                        System.Text.Encoding.UTF8,
                        "application/json"
                    ),
                },
                false,
                null
            );
    }

    private static void NoteDemand(string operation)
    {
        // NoteDemand returns true only on the first demand in the process, so the line is written
        // once.
        if (DeviceProofState.NoteDemand())
        {
            Log.Auth(
                $"device proof demanded by the server on {operation}; every proof call is signed from now on in this process"
            );
        }
    }

    /// <summary>
    /// Applies the clock offset learned from the server's time and logs it.
    /// </summary>
    private static void LearnClock(ProofVerdict verdict)
    {
        long offset = DeviceProof.LearnClockOffset(verdict.ServerTime!.Value);
        Log.Auth($"device-proof: clock offset={offset} applied");
    }
}

/// <summary>
/// The presentation facts of one display as observed on the device.
/// </summary>
internal sealed record DisplayFact(string Tech, string Mfr, string Pid, bool Serial, string Adapter, bool Builtin)
{
    /// <summary>The wire body: the record's six fields.</summary>
    public Dictionary<string, object?> ToWire() =>
        new()
        {
            ["tech"] = Tech,
            ["mfr"] = Mfr,
            ["pid"] = Pid,
            ["serial"] = Serial,
            ["adapter"] = Adapter,
            ["builtin"] = Builtin,
        };
}
