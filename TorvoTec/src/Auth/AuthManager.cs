using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DeviceIdentity;
using Microsoft.Win32;

namespace TorvoTec.Auth;

public sealed class AuthManager
{
    public static readonly AuthManager Instance = new();

    private static readonly TimeSpan BanTelemetryDrainBudget = TimeSpan.FromSeconds(2);

    private readonly APIClient _api = new();
    private readonly OAuthCallbackServer _callback = new();
    private readonly object _stateLock = new();
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private readonly ReregistrationGate _reregistrations = new();
    private Task _banTelemetryDrain = Task.CompletedTask;

    private AuthState _state;
    private UserSessionSummary? _session;
    // The access token of the session this one replaced. A 401 from the API
    // usually carries a header of the session that made the call, which may be
    // the just-refreshed one; the rotated-away token is the other shape.
    private string? _previousAccessToken;
    private string? _deviceId;
    private int _authOperationId;
    private JsonElement? _lastBanNotice;
    private string? _lastLinkedEmail;
    private string? _lastSignInError;
    private string? _lastSignInErrorCode;
    private volatile bool _lastRestoreTransient;

    private AuthManager()
    {
    }

    public AuthState State => _state;
    public UserSessionSummary? Session => _session;
    public string? DeviceId => _deviceId;
    public bool IsSignedIn => _state == AuthState.SignedIn;
    public string? UserEmail => _session?.Email;
    public JsonElement? LastBanNotice => _lastBanNotice;
    public string? LastLinkedEmail => _lastLinkedEmail;
    public string? LastSignInError => _lastSignInError;
    public string? LastSignInErrorCode => _lastSignInErrorCode;

    public event EventHandler<AuthStateChangedEventArgs>? StateChanged;

    public void StartCallbackServer(bool urlSchemeRegistered = true)
    {
        _callback.IsUrlSchemeRegistered = urlSchemeRegistered;
        _callback.Start();
    }

    // True when the last failed restore looked like a network/server problem
    // rather than an invalid credential; the UI shows a retry, not sign-in.
    public bool LastRestoreFailureWasTransient => _lastRestoreTransient;

