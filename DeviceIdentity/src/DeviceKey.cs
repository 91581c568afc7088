/*
 * Finds or makes a persisted, non-exportable signing key for this device and publishes it as a
 * Snapshot in the shared _current field. The ladder runs in order: ECDSA P-256 then RSA-2048 in
 * the platform provider, then ECDSA P-256 in the software key storage provider. A single warm-up
 * task runs the ladder, backing off while the platform provider answers "not ready". After
 * warm-up, a failed send can call Reopen to reopen the same rung at once, or Recover to start one
 * background repair that may fall to the software rung. Every key is signed with and verified
 * before use, and an unusable key is deleted so a later step can create a fresh one.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using ClientTelemetry;

namespace DeviceIdentity;

/// <summary>
/// The device's signing key, opened or created down a ladder. The first rung is ECDSA P-256 in the platform crypto provider.
/// The second is RSA-2048 (RSASSA-PKCS1-v1_5) in the same provider, used where P-256 answers NTE_NOT_SUPPORTED. The last is
/// ECDSA P-256 in the software key storage provider.
/// Exportability none, signing only. A platform provider that answers "not ready" is retried with backoff, and if it stays
/// not ready the software rung is used for this launch.
/// </summary>
internal static partial class DeviceKey
{
    /// <summary>
    /// Declaration order is the ladder order. Next, AllRungs and the fall-through choices in
    /// CreateFrom all follow it.
    /// </summary>
    internal enum Rung { PlatformEcdsaP256, PlatformRsa2048, SoftwareEcdsaP256 }

    /// <summary>
    /// Fixed bytes that every self-test signs and then verifies. Only the signature check matters,
    /// not the content.
    /// </summary>
    private static readonly byte[] SelfTestMessage = Encoding.ASCII.GetBytes("ixveto-device-key-self-test/v1");

    /// <summary>
    /// Signed decimal forms of provider HRESULTs, compared against an exception's HResult. The
    /// first three mean "no key" in TryOpen. NteExists marks a creation race in CreateFrom.
    /// NteNotSupported sends platform P-256 to RSA instead of straight to software.
    /// </summary>
    private const int NteBadKeyset = -2146893802;
    private const int NteNotFound = -2146893807;
    private const int NteNoKey = -2146893811;
    private const int NteExists = -2146893809;
    private const int NteNotSupported = -2146893783;

    // Provider and TPM answers that mean "not ready yet" rather than "cannot do this", as signed decimal HRESULTs.
    private static readonly HashSet<int> TransientProviderHResults = new()
    {
        -2146893776, // 0x80090030 NTE_DEVICE_NOT_READY
        -2144845816, // 0x80284008
        -2144845815, // 0x80284009
        -2144845814, // 0x8028400A
        -2144845813, // 0x8028400B
        -2144860160, // 0x80280800
        -2144859894, // 0x8028090A
        -2144859872, // 0x80280920
        -2144859870, // 0x80280922
        -2144859869, // 0x80280923
    };

    /// <summary>
    /// Thrown by Create when a freshly created key cannot be wrapped. CreateFrom treats it on P-256
    /// like NTE_NOT_SUPPORTED and falls to RSA. Describe prints it as just "rung_failed".
    /// </summary>
    private sealed class RungFailedException : Exception
    {
        public RungFailedException(Rung rung) : base("device key rung " + Name(rung) + " failed") { }
    }

    /// <summary>The provider answered that it is not ready. Not "cannot sign" or "not this device".</summary>
    private sealed partial class ProviderNotReadyException : Exception
    {
        /// <summary>
        /// Where the not-ready answer came from. Phase is "open", "wrap", "create", "reopen" or
        /// "self-test-" plus the caller's phase, and both values appear only in log lines.
        /// </summary>
        public Rung Rung { get; }
        public string Phase { get; }
    }

    // Waits between tries while the provider says it is not ready.
    private static readonly TimeSpan[] NotReadyBackoff =
    {
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(45),
    };

    /// <summary>
    /// Ladder order. rungs[0] of this array is the rung OpenExistingOrCreate provisions when no
    /// existing key was usable.
    /// </summary>
    private static readonly Rung[] AllRungs = { Rung.PlatformEcdsaP256, Rung.PlatformRsa2048, Rung.SoftwareEcdsaP256 };

    /// <summary>
    /// Used when there is no TPM, after the warm-up backoff runs out, and by recovery. Because
    /// IsProviderNotReady is false for the software rung, a call with this array never throws
    /// ProviderNotReadyException.
    /// </summary>
    private static readonly Rung[] SoftwareRungOnly = { Rung.SoftwareEcdsaP256 };

    /// <summary>
    /// StartLock makes _initialisation a single task. ReopenLock serialises every post-warm-up
    /// write of _current, from Reopen and RecoverAsync alike. RecoveryLock keeps at most one
    /// recovery task running.
    /// </summary>
    private static readonly object StartLock = new();
    private static readonly object ReopenLock = new();
    private static readonly object RecoveryLock = new();

    // A failed recovery waits this long before another one is started.
    private static readonly TimeSpan FailedRecoveryPause = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Built on first use from the configured provider name. The platform rungs share it.
    /// </summary>
    private static CngProvider? _platformProvider;
    /// <summary>
    /// Set once by Start and never replaced, so every warm-up caller awaits the same ladder run.
    /// </summary>
    private static Task<Snapshot?>? _initialisation;
    /// <summary>
    /// The installed identity, always read and written through Volatile. Reopen and RecoverAsync
    /// only replace it under ReopenLock.
    /// </summary>
    private static Snapshot? _current;
    /// <summary>
    /// 0 or 1, flipped by Interlocked so the "not ready within budget" line is logged once per
    /// process.
    /// </summary>
    private static int _notReadyLogged;
    private static Task? _recovery;
    /// <summary>
    /// Stopwatch timestamp of the last failed recovery, where 0 means none has failed. It is only
    /// ever set, never cleared.
    /// </summary>
    private static long _recoveryFailedAt;

    private static CngProvider PlatformProvider =>
        _platformProvider ??= new CngProvider(Settings.PlatformCryptoProviderName);

    /// <summary>Null until the detached warm-up finished, or when no usable signing identity exists.</summary>
    public static Snapshot? Current => Volatile.Read(ref _current);

    /// <summary>
    /// Starts the ladder without waiting. Repeated calls reuse the same task.
    /// </summary>
    public static void WarmUp() => Start();

    /// <summary>
    /// Waits on the warm-up, but only inside <paramref name="budget"/>. A machine that becomes ready within it registers with a
    /// signing identity. A machine that does not registers unsigned this time. False when the key is not ready in time or no
    /// signing identity exists.
    /// </summary>
    public static async Task<bool> EnsureReadyAsync(TimeSpan budget)
    {
        // Races the shared warm-up against a budget timer. Losing the race does not cancel the
        // warm-up: it keeps running and later installs _current.
        var initialisation = Start();
        if (!initialisation.IsCompleted)
        {
            var completed = await Task.WhenAny(initialisation, Task.Delay(budget)).ConfigureAwait(false);
            // For example, with a 2 s budget while the ladder sits in its first 5 s backoff, the
            // timer wins and this returns false.
            if (!ReferenceEquals(completed, initialisation))
            {
                if (Interlocked.Exchange(ref _notReadyLogged, 1) == 0)
                    Log.Auth($"device key not ready within budget_ms={(int)budget.TotalMilliseconds}; registering unsigned until it is ready");
                return false;
            }
        }
        // InitialiseAsync catches everything, so this await yields a value. True only when a
        // signing identity was found or created.
        return await initialisation.ConfigureAwait(false) != null;
    }

    private static Task<Snapshot?> Start()
    {
        // Task.Run keeps the ladder's blocking CNG calls and backoff off the caller's thread. The
        // lock stops two first callers from starting two ladders.
        lock (StartLock)
            return _initialisation ??= Task.Run(InitialiseAsync);
    }

    /// <summary>
    /// A send failed over <paramref name="failed"/>. If another caller already installed a different identity, that one is handed
    /// back. Otherwise the same rung's key is opened again by name, self-tested and installed. The same key keeps the same KeyId.
    /// </summary>
    internal static Snapshot? Reopen(Snapshot failed, Exception cause)
    {
        // Serialised with RecoverAsync's install so two repairs cannot each install a different
        // key.
        lock (ReopenLock)
        {
            var replacement = Volatile.Read(ref _current);
            // When _current is null the rung is still reopened and installed.
            if (replacement != null && !ReferenceEquals(replacement, failed))
                return replacement;
            // Any failure to open or self-test throws to the caller, and _current stays unchanged.
            replacement = OpenSelfTested(failed.Rung, phase: "reopen");
            // The replacement is installed before the old snapshot is disposed. Dispose waits on
            // the old snapshot's sign lock, so a signature already under way finishes first.
            Volatile.Write(ref _current, replacement);
            failed.Dispose();
            // same_key compares SHA-256 hashes of the exported public keys, so reopening the same
            // persisted key logs true.
            Log.Auth($"device key reopened rung={Name(failed.Rung)} key_id={replacement.KeyId} same_key={replacement.KeyId == failed.KeyId} after {Describe(cause)}");
            return replacement;
        }
    }

    /// <summary>
    /// Opens <paramref name="rung"/>'s key by name, self-tests it, and returns the identity built over it. A key that fails here
    /// is disposed before the exception goes on.
    /// </summary>
    private static Snapshot OpenSelfTested(Rung rung, string phase)
    {
        // Open errors propagate unchanged. Unlike the ladder, this path never deletes the key.
        var key = CngKey.Open(KeyName(rung), Provider(rung));
        Snapshot snapshot;
        try
        {
            // Once wrapped, the snapshot owns the key, so from here on disposing the snapshot also
            // disposes the key.
            snapshot = Wrap(rung, key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
        string? failure;
        try
        {
            // A not-ready answer during the self-test comes through as a ProviderNotReadyException
            // after the snapshot is disposed.
            failure = SelfTestFailure(snapshot, phase);
        }
        catch
        {
            snapshot.Dispose();
            throw;
        }
        if (failure != null)
        {
            snapshot.Dispose();
            throw new CryptographicException("self-test " + failure);
        }
        return snapshot;
    }

    /// <summary>
    /// Background repair of a key that failed after the warm-up. Only one recovery runs at a time, and only for the identity that
    /// is still current. After a failed recovery, no new one starts within <see cref="FailedRecoveryPause"/>.
    /// </summary>
    internal static void Recover(Snapshot failed, Exception cause)
    {
        // A snapshot without a CngKey has nothing to reopen by name.
        if (failed.CngKey == null)
            return;
        lock (RecoveryLock)
        {
            var current = Volatile.Read(ref _current);
            // Skips when a repair is already running, or when _current was already replaced by
            // something other than the failed identity. A null _current does not block a repair.
            if ((_recovery is { IsCompleted: false }) || (current != null && !ReferenceEquals(current, failed)))
                return;
            var failedAt = Interlocked.Read(ref _recoveryFailedAt);
            // For example, a recovery that failed 4 minutes ago blocks this call, while one that
            // failed 11 minutes ago lets it through.
            if (failedAt != 0 && Stopwatch.GetElapsedTime(failedAt) < FailedRecoveryPause)
                return;
            // Assigned under the lock, so a concurrent Recover sees the unfinished task and
            // returns.
            _recovery = Task.Run(() => RecoverAsync(failed, cause));
        }
    }

    private static async Task RecoverAsync(Snapshot failed, Exception cause)
    {
        // Each backoff entry waits first and then tries: up to five reopens over 5+10+20+40+45 =
        // 120 s. attempts also counts the software fallback, so it is at most 6.
        var started = Stopwatch.GetTimestamp();
        Log.Auth($"device key recovery started rung={Name(failed.Rung)} key_id={failed.KeyId} after {Describe(cause)}");
        var attempts = 0;
        Exception last = cause;
        Snapshot? recovered = null;
        var outcome = DeviceKeyRecoveryOutcome.Failed;
        try
        {
            foreach (var wait in NotReadyBackoff)
            {
                await Task.Delay(wait).ConfigureAwait(false);
                attempts++;
                try
                {
                    recovered = OpenSelfTested(failed.Rung, phase: "recover");
                    outcome = DeviceKeyRecoveryOutcome.Reopened;
                    break;
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }
            // A platform rung that did not come back falls to the software stand-in.
            if (recovered == null && failed.Rung != Rung.SoftwareEcdsaP256)
            {
                // OpenExistingOrCreate with the software rung alone opens the existing software
                // key or creates one, and returns null only when that fails.
                attempts++;
                try
                {
                    recovered = OpenExistingOrCreate(SoftwareRungOnly);
                    if (recovered != null)
                        outcome = DeviceKeyRecoveryOutcome.StandIn;
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }
            // Installing under ReopenLock keeps this step in order with any Reopen done by a send
            // during the backoff.
            if (recovered != null)
                lock (ReopenLock)
                {
                    var current = Volatile.Read(ref _current);
                    if (current != null && !ReferenceEquals(current, failed))
                    {
                        // A send's Reopen installed something meanwhile: settle on that identity.
                        recovered.Dispose();
                        recovered = current;
                        // The outcome is reported from the identity actually settled on: StandIn
                        // when a send already moved a platform identity onto the software rung.
                        outcome = current.Rung == Rung.SoftwareEcdsaP256 && failed.Rung != Rung.SoftwareEcdsaP256
                            ? DeviceKeyRecoveryOutcome.StandIn
                            : DeviceKeyRecoveryOutcome.Reopened;
                    }
                    else
                    {
                        Volatile.Write(ref _current, recovered);
                        failed.Dispose();
                    }
                }
        }
        catch (Exception ex)
        {
            // Any exception not caught inside, including one thrown during the install step, is
            // reported as a failed recovery.
            last = ex;
            recovered = null;
            outcome = DeviceKeyRecoveryOutcome.Failed;
        }
        var tookMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        if (recovered != null)
        {
            Log.Auth($"device key recovery outcome={Wire(outcome)} rung={Name(recovered.Rung)} attestation={recovered.AttestationKind} key_id={recovered.KeyId} same_key={recovered.KeyId == failed.KeyId} attempts={attempts} took_ms={tookMs}");
        }
        else
        {
            // This timestamp is what Recover checks before starting the next repair.
            Interlocked.Exchange(ref _recoveryFailedAt, Stopwatch.GetTimestamp());
            Log.Auth($"device key recovery outcome=failed rung={Name(failed.Rung)} key_id={failed.KeyId} attempts={attempts} took_ms={tookMs}: {Describe(last)}; asked again after {FailedRecoveryPause.TotalMinutes:0} min");
        }
        // Telemetry carries the cause's type name and its HResult as 8 hex digits, and the new
        // rung only when something was recovered.
        Telemetry.Emit(Ev.AuthDeviceKeyRecovery(
            outcome,
            WireRung(failed.Rung),
            cause.GetType().Name,
            $"0x{cause.HResult:X8}",
            attempts,
            tookMs,
            recovered is null ? null : WireRung(recovered.Rung)));
    }

    /// <summary>
    /// Log spelling of the outcome. Any value other than Reopened or StandIn prints "failed".
    /// </summary>
    private static string Wire(DeviceKeyRecoveryOutcome outcome) => outcome switch
    {
        DeviceKeyRecoveryOutcome.Reopened => "reopened",
        DeviceKeyRecoveryOutcome.StandIn => "stand_in",
        _ => "failed",
    };

    /// <summary>
    /// Maps the internal rung to the telemetry enum. Anything that is not a platform rung maps to
    /// the software rung.
    /// </summary>
    private static DeviceKeyRung WireRung(Rung rung) => rung switch
    {
        Rung.PlatformEcdsaP256 => DeviceKeyRung.PlatformEcdsaP256,
        Rung.PlatformRsa2048 => DeviceKeyRung.PlatformRsa2048,
        _ => DeviceKeyRung.SoftwareEcdsaP256,
    };

    /// <summary>
    /// Catches every ladder failure so the warm-up task always completes with a value. An exception
    /// leaves the identity null.
    /// </summary>
    private static async Task<Snapshot?> InitialiseAsync()
    {
        Snapshot? snapshot = null;
        try
        {
            snapshot = await LadderAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Auth("device key unavailable: " + Describe(ex));
        }
        // Written even when null, so Current then reads as "no identity" rather than "not
        // finished".
        Volatile.Write(ref _current, snapshot);
        return snapshot;
    }

    private static async Task<Snapshot?> LadderAsync()
    {
        var rungs = AllRungs;
        // Only a Present value of false narrows the ladder to the software rung. Any other answer
        // keeps all three rungs.
        if (TpmEndorsement.Tbs.Present == false)
        {
            Log.Auth("device key: no TPM on this machine; using rung=" + Name(Rung.SoftwareEcdsaP256));
            rungs = SoftwareRungOnly;
        }
        // Counts not-ready rounds. Rounds 0 to 4 wait their backoff entry and try again, and round
        // 5 falls to the software rung, after 120 s of waiting in total. Other exceptions
        // propagate to InitialiseAsync.
        var run = 0;
        while (true)
        {
            try
            {
                return OpenExistingOrCreate(rungs);
            }
            catch (ProviderNotReadyException ex) when (run < NotReadyBackoff.Length)
            {
                var wait = NotReadyBackoff[run];
                Log.Auth($"device key provider not ready rung={Name(ex.Rung)} phase={ex.Phase}: {Describe(ex.InnerException)}; registering unsigned, next try in {wait.TotalSeconds:0}s");
                await Task.Delay(wait).ConfigureAwait(false);
            }
            catch (ProviderNotReadyException ex)
            {
                Log.Auth($"device key provider not ready rung={Name(ex.Rung)} phase={ex.Phase}: {Describe(ex.InnerException)}; still not ready after {NotReadyBackoff.Sum(static wait => wait.TotalSeconds):0}s, falling to rung={Name(Rung.SoftwareEcdsaP256)}");
                return OpenExistingOrCreate(SoftwareRungOnly);
            }
            run++;
        }
    }

    private static Snapshot? OpenExistingOrCreate(Rung[] rungs)
    {
        // A rung whose provider is not ready is skipped. That answer is thrown only when no later rung holds a usable key.
        ProviderNotReadyException? deferred = null;
        Snapshot? openedStandIn = null;
        foreach (var rung in rungs)
        {
            Snapshot? existing = null;
            bool existingFound;
            bool healthy;
            try
            {
                (existing, existingFound) = TryOpen(rung);
                // TryOpen's KeyFound is true only when a key opened but could not be wrapped and
                // has already been deleted. Neither value set means this rung has no key, and the
                // loop moves on.
                healthy = existing != null && SelfTest(existing, phase: "open");
            }
            catch (ProviderNotReadyException ex)
            {
                existing?.Dispose();
                // Only the first not-ready answer is kept. It is the one reported if nothing lower
                // works.
                deferred ??= ex;
                continue;
            }
            if (existing != null || existingFound)
            {
                if (existing != null & healthy)
                {
                    Log.Auth($"device key opened rung={Name(rung)} attestation={existing!.AttestationKind} key_id={existing.KeyId}");
                    if (rung != Rung.SoftwareEcdsaP256)
                    {
                        // A platform key is in use, so any leftover software key from an earlier
                        // launch is removed.
                        DeleteSoftwareStandIn();
                        return existing;
                    }
                    // With platform rungs above it, the software key is only a stand-in: a platform key is provisioned next.
                    if (rungs.Length == 1 || deferred != null)
                        return existing;
                    openedStandIn = existing;
                    break;
                }
                if (existing != null)
                {
                    // The unusable key is deleted so that a later launch does not open it again.
                    DeleteQuietly(existing.CngKey!, rung);
                    existing.Dispose();
                }
                if (deferred != null)
                    throw deferred;
                // Creation starts one rung lower than a platform rung whose key failed. Example: a
                // broken platform P-256 key leads to CreateFrom(PlatformRsa2048). Only the
                // software rung recreates itself.
                return CreateFrom(rung == Rung.SoftwareEcdsaP256 ? rung : Next(rung));
            }
        }
        // No usable key was found below a not-ready rung. Throwing lets LadderAsync back off
        // rather than create keys lower down.
        if (deferred != null)
            throw deferred;
        if (openedStandIn == null)
            return CreateFrom(rungs[0]);
        Snapshot? provisioned;
        try
        {
            provisioned = CreateFrom(rungs[0]);
        }
        catch (ProviderNotReadyException ex)
        {
            Log.Auth($"device key provider not ready rung={Name(ex.Rung)} phase={ex.Phase}: {Describe(ex.InnerException)}; keeping the software stand-in this launch");
            return openedStandIn;
        }
        if (provisioned == null || provisioned.Rung == Rung.SoftwareEcdsaP256)
        {
            provisioned?.Dispose();
            return openedStandIn;
        }
        openedStandIn.Dispose();
        DeleteSoftwareStandIn();
        return provisioned;
    }

    /// <summary>
    /// Returns a wrapped key, or (null, false) when there is no key or opening failed for a reason
    /// other than not-ready. Returns (null, true) when a key existed but could not be wrapped, and
    /// it has been deleted. Not-ready answers throw ProviderNotReadyException.
    /// </summary>
    private static (Snapshot? Snapshot, bool KeyFound) TryOpen(Rung rung)
    {
        CngKey? key = null;
        try
        {
            key = CngKey.Open(KeyName(rung), Provider(rung));
        }
        catch (CryptographicException ex) when (ex.HResult is NteNoKey or NteNotFound or NteBadKeyset)
        {
            Log.Auth($"device key open rung={Name(rung)}: no key ({Describe(ex)})");
            return (null, false);
        }
        catch (Exception ex) when (IsProviderNotReady(rung, ex))
        {
            throw new ProviderNotReadyException(rung, phase: "open", ex);
        }
        catch (Exception ex)
        {
            Log.Auth("device key open rung=" + Name(rung) + " failed: " + Describe(ex));
            return (null, false);
        }
        try
        {
            // Wrap exports the public key, which goes to the provider and can fail after a
            // successful open.
            return (Wrap(rung, key), false);
        }
        catch (Exception ex) when (IsProviderNotReady(rung, ex))
        {
            key.Dispose();
            throw new ProviderNotReadyException(rung, phase: "wrap", ex);
        }
        catch (Exception ex)
        {
            Log.Auth($"device key open rung={Name(rung)} failed to wrap: {Describe(ex)}; deleting and recreating");
            DeleteQuietly(key, rung);
            key.Dispose();
            return (null, true);
        }
    }

    /// <summary>
    /// Tries to create a key on this rung and walks down the ladder on failure. Returns a
    /// self-tested key, or null once the software rung also fails. Not-ready answers leave as
    /// ProviderNotReadyException.
    /// </summary>
    private static Snapshot? CreateFrom(Rung rung)
    {
        while (true)
        {
            Snapshot snapshot;
            var alreadyExisted = false;
            try
            {
                snapshot = Create(rung);
            }
            catch (CryptographicException ex) when (ex.HResult == NteExists)
            {
                // Another process created it between our open and create: use the one that exists.
                var raced = TryOpen(rung).Snapshot;
                if (raced == null)
                {
                    // The provider says the key exists but it cannot be opened: move on to the next rung.
                    if (rung == Rung.SoftwareEcdsaP256)
                    {
                        Log.Auth("device key create rung=" + Name(rung) + " answered NTE_EXISTS but the key cannot be opened; no rung left, registering unsigned");
                        return null;
                    }
                    Log.Auth("device key create rung=" + Name(rung) + " answered NTE_EXISTS but the key cannot be opened; falling to rung=" + Name(Next(rung)));
                    rung = Next(rung);
                    continue;
                }
                snapshot = raced;
                alreadyExisted = true;
            }
            catch (ProviderNotReadyException)
            {
                // Create throws this from its wrap step. It is rethrown as-is so the not-ready
                // catch below does not wrap it a second time.
                throw;
            }
            catch (Exception ex) when (IsProviderNotReady(rung, ex))
            {
                throw new ProviderNotReadyException(rung, phase: "create", ex);
            }
            catch (Exception ex)
            {
                if (rung == Rung.SoftwareEcdsaP256)
                {
                    Log.Auth($"device key create rung={Name(rung)} failed: {Describe(ex)}; no rung left, registering unsigned");
                    return null;
                }
                // Only platform P-256 failing with NTE_NOT_SUPPORTED or RungFailedException tries
                // RSA. Any other P-256 failure, and every RSA failure, goes straight to software.
                var next = rung == Rung.PlatformEcdsaP256 && (
                        (ex is CryptographicException cryptographic && cryptographic.HResult == NteNotSupported) || ex is RungFailedException)
                    ? Rung.PlatformRsa2048
                    : Rung.SoftwareEcdsaP256;
                Log.Auth($"device key create rung={Name(rung)} failed: {Describe(ex)}; falling to rung={Name(next)}");
                rung = next;
                continue;
            }
            bool healthy;
            string? reopenFailure;
            try
            {
                healthy = SelfTest(snapshot, phase: "create");
                // Only a key this call created is reopened by name. A key taken over from another
                // process was just opened by name already.
                reopenFailure = healthy && !alreadyExisted ? ReopenFailure(rung) : null;
            }
            catch
            {
                // A throw here, such as a not-ready answer, closes the handle but does not delete
                // the key, so a later try can open it again.
                snapshot.Dispose();
                throw;
            }
            if (healthy && reopenFailure == null)
            {
                Log.Auth(alreadyExisted
                    ? $"device key opened rung={Name(rung)} attestation={snapshot.AttestationKind} key_id={snapshot.KeyId} (existed at create)"
                    : $"device key created rung={Name(rung)} attestation={snapshot.AttestationKind} key_id={snapshot.KeyId}");
                return snapshot;
            }
            if (reopenFailure != null)
            {
                // The provider created a key that it then refuses to open by name. It is deleted, and the software rung is used.
                Log.Auth(rung == Rung.SoftwareEcdsaP256
                    ? $"device key created rung={Name(rung)} key_id={snapshot.KeyId} cannot be opened by name: {reopenFailure}; deleting, no rung left, registering unsigned"
                    : $"device key created rung={Name(rung)} key_id={snapshot.KeyId} cannot be opened by name: {reopenFailure}; deleting and falling to rung={Name(Rung.SoftwareEcdsaP256)}");
            }
            DeleteQuietly(snapshot.CngKey!, rung);
            snapshot.Dispose();
            if (rung == Rung.SoftwareEcdsaP256)
                return null;
            // A key that failed its self-test moves one rung down. A key that cannot be reopened
            // by name skips straight to software.
            rung = reopenFailure != null ? Rung.SoftwareEcdsaP256 : Next(rung);
        }
    }

    private static Snapshot Create(Rung rung)
    {
        // Persisted under the rung's key name in the rung's provider, usable only for signing, and
        // never exportable.
        var parameters = new CngKeyCreationParameters
        {
            Provider = Provider(rung),
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None,
            KeyCreationOptions = CngKeyCreationOptions.None,
        };
        CngKey key;
        if (rung == Rung.PlatformRsa2048)
        {
            // The RSA modulus size is passed as the provider's "Length" property, as the 4 bytes
            // of an int.
            parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
            key = CngKey.Create(CngAlgorithm.Rsa, KeyName(rung), parameters);
        }
        else
        {
            key = CngKey.Create(CngAlgorithm.ECDsaP256, KeyName(rung), parameters);
        }
        try
        {
            // Exceptions from CngKey.Create itself, including NTE_EXISTS, propagate to CreateFrom.
            return Wrap(rung, key);
        }
        catch (Exception ex) when (IsProviderNotReady(rung, ex))
        {
            // On a not-ready answer the new key is only closed, not deleted, so a later try may
            // open it.
            key.Dispose();
            throw new ProviderNotReadyException(rung, phase: "wrap", ex);
        }
        catch (Exception ex)
        {
            Log.Auth("device key create rung=" + Name(rung) + " produced a key that cannot sign: " + Describe(ex));
            DeleteQuietly(key, rung);
            key.Dispose();
            // The key was deleted, and CreateFrom reads this exception as a reason to try RSA
            // after P-256.
            throw new RungFailedException(rung);
        }
    }

    /// <summary>
    /// Builds the algorithm object over the persisted key and exports its SubjectPublicKeyInfo. The
    /// returned snapshot owns both.
    /// </summary>
    private static Snapshot Wrap(Rung rung, CngKey key)
    {
        if (rung == Rung.PlatformRsa2048)
        {
            var rsa = new RSACng(key);
            return new Snapshot(rung, key, rsa, rsa.ExportSubjectPublicKeyInfo());
        }
        var ecdsa = new ECDsaCng(key);
        return new Snapshot(rung, key, ecdsa, ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Sign, and verify with the exported public key, so a provider that cannot sign falls down the ladder here.</summary>
    private static bool SelfTest(Snapshot snapshot, string phase)
    {
        // A not-ready answer passes through as an exception. Only other failures turn into false,
        // and the caller then deletes the key.
        var failure = SelfTestFailure(snapshot, phase);
        if (failure == null)
            return true;
        Log.Auth($"device key self-test failed phase={phase} rung={Name(snapshot.Rung)} reason={failure}; deleting and recreating");
        return false;
    }

    /// <summary>Null when the key can sign and verify, else what failed.</summary>
    private static string? SelfTestFailure(Snapshot snapshot, string phase)
    {
        try
        {
            // A signature and a verification against the exported public key prove the private key
            // and the published key match.
            var signature = snapshot.Sign(SelfTestMessage);
            return snapshot.VerifyWithExportedPublicKey(SelfTestMessage, signature) ? null : $"verify_false signature_bytes={signature.Length}";
        }
        catch (Exception ex) when (IsProviderNotReady(snapshot.Rung, ex))
        {
            // Not-ready answers leave as exceptions, so they are never mistaken for a key that
            // cannot sign.
            throw new ProviderNotReadyException(snapshot.Rung, phase: "self-test-" + phase, ex);
        }
        catch (Exception ex)
        {
            return Describe(ex);
        }
    }

    /// <summary>Null when the key the provider just created opens again by name, else what failed.</summary>
    private static string? ReopenFailure(Rung rung)
    {
        try
        {
            // Opens a second handle only to prove the name resolves, and closes it at once.
            using var opened = CngKey.Open(KeyName(rung), Provider(rung));
            return null;
        }
        catch (Exception ex) when (IsProviderNotReady(rung, ex))
        {
            throw new ProviderNotReadyException(rung, phase: "reopen", ex);
        }
        catch (Exception ex)
        {
            return Describe(ex);
        }
    }

    /// <summary>
    /// A failed delete is only logged. The key stays in the provider, where a later open may find
    /// it again.
    /// </summary>
    private static void DeleteQuietly(CngKey key, Rung rung)
    {
        try
        {
            key.Delete();
        }
        catch (Exception ex)
        {
            Log.Auth("device key delete rung=" + Name(rung) + " failed: " + Describe(ex));
        }
    }

    /// <summary>
    /// Retires the software stand-in's key once a platform rung is in use. A failure is logged, and the leftover key stays
    /// for another launch.
    /// </summary>
    private static void DeleteSoftwareStandIn()
    {
        try
        {
            if (!CngKey.Exists(KeyName(Rung.SoftwareEcdsaP256), Provider(Rung.SoftwareEcdsaP256)))
                return;
            using var key = CngKey.Open(KeyName(Rung.SoftwareEcdsaP256), Provider(Rung.SoftwareEcdsaP256));
            key.Delete();
            Log.Auth("device key deleted the software stand-in rung=" + Name(Rung.SoftwareEcdsaP256));
        }
        catch (Exception ex)
        {
            Log.Auth("device key delete rung=" + Name(Rung.SoftwareEcdsaP256) + " failed: " + Describe(ex));
        }
    }

    /// <summary>
    /// Both RSA and software map to software. Callers check for the software rung first wherever
    /// that matters.
    /// </summary>
    private static Rung Next(Rung rung) => rung == Rung.PlatformEcdsaP256 ? Rung.PlatformRsa2048 : Rung.SoftwareEcdsaP256;

    /// <summary>
    /// Platform P-256 and software P-256 share one key name. Only the provider tells them apart.
    /// </summary>
    private static string KeyName(Rung rung) => rung == Rung.PlatformRsa2048 ? Settings.DeviceKeyRsaName : Settings.DeviceKeyName;

    private static CngProvider Provider(Rung rung) => rung == Rung.SoftwareEcdsaP256 ? CngProvider.MicrosoftSoftwareKeyStorageProvider : PlatformProvider;

    internal static string Name(Rung rung) => rung switch
    {
        Rung.PlatformEcdsaP256 => "platform_ecdsa_p256",
        Rung.PlatformRsa2048 => "platform_rsa_2048",
        _ => "software_ecdsa_p256",
    };

    internal static string Describe(Exception ex) => ex is RungFailedException
        ? "rung_failed"
        : $"{ex.GetType().Name}: {ex.Message} hr=0x{ex.HResult:X8}";

    /// <summary>
    /// The software rung is never counted as not ready, so its errors are always treated as real
    /// failures.
    /// </summary>
    private static bool IsProviderNotReady(Rung rung, Exception ex) =>
        rung != Rung.SoftwareEcdsaP256 && TransientProviderHResults.Contains(ex.HResult);

    /// <summary>
    /// An installed identity. It owns the CngKey and the algorithm over it, and its public fields
    /// never change after construction.
    /// </summary>
    internal sealed class Snapshot : IDisposable
    {
        private readonly AsymmetricAlgorithm _algorithm;
        private readonly object _signLock = new();

        internal Snapshot(Rung rung, CngKey key, AsymmetricAlgorithm algorithm, byte[] spki)
        {
            Rung = rung;
            CngKey = key;
            _algorithm = algorithm;
            PublicKeySpki = spki;
            PublicKeyBase64 = Convert.ToBase64String(spki);
            // Lowercase hex of a 32-byte SHA-256 of the SPKI: 64 characters, the same for each
            // open of the same key.
            KeyId = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
            // Both platform rungs are reported as "tpm".
            AttestationKind = rung == Rung.SoftwareEcdsaP256 ? "software" : "tpm";
        }

        public Rung Rung { get; }
        internal CngKey? CngKey { get; }
        public string AttestationKind { get; }
        public byte[] PublicKeySpki { get; }
        public string PublicKeyBase64 { get; }
        /// <summary>Hex of SHA256 of the SPKI.</summary>
        public string KeyId { get; }
        public bool IsRsa => _algorithm is RSA;

        public byte[] Sign(ReadOnlySpan<byte> message)
        {
            // The span is copied so the byte[] SignData overloads can be used inside the lock.
            var data = message.ToArray();
            // The lock serialises signatures and makes Dispose wait for one already under way.
            lock (_signLock)
                return _algorithm switch
                {
                    ECDsa ecdsa => ecdsa.SignData(data, HashAlgorithmName.SHA256),
                    RSA rsa => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                    _ => throw new InvalidOperationException("device key algorithm is neither ECDSA nor RSA"),
                };
        }

        internal bool VerifyWithExportedPublicKey(byte[] message, byte[] signature)
        {
            // Verifies with a fresh in-memory key imported from the exported SPKI, not with the
            // provider key, so a mismatched export fails here.
            switch (_algorithm)
            {
                case ECDsa:
                    // A P-256 signature from SignData is r and s at 32 bytes each, so any other
                    // length is rejected before verifying.
                    if (signature.Length != 64)
                        return false;
                    using (var ecdsa = ECDsa.Create())
                    {
                        ecdsa.ImportSubjectPublicKeyInfo(PublicKeySpki, out _);
                        return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256);
                    }
                default:
                    // The default branch is RSA, since Sign throws for any other algorithm.
                    // RSA-2048 PKCS#1 signatures are always 256 bytes.
                    if (signature.Length != 256)
                        return false;
                    using (var rsa = RSA.Create())
                    {
                        rsa.ImportSubjectPublicKeyInfo(PublicKeySpki, out _);
                        return rsa.VerifyData(message, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
            }
        }

        public void Dispose()
        {
            // Taken under the sign lock so a signature in progress finishes before the algorithm
            // and key are released.
            lock (_signLock)
            {
                _algorithm.Dispose();
                CngKey?.Dispose();
            }
        }
    }
}