    private static bool IsTransientFailure(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: null or >= System.Net.HttpStatusCode.InternalServerError } => true,
        TaskCanceledException => true,
        APIClientException apiEx => apiEx.IsRetryable,
        System.Net.Sockets.SocketException => true,
        // Only the registration proof has a transient rejection: a stale, replayed
        // or locally malformed proof. The server cannot authenticate such a device
        // yet, so sign-in is not wrong.
        DeviceCheckException { Kind: DeviceCheckErrorKind.ProofRejected } => true,
        // Anything else is judged by the failure it wraps.
        _ => ex.InnerException is { } inner && IsTransientFailure(inner),
    };

    // -----------------------------------------------------------------
    // Session lifecycle
    // -----------------------------------------------------------------

    private async Task<UserSessionSummary> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        try
        {
            var response = await _api.RefreshTokenAsync(refreshToken, ct).ConfigureAwait(false);
            var summary = ToSummary(response);
            ClientTelemetry.Count.AuthRefreshOk();
            return summary;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var reason = TelemetryMap.AuthFailureReasonFor(ex);
            ClientTelemetry.Count.AuthRefreshFail(reason);
            ClientTelemetry.Telemetry.Emit(ClientTelemetry.Ev.AuthRefreshFailed(
                reason, TelemetryMap.HttpStatusOf(ex), IsTransientFailure(ex)));
            throw;
        }
    }

    /// <summary>
    /// Restore a persisted session on launch. Every failure is recorded,
    /// including the exception, so a sign-out that "just happened" is always
    /// explainable from the log after the fact.
    /// </summary>
    public async Task RestoreSessionAsync()
    {
        _lastRestoreTransient = false;
        var operationId = BeginAuthOperation();
        Log($"op={operationId} restore: begin");
        // Restoring is published before any await, so the UI leaves its idle state even if the
        // credential store or refresh is slow.
        SetState(AuthState.Restoring, operationId: operationId);

        try
        {
            var stored = CredentialStore.Load(AppConfig.CredentialVaultResource);
            if (stored == null)
            {
                Log($"op={operationId} restore: no stored credential");
                SetSignedOut(operationId);
                return;
            }

            var deserialized = JsonSerializer.Deserialize<UserSessionSummary>(stored);
            if (deserialized == null)
            {
                Log($"op={operationId} restore: failed to deserialize stored session");
                SetSignedOut(operationId);
                return;
            }
            var session = deserialized;
            Log($"op={operationId} restore: loaded session user_id={session.UserId} expires={session.ExpiresAt:O}");

            // The same 5-minute margin as MustRefresh, so a restored session is never handed out
            // already inside the refresh window.
            if (session.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(5))
            {
                try
                {
                    Log($"op={operationId} restore: stored session token refresh starting");
                    session = await RefreshAsync(session.RefreshToken);
                    // The refreshed pair is persisted before the device check. The old refresh
                    // token may no longer be accepted once rotated, so a later failure must not
                    // leave only the old one stored.
                    lock (_stateLock)
                    {
                        if (!IsCurrentOperation(operationId))
                        {
                            Log($"op={operationId} restore: refreshed session discarded because a newer auth operation exists");
                            return;
                        }
                        Persist(session);
                    }
                    Log($"op={operationId} restore: refresh succeeded, new expiry={session.ExpiresAt:O}");
                }
                catch (Exception ex)
                {
                    _lastRestoreTransient = IsTransientFailure(ex);
                    Log($"op={operationId} restore: refresh failed (transient={_lastRestoreTransient}): {ex}");
                    SetSignedOut(operationId);
                    return;
                }
            }

            // Checked before the access token is set on the shared client, so a stale restore does
            // not overwrite the token of a newer sign-in.
            if (!IsCurrentOperation(operationId))
            {
                Log($"op={operationId} restore: abandoned because a newer auth operation exists");
                return;
            }

            _api.SetAccessToken(session.AccessToken);
            Log($"op={operationId} restore: completing device-verified sign-in");
            await CompleteDeviceVerifiedSignInAsync(session, operationId, ClientTelemetry.BanNoticeSource.Launch).ConfigureAwait(false);
        }
        catch (DeviceCheckException ex) when (IsTerminalDeviceCheck(ex.Kind))
        {
            // The server has an answer and it is a sign-in refusal, not a
            // failed refresh of this session. Drop the session before telling
            // the user: a relaunch must not start again from the banned token.
            SetLastSignInError(ex, operationId);
            // The ban alert is drained with this session's token, so the drain is awaited before
            // the credential and the client token are cleared.
            await _banTelemetryDrain.ConfigureAwait(false);
            CredentialStore.Delete(AppConfig.CredentialVaultResource);
            // An empty string clears the client's Authorization. The session fields were never
            // committed on this path, because commit happens only after a successful device check.
            _api.SetAccessToken("");
            Log($"op={operationId} restore: terminal device check failed: {ex.Kind} {ex.Message}");
        }
        catch (Exception ex)
        {
            _lastRestoreTransient = IsTransientFailure(ex);
            SetLastSignInError(ex, operationId);
            Log($"op={operationId} restore: unhandled failure (transient={_lastRestoreTransient}): {ex}");
            SetSignedOut(operationId);
        }
    }

    /// <summary>
    /// Run the OAuth PKCE sign-in flow. Opens the browser via the
    /// caller's <paramref name="openUrl"/>, waits for the callback,
    /// exchanges the code for a session, then completes the profile
    /// check and device registration.
    /// </summary>
    public async Task BeginSignInAsync(Action<string> openUrl, CancellationToken ct)
    {
        var operationId = BeginAuthOperation();
        Log($"op={operationId} sign-in: begin");
        SetState(AuthState.SigningIn, operationId: operationId);
        // Declared outside the try so the finally disposes it on every exit, including
        // cancellation and device-check refusals.
        LoopbackOAuthCallbackServer? loopback = null;

        try
        {
            var verifier = GenerateCodeVerifier();
            var challenge = ComputeCodeChallenge(verifier);
            // Prefer the loopback redirect: it hands the callback over HTTP and
            // never depends on the ixveto:// scheme registration. Fall back to the
            // scheme only when the listener is unavailable for this user.
            var redirectUrl = AppConfig.NativeAuthRedirectUrl;
            // The waiter is armed before openUrl on both paths, so a fast browser redirect cannot
            // arrive before anyone listens.
            Task<string> callbackTask;
            try
            {
                loopback = new LoopbackOAuthCallbackServer(AppConfig.LoopbackAuthRedirectUrl);
                loopback.Start();
                redirectUrl = loopback.RedirectUrl;
                callbackTask = loopback.WaitForCallbackAsync(ct);
                Log($"op={operationId} sign-in: using loopback redirect {redirectUrl}");
            }
            catch (Exception ex)
            {
                // A listener that constructed but failed to start is disposed here. Otherwise the
                // finally would dispose it and the fallback would carry a dead server.
                loopback?.Dispose();
                loopback = null;
                Log($"op={operationId} sign-in: loopback redirect unavailable, falling back to custom scheme: {ex.Message}");
                // The sign-in relies on the ixveto:// scheme handler (the
                // callback server carries the actual callback). If the
                // scheme registration is gone, no browser handoff will
                // reach us and the user must restart/reinstall.
                Log($"op={operationId} sign-in: redirect fallback engaged (loopback->custom scheme)");
                if (!_callback.IsUrlSchemeRegistered)
                {
                    Log($"op={operationId} sign-in: URL scheme not registered, aborting");
                    throw new InvalidOperationException(
                        "Sign-in unavailable: the loopback callback and URL scheme handler are unavailable. Please restart the app or reinstall.");
                }
                // Wait BEFORE opening the browser, matching the loopback path.
                // Arming the waiter first means a callback that lands while the
                // browser is still launching cannot find no one listening.
                callbackTask = _callback.WaitForCallbackAsync(ct);
                Log($"op={operationId} sign-in: using custom-scheme redirect {redirectUrl}");
            }

            // Only the S256 challenge travels in the URL. The verifier stays in memory and is sent
            // at the code exchange, so an intercepted callback code cannot be redeemed alone.
            var authUrl = $"{AppConfig.SupabaseUrl}/auth/v1/authorize" +
                $"?provider=google" +
                $"&redirect_to={Uri.EscapeDataString(redirectUrl)}&code_challenge={challenge}&code_challenge_method=S256" +
                $"&prompt=select_account";

            Log($"op={operationId} sign-in: opening browser");
            openUrl(authUrl);

            var callbackUrl = await callbackTask;
            Log($"op={operationId} sign-in: callback received: {OAuthCallbackServer.DescribeForLog(callbackUrl)}");
            // A callback for a sign-in superseded by a newer operation is dropped without touching
            // state.
            if (!IsCurrentOperation(operationId))
            {
                Log($"op={operationId} sign-in: callback ignored because a newer auth operation exists");
                return;
            }

            var code = OAuthCallbackServer.ExtractCode(callbackUrl);
            if (code == null)
            {
                // Extracted only for the log line, so the provider's error is recorded even when
                // no typed refusal matches.
                var (sbError, sbErrorCode) = ExtractOAuthError(callbackUrl);
                // Marker check first: it needs no network and wins over a
                // regional refusal left in the URL.
                if (SignupPause.MatchesCallback(callbackUrl))
                {
                    throw new SignupPausedException();
                }
                var callbackRegionText = SignupRegion.CallbackText(callbackUrl);
                if (callbackRegionText != null)
                {
                    throw new RegionUnavailableException(callbackRegionText);
                }
                Log($"op={operationId} sign-in: callback missing auth code; provider_error={sbError ?? "-"} provider_error_code={sbErrorCode ?? "-"}");
                throw new Exception("No authorization code in callback URL.");
            }
            Log($"op={operationId} sign-in: extracted authorization code");

            var tokenResp = await _api.ExchangePkceCodeAsync(code, verifier);
            var session = ToSummary(tokenResp);
            Log($"op={operationId} sign-in: token exchange succeeded user_id={session.UserId} expires={session.ExpiresAt:O}");

            // The code exchange may outlive a cancel or a new sign-in. Its tokens are discarded
            // unused in that case.
            if (!IsCurrentOperation(operationId))
            {
                Log($"op={operationId} sign-in: token result ignored because a newer auth operation exists");
                return;
            }

            _api.SetAccessToken(session.AccessToken);
            Log($"op={operationId} sign-in: completing device-verified sign-in");
            await CompleteDeviceVerifiedSignInAsync(session, operationId, ClientTelemetry.BanNoticeSource.SignIn).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Log($"op={operationId} sign-in: cancelled");
            SetSignedOut(operationId);
            throw;
        }
        catch (DeviceCheckException deviceEx) when (IsTerminalDeviceCheck(deviceEx.Kind))
        {
            // A definitive refusal, not a failure to get there: make sure no
            // credential from this attempt survives, and say so in the log so a
            // later launch that starts signed out is explainable.
            SetLastSignInError(deviceEx, operationId);
            await _banTelemetryDrain.ConfigureAwait(false);
            _api.SetAccessToken("");
            Log($"op={operationId} sign-in: terminal device check failed: {deviceEx.Kind} {deviceEx.Message}");
            // Unlike restore, the credential store is not touched here: this attempt never
            // persisted anything, and a stored session from earlier stays.
            throw;
        }
        catch (Exception ex)
        {
            SetLastSignInError(ex, operationId);
            Log($"op={operationId} sign-in: failed: {ex}");
            SetSignedOut(operationId);
            // A paused sign-up or a regional refusal surfaces as a typed
            // outcome so the shell can show the right message; the shell
            // must not string-match the server text.
            if (ex is not SignupPausedException && SignupPause.Matches(ex))
            {
                throw new SignupPausedException(ex);
            }
            if (ex is not RegionUnavailableException)
            {
                var regionText = SignupRegion.Text(ex);
                if (regionText != null)
                {
                    throw new RegionUnavailableException(regionText, ex);
                }
            }
            throw;
        }
        finally
        {
            loopback?.Dispose();
        }
    }

    public Task SignOutAsync()
    {
        // A fast path under the lock: a repeated sign-out raises no event and starts no operation.
        // The check and the later clearing are separate lock sections.
        lock (_stateLock)
        {
            if (_state == AuthState.SignedOut && _session == null && _deviceId == null)
            {
                Log("sign-out: ignored because auth is already signed out");
                return Task.CompletedTask;
            }
        }

        // Incrementing first invalidates every in-flight restore, sign-in and refresh, so none of
        // them can publish a session after this clears it.
        var operationId = BeginAuthOperation();
        Log($"op={operationId} sign-out: begin");

        lock (_stateLock)
        {
            // The stored credential and the session fields are cleared under the same lock
            // TokenAsync publishes under, so a refresh cannot persist in between.
            CredentialStore.Delete(AppConfig.CredentialVaultResource);
            _session = null;
            _previousAccessToken = null;
            _deviceId = null;
        }

        _lastBanNotice = null;
        _lastLinkedEmail = null;
        _lastSignInError = null;
        _lastSignInErrorCode = null;
        _api.SetAccessToken("");

        SetState(AuthState.SignedOut, operationId: operationId);

        return Task.CompletedTask;
    }

    // Returns a usable access token, refreshing it when it is near expiry.
    // Publishes that refresh first so no other caller can swap the session out
    // from under the token we handed back.
    public Task<string> GetValidTokenAsync(CancellationToken cancellationToken = default) =>
        TokenAsync(null, cancellationToken);

    // Delivery reports a rejected Authorization. That is the grant's verdict for
    // the token it carried, so the same answer is returned without another
    // request; only a token this session no longer holds is refreshed.
    internal async Task<string?> TokenAfterRejectionAsync(
        string rejectedAccessToken, CancellationToken cancellationToken)
    {
        UserSessionSummary? session;
        string? previous;
        lock (_stateLock)
        {
            session = _session;
            previous = _previousAccessToken;
        }
        // A token matching neither the current nor the previous access token belongs to a session
        // that is gone. Returning null tells the caller there is nothing to retry with. Ordinal
        // comparison is used because tokens are opaque.
        if (session == null ||
            (!string.Equals(rejectedAccessToken, session.AccessToken, StringComparison.Ordinal) &&
             !string.Equals(rejectedAccessToken, previous, StringComparison.Ordinal)))
        {
            return null;
        }
        // Never probe with the refresh token: a grant reuse signs every device
        // on the account out.
        return await TokenAsync(rejectedAccessToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a rejected token, the refresh happens 5 minutes before expiry. With one, it
    /// refreshes only if the session still holds exactly that token. For example, with ExpiresAt at
    /// 12:04 and a check at 12:00, 12:04 &lt;= 12:05, so it refreshes.
    /// </summary>
    private static bool MustRefresh(UserSessionSummary session, string? rejectedAccessToken) =>
        rejectedAccessToken == null
            ? session.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(5)
            : string.Equals(session.AccessToken, rejectedAccessToken, StringComparison.Ordinal);

    private async Task<string> TokenAsync(
        string? rejectedAccessToken, CancellationToken cancellationToken)
    {
        // Captured before waiting, so an auth operation that starts while the
        // refresh is in flight is detected, whichever way this attempt ends.
        var opId = Volatile.Read(ref _authOperationId);
        var session = _session;
        if (session == null)
        {
            throw new InvalidOperationException("Not signed in.");
        }
        if (!MustRefresh(session, rejectedAccessToken))
        {
            return session.AccessToken;
        }

        APIClientException? rejected = null;
        // One refresh at a time. A second caller that queued behind a successful refresh sees the
        // new session at the re-check below and returns its token without spending the refresh
        // token again.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            var current = _session;
            if (current == null)
            {
                throw new InvalidOperationException("Signed out during token refresh.");
            }
            // With a rejected token, the re-check compares against the current access token. If
            // another caller has already rotated it, this returns the fresh token instead of
            // refreshing a second time.
            if (!MustRefresh(current, rejectedAccessToken))
            {
                return current.AccessToken;
            }

            UserSessionSummary refreshed;
            try
            {
                refreshed = await RefreshAsync(current.RefreshToken, cancellationToken);
            }
            catch (APIClientException rejectedEx)
                when (rejectedEx.StatusCode is 400 or 401 or 403)
            {
                rejected = rejectedEx;
                throw;
            }

            // Check and publish under the same lock SetSignedOut holds by
            // invalidating the operation under that lock; without the check a
            // sign-out that land during the request is undone with a valid
            // session.
            lock (_stateLock)
            {
                // Both checks are needed: the operation id catches a sign-in or sign-out that
                // started while the refresh was in flight, and the reference check catches a
                // session that was replaced without a new operation. Either one failing discards
                // the refreshed tokens rather than publishing them.
                if (!IsCurrentOperation(opId) || !ReferenceEquals(_session, current))
                {
                    throw new InvalidOperationException("Signed out during token refresh.");
                }
                // Keeping the rotated-away token lets TokenAfterRejectionAsync still recognise a
                // 401 raised by a call that left before this swap. Only the one immediately
                // previous token is kept.
                _previousAccessToken = current.AccessToken;
                _session = refreshed;
                _api.SetAccessToken(refreshed.AccessToken);
                Persist(refreshed);
            }

            Log($"token refresh ok, new expiry={refreshed.ExpiresAt:O}");
            return refreshed.AccessToken;
        }
        finally
        {
            // Released before the sign-out below, which takes _stateLock and starts a new
            // operation. This caller's own lock hold has ended by then.
            _refreshLock.Release();
            // A grant the server refuses is signed back in through the browser.
            // A newer operation makes this a no-op rather than clobbering it.
            if (rejected != null && IsCurrentOperation(opId))
            {
                Log($"token refresh rejected status={rejected.StatusCode} code={rejected.Code ?? "-"}; signing out");
                ClientTelemetry.Telemetry.Emit(ClientTelemetry.Ev.AuthForcedSignout(
                    ClientTelemetry.SignoutTrigger.RefreshRejected,
                    rejected.StatusCode));
                // Not awaited. SignOutAsync completes synchronously, and the rethrown refresh
                // error still reaches this caller.
                _ = SignOutAsync();
            }
        }
    }

    /// <summary>
    /// Register this device again for the signed-in session. Returns whether
    /// the server gave a definitive answer.
    /// </summary>
    internal Task<bool> ReregisterDeviceAsync(string code, string operation, CancellationToken cancellationToken)
    {
        // A definitive answer is possible only while signed in. A signed-out caller gets false,
        // meaning "no answer", without a request.
        if (!IsSignedIn)
        {
            return Task.FromResult(false);
        }
        // Callers share one re-registration instead of each running its own.
        return _reregistrations.RunAsync(code, () => RunReregistrationAsync(code, operation), cancellationToken);
    }

    private async Task<bool> RunReregistrationAsync(string code, string operation)
    {
        // The current operation id is read but not advanced: re-registration belongs to the
        // session's operation, and a ban found here is still dropped if a newer operation has
        // started.
        var operationId = Volatile.Read(ref _authOperationId);
        var session = _session;
        string? keyStatus = null;
        bool answered;
        string outcome;
        if (session == null)
        {
            answered = false;
            outcome = "failed";
        }
        else
        {
            // Any operation name other than sync or launch is attributed to sign-in.
            var source = operation switch
            {
                "sync" => ClientTelemetry.BanNoticeSource.Sync,
                "launch" => ClientTelemetry.BanNoticeSource.Launch,
                _ => ClientTelemetry.BanNoticeSource.SignIn,
            };
            try
            {
                var result = await RegisterDeviceAsync(session, operationId, source).ConfigureAwait(false);
                keyStatus = result.KeyStatus;
                outcome = "registered";
                answered = true;
            }
            catch (DeviceCheckException ex)
            {
                // The server answered authoritatively: no fresh-proof retry of
                // the same call can succeed, so the answer is the answer.
                (outcome, answered) = ex.Kind switch
                {
                    DeviceCheckErrorKind.Banned => ("banned", true),
                    DeviceCheckErrorKind.AlreadyLinked => ("linked", true),
                    DeviceCheckErrorKind.UserBanned => ("user_banned", true),
                    DeviceCheckErrorKind.ProofRejected => ("proof_rejected", false),
                    _ => ("failed", false),
                };
            }
            catch (Exception)
            {
                answered = false;
                outcome = "failed";
            }
        }
        Log($"op={operationId} device-check: re-registration trigger={code} operation={operation} outcome={outcome} key_status={keyStatus ?? "-"} upload_signing={(DeviceProofState.SignsUploads(DeviceKey.Current) ? "on" : "off")}");
        return answered;
    }

    private async Task EnrolKeyWhenReadyAsync()
    {
        // Waits without a deadline for the device key, then registers again
        // with it.
        var ready = await DeviceKey.EnsureReadyAsync(Timeout.InfiniteTimeSpan).ConfigureAwait(false);
        if (ready)
        {
            // Re-enters through the shared gate, so it joins any registration already running
            // rather than racing it.
            await ReregisterDeviceAsync("device_key_ready", "launch", CancellationToken.None).ConfigureAwait(false);
        }
    }

    // -----------------------------------------------------------------
    // Registration
    // -----------------------------------------------------------------

    private async Task<DeviceCheckResult> RegisterDeviceAsync(
        UserSessionSummary session, int operationId, ClientTelemetry.BanNoticeSource source)
    {
        DeviceKey.Snapshot? deviceKey = null;
        try
        {
            var hwUuid = GetWmiHardwareUuid();
            var machineGuid = GetMachineGuid();
            // One of the two identifiers is enough: the hardware UUID is preferred, and
            // MachineGuid is sent alongside.
            if (hwUuid == null && machineGuid == null)
            {
                // No key in either spelling would have reached the server, which
                // treats that as malformed identity. Fail locally so server
                // rejection switches keep reporting server behaviour.
                throw new DeviceCheckException(DeviceCheckErrorKind.NoHardwareUuid);
            }

            // The three collections run in parallel, each with its own budget. Each returns a
            // result on timeout rather than throwing, because any exception would fail the
            // registration.
            var keyTask = DeviceKey.EnsureReadyAsync(AppConfig.DeviceKeyBudget);
            var chipTask = TpmEndorsement.GetChipClaimAsync(AppConfig.EndorsementCertificateBudget);
            var facetsTask = HardwareFacets.CollectAsync(AppConfig.HardwareFacetsBudget);
            await Task.WhenAll(keyTask, chipTask, facetsTask).ConfigureAwait(false);
            // A key not ready within budget registers unsigned, and
            // CompleteDeviceVerifiedSignInAsync then schedules the key enrolment.
            deviceKey = keyTask.Result ? DeviceKey.Current : null;
            var chip = chipTask.Result;
            var facets = facetsTask.Result;
            Log($"op={operationId} device-check: registering uuid={hwUuid ?? "(none)"} hasMachineGuid={machineGuid != null} user_id={session.UserId} key={deviceKey?.AttestationKind ?? "none"} chip_source={chip?.Source ?? "none"} facets_bytes={(facets.HasValue ? HardwareFacets.LastBytes : 0)}");

            // The proof and the facets travel in the same request.
            var result = await _api.RegisterDeviceAsync(hwUuid, "windows", GetMachineModel(), GetOsVersion(), GetHostname(), machineGuid, session.UserId, deviceKey?.PublicKeyBase64, deviceKey?.AttestationKind, chip, facets).ConfigureAwait(false);
            Log($"op={operationId} device-check: status={result.Status} key_status={result.KeyStatus ?? "-"} signed={result.Signed}");
            // Recorded before the status switch, so a banned or linked answer still updates the
            // proof state.
            DeviceProofState.NoteRegistration(result.Signed ? result.SignedKeyId : null, result.KeyStatus);

            var notice = result.Notice;
            // The device id is stored even when the status below is a refusal.
            if (!string.IsNullOrWhiteSpace(result.DeviceId))
            {
                lock (_stateLock) _deviceId = result.DeviceId;
            }

            // Case-insensitive. Any status not listed is treated as success, provided a device id
            // came back.
            switch (result.Status.ToLowerInvariant())
            {
                case "device_banned":
                    // State is set before throwing, so the ban screen and its telemetry drain
                    // start even though callers only see the exception.
                    SetState(AuthState.DeviceBanned, notice: notice, operationId: operationId, banSource: source, banSession: session);
                    throw new DeviceCheckException(DeviceCheckErrorKind.Banned, NoticeKind(notice));

                case "linked_to_other_user":
                    // Not an authentication failure: the attempt produced a
                    // definitive answer, held in _lastLinkedEmail.
                    SetState(AuthState.DeviceLinkedToOtherUser, linkedEmail: result.LinkedEmail, operationId: operationId);
                    throw new DeviceCheckException(DeviceCheckErrorKind.AlreadyLinked, result.LinkedEmail);

                case "profile_banned":
                    SetState(AuthState.UserBanned, notice: notice, operationId: operationId, banSource: source, banSession: session);
                    throw new DeviceCheckException(DeviceCheckErrorKind.UserBanned, NoticeKind(notice));

                default:
                    if (string.IsNullOrWhiteSpace(result.DeviceId))
                    {
                        throw new InvalidOperationException("Device registration succeeded without returning a device_id.");
                    }
                    break;
            }

            return result;
        }
        catch (DeviceCheckException)
        {
            throw;
        }
        catch (APIClientException apiEx) when (IsProofRejection(apiEx))
        {
            // The server declined THIS proof. The key is kept and the next pass
            // registers afresh, so this is a failed attempt and not a key fault.
            Log($"op={operationId} device-check: proof verdict stood status={apiEx.StatusCode} code={apiEx.Code ?? "-"} signed={apiEx.ProofSigned}; key kept, registration retries later");
            throw new DeviceCheckException(DeviceCheckErrorKind.ProofRejected, apiEx.Code);
        }
        catch (HttpRequestException ex)
        {
            Log($"op={operationId} device-check: network failure, refusing sign-in without registered device: {ex.Message}");
            throw;
        }
    }

    // A 400 or 403 carrying one of these codes rejects THIS proof; any other
    // rejection keeps its own handling.
    private static bool IsProofRejection(APIClientException ex) =>
        ex.StatusCode is 400 or 403 && ex.Code is "device_proof_invalid" or "device_key_mismatch"
            or "invalid_device_proof" or "device_proof_required";

    private async Task CompleteProfileSignInAsync(UserSessionSummary session, int operationId, ClientTelemetry.BanNoticeSource source)
    {
        Log($"op={operationId} profile-check: calling desktop-v2-complete-signin user_id={session.UserId}");
        var response = await _api.CompleteSignInAsync().ConfigureAwait(false);

        // Trimmed and lower-cased, so " OK " is accepted. An unknown status fails sign-in rather
        // than being treated as ok.
        switch (response.Status.Trim().ToLowerInvariant())
        {
            case "ok":
                return;
            case "profile_banned":
                SetState(AuthState.UserBanned, notice: response.Notice, operationId: operationId,
                    banSource: source, banSession: session);
                throw new DeviceCheckException(DeviceCheckErrorKind.UserBanned, NoticeKind(response.Notice));
            case "signup_disabled":
                throw new SignupPausedException();
            default:
                throw new InvalidOperationException($"Unexpected complete-signin status '{response.Status}'.");
        }
    }

    private async Task CompleteDeviceVerifiedSignInAsync(UserSessionSummary session, int operationId, ClientTelemetry.BanNoticeSource source)
    {
        // Re-checked after every await, because each step can outlive a newer operation. Nothing
        // is committed until all of them pass.
        if (!IsCurrentOperation(operationId))
        {
            Log($"op={operationId} complete-sign-in: ignored before device check because a newer auth operation exists");
            return;
        }

        Log($"op={operationId} complete-sign-in: starting profile bootstrap");
        // First, because the device registration below needs the user profile
        // that this call creates for a first-time sign-in.
        await CompleteProfileSignInAsync(session, operationId, source).ConfigureAwait(false);
        if (!IsCurrentOperation(operationId))
        {
            Log($"op={operationId} complete-sign-in: ignored after profile bootstrap because a newer auth operation exists");
            return;
        }

        Log($"op={operationId} complete-sign-in: starting device registration");
        var deviceCheck = await RegisterDeviceAsync(session, operationId, source).ConfigureAwait(false);
        if (!IsCurrentOperation(operationId))
        {
            Log($"op={operationId} complete-sign-in: ignored after device check because a newer auth operation exists");
            return;
        }

        // The session is committed only after both checks succeed, so a refused device never
        // leaves a usable session in memory or in the vault.
        lock (_stateLock)
        {
            _session = session;
            _previousAccessToken = null;
        }
        _lastBanNotice = null;
        _lastLinkedEmail = null;
        _lastSignInError = null;
        _lastSignInErrorCode = null;
        // Persisted after the in-memory commit but before SignedIn is announced, so handlers that
        // read the store see this session.
        Persist(session);
        Log($"op={operationId} complete-sign-in: session committed user_id={session.UserId}");

        SetState(AuthState.SignedIn, session, operationId: operationId);
        // Only an unsigned registration schedules enrolment, so a signed one does not start a
        // needless second registration.
        if (!deviceCheck.Signed)
        {
            // Best-effort background retry; failure leaves the user signed in.
            _ = EnrolKeyWhenReadyAsync();
        }
    }

    private int BeginAuthOperation()
    {
        lock (_stateLock)
        {
            // A new operation starts without the previous one's sign-in error.
            _lastSignInError = null;
            _lastSignInErrorCode = null;
            // Incremented inside the lock, so clearing the error and starting the operation are
            // seen together by SetLastSignInError, which checks the id under the same lock.
            return Interlocked.Increment(ref _authOperationId);
        }
    }

    private void SetLastSignInError(Exception error, int operationId)
    {
        // An update-required refusal is left to the update routine, so no
        // sign-in error is surfaced for it.
        var restartRequired = IsUpdateRequired(error);
        lock (_stateLock)
        {
            // Errors from a superseded operation never overwrite the current one's message.
            if (!IsCurrentOperation(operationId))
            {
                return;
            }

            // Ordering: a paused sign-up outranks a regional refusal, which
            // outranks the error's own message.
            var signupError = !restartRequired && SignupPause.Matches(error);
            var regionText = restartRequired || signupError ? null : SignupRegion.Text(error);
            // Only the two typed refusals carry a code. Every other error has a message and a null
            // code.
            _lastSignInErrorCode = signupError ? "signup_disabled"
                : regionText != null ? "region_unavailable" : null;
            _lastSignInError = restartRequired ? null
                : signupError ? "Sign-ups are currently paused."
                : regionText ?? (error is DeviceCheckException deviceEx ? DeviceCheckMessage(deviceEx) : error.Message);
        }
        if (restartRequired)
        {
            Log($"op={operationId} update-required: the server refused this version (426); the update routine installs the update");
        }
    }

    private static bool IsUpdateRequired(Exception error)
    {
        if (error is APIClientException { IsUpdateRequired: true })
        {
            return true;
        }
        return error.InnerException is { } inner && IsUpdateRequired(inner);
    }

    private bool IsCurrentOperation(int operationId) =>
        operationId == Volatile.Read(ref _authOperationId);

    private void SetSignedOut(int operationId)
    {
        // This check runs outside _stateLock, and SetState checks again before publishing.
        if (!IsCurrentOperation(operationId))
        {
            Log($"op={operationId} set-signed-out: ignored because a newer auth operation exists");
            return;
        }

        lock (_stateLock)
        {
            _session = null;
            _previousAccessToken = null;
            _deviceId = null;
        }
        Log($"op={operationId} set-signed-out: session cleared");
        SetState(AuthState.SignedOut, operationId: operationId);
    }

    // -----------------------------------------------------------------
    // PKCE helpers
    // -----------------------------------------------------------------

    private static string GenerateCodeVerifier()
    {
        // 32 random bytes encode to a 43-character verifier, inside the 43 to 128 characters PKCE
        // allows.
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Base64UrlEncode(bytes);
    }

    private static string ComputeCodeChallenge(string verifier)
    {
        // The verifier is already base64url, so ASCII encoding is exact.
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return Base64UrlEncode(hash);
    }

    /// <summary>
    /// Base64url without padding. For example, 32 bytes give 44 base64 characters ending in one
    /// '=', and the result is 43 characters.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static (string? error, string? errorCode) ExtractOAuthError(string callbackUrl)
    {
        string? error = null;
        string? errorCode = null;
        // The fragment is not split off, so a '#' suffix ends up in the last value. Pairs without
        // '=' are skipped, and a repeated key keeps its last value.
        var questionMark = callbackUrl.IndexOf('?');
        if (questionMark < 0)
        {
            return (null, null);
        }

        var query = callbackUrl.Substring(questionMark + 1);
        foreach (var pair in query.Split('&'))
        {
            var equals = pair.IndexOf('=');
            if (equals < 0) continue;

            var key = Uri.UnescapeDataString(pair.Substring(0, equals));
            var value = Uri.UnescapeDataString(pair.Substring(equals + 1));
            if (key == "error")
            {
                error = value;
            }
            else if (key == "error_code")
            {
                errorCode = value;
            }
        }

        return (error, errorCode);
    }

    // -----------------------------------------------------------------
    // Device identity
    // -----------------------------------------------------------------

    private static string? GetWmiHardwareUuid()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (var obj in searcher.Get())
            {
                var uuid = obj["UUID"]?.ToString();
                // The all-F UUID is a placeholder some firmware reports, so it is treated as no
                // UUID and the loop keeps looking.
                if (uuid != null && uuid != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                    return uuid;
            }
        }
        catch { }
        Log("device-check: WMI hardware uuid unavailable; server will key on MachineGuid");
        return null;
    }

    private static string? GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (value == null)
            {
                Log("device-check: MachineGuid unavailable: value missing");
            }
            return value;
        }
        catch (Exception ex)
        {
            Log($"device-check: MachineGuid unavailable: {ex.Message}");
            return null;
        }
    }

    private static int _machineModelFaultLogged;

    internal static string GetMachineModel()
    {
        // The model is an identity fact for the server, never a thing this
        // client renders: a fixed fallback keeps the registration alive.
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem");
            foreach (var obj in searcher.Get())
                return obj["Model"]?.ToString() ?? "Unknown";
        }
        catch (Exception ex)
        {
            // Logged at most once per process, since this runs on every registration.
            if (Interlocked.Exchange(ref _machineModelFaultLogged, 1) == 0)
            {
                Log("device-check: machine model unavailable: " + IxvetoLog.ExceptionSummary(ex) + "; sending Unknown");
            }
        }
        return "Unknown";
    }

    internal static string GetOsVersion() => $"Windows {Environment.OSVersion.Version}";

    private static string GetHostname() => Environment.MachineName;

    // -----------------------------------------------------------------
    // State transitions
    // -----------------------------------------------------------------

    private void SetState(
        AuthState state,
        UserSessionSummary? session = null,
        JsonElement? notice = null,
        string? linkedEmail = null,
        int? operationId = null,
        ClientTelemetry.BanNoticeSource? banSource = null,
        // The sign-in session of this operation. Nothing is committed under
        // _stateLock when a ban is caught, so the drain cannot read it back
        // off the published session.
        UserSessionSummary? banSession = null)
    {
        // A refresh in flight when the user signs out must not publish a
        // session afterwards: that would strand the menu with no way out.
        if (operationId.HasValue && !IsCurrentOperation(operationId.Value))
        {
            Log($"op={operationId.Value} set-state: ignored transition to {state} because a newer auth operation exists");
            return;
        }

        var previous = _state;
        _state = state;
        // Notice and linked email are overwritten on every transition, so a non-ban state clears
        // them.
        _lastBanNotice = notice;
        _lastLinkedEmail = linkedEmail;
        var noticeKind = NoticeKind(notice);
        Log($"op={operationId?.ToString() ?? "-"} state={state} user_id={session?.UserId ?? _session?.UserId ?? "-"} notice={noticeKind ?? "-"}");

        // New-ban alert: once per transition INTO a banned screen, not on a
        // refresh that lands on the same state.
        if (state != previous && IsBannedState(state))
        {
            ClientTelemetry.Telemetry.Emit(ClientTelemetry.Ev.AuthBanNoticeShown(
                state == AuthState.UserBanned
                    ? ClientTelemetry.BanScope.Account
                    : ClientTelemetry.BanScope.Device,
                banSource.GetValueOrDefault(),
                noticeKind));
            // Drain as this session, so the request carries its grant and the
            // server can trust the device the event is attributed to.
            var account = banSession ?? _session;
            _banTelemetryDrain = IxvetoTelemetry.DrainBanNoticeAsync(
                account?.AccessToken, account?.UserId, BanTelemetryDrainBudget);
        }

        var handlers = StateChanged;
        if (handlers == null) return;

        var args = new AuthStateChangedEventArgs(state, session, notice, linkedEmail, EnteredBan: state != previous && IsBannedState(state));
        // Each handler is called separately, so one throwing does not stop the others or the auth
        // flow.
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler<AuthStateChangedEventArgs>>())
        {
            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                Log($"op={operationId?.ToString() ?? "-"} state-handler-failed: {handler.Method.DeclaringType?.FullName}.{handler.Method.Name}: {ex}");
            }
        }
    }

    private static void Log(
        string message,
        [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
        [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
    {
        IxvetoLog.Auth(message, memberName, filePath, lineNumber);
    }

    // The refusals the server gave a definitive answer for.
    private static bool IsTerminalDeviceCheck(DeviceCheckErrorKind kind) =>
        kind is DeviceCheckErrorKind.AlreadyLinked
            or DeviceCheckErrorKind.Banned
            or DeviceCheckErrorKind.UserBanned;

    private static bool IsBannedState(AuthState state) =>
        state is AuthState.DeviceBanned or AuthState.UserBanned;

    // The notice's kind, carried as a string so the alert dimension and
    // the on-screen notice cannot drift apart.
    internal static string? NoticeKind(JsonElement? notice)
    {
        // Anything but an object with a string kind yields null, including an absent notice.
        if (notice is { ValueKind: JsonValueKind.Object } n &&
            n.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String)
        {
            return kind.GetString();
        }
        return null;
    }

    // What a sign-in screen says for a definitive device-check refusal. The
    // message for "already linked" names the account that owns this PC.
    private static string? DeviceCheckMessage(DeviceCheckException ex) => ex.Kind switch
    {
        DeviceCheckErrorKind.AlreadyLinked => string.IsNullOrWhiteSpace(ex.Message)
            ? "This PC is already linked to another Ixveto account."
            : $"This PC is already linked to {ex.Message}.",
        DeviceCheckErrorKind.Banned or DeviceCheckErrorKind.UserBanned => null,
        DeviceCheckErrorKind.ProofRejected => "Device verification did not complete. Please try again.",
        _ => ex.Message,
    };

    // -----------------------------------------------------------------
    // Session persistence
    // -----------------------------------------------------------------

    private static void Persist(UserSessionSummary session)
    {
        var json = JsonSerializer.Serialize(session);
        CredentialStore.Save(
            AppConfig.CredentialVaultResource,
            AppConfig.CredentialVaultKey,
            json);
    }

    private static UserSessionSummary ToSummary(SupabaseTokenResponse r) => new()
    {
        UserId = r.User?.Id ?? "",
        Email = r.User?.Email ?? "",
        AccessToken = r.AccessToken,
        RefreshToken = r.RefreshToken,
        ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(r.ExpiresIn),
    };
}
