/*
 * Keeps one validated communications envelope per signed-in owner and controls when it is
 * refreshed. A change of owner, Reset or Dispose increments a generation counter and cancels the
 * session token, so a fetch started under an earlier owner or generation is rejected when it
 * finishes. Observe checks incoming hints and starts a background refresh only when the revision
 * changed, a transition is due or a guard recheck is needed. RefreshAsync shares one in-flight
 * fetch among all callers. FetchAsync normalizes, validates and stores each response, then raises
 * Changed or Unsupported after releasing the lock.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorvoTec.Dashboard;

/// <summary>Single-flight communications envelope cache & validator.</summary>
public sealed class CommunicationsSession : IDisposable
{
    /// <summary>
    /// Relaxed escaping leaves characters such as non-ASCII letters unescaped when an envelope is
    /// re-serialized, which affects both the raw-text change comparison and the 32768-byte size
    /// check.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Called on every lock-protected access; its lowercased result is compared with _owner, so a
    /// sign-in change clears the session lazily.
    /// </summary>
    private readonly Func<string?> _currentOwner;
    /// <summary>
    /// Called with the cached revision and the session token; its result is parsed as a JSON
    /// object.
    /// </summary>
    private readonly Func<string?, CancellationToken, Task<JsonElement>> _fetch;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<Exception, bool> _isUnsupportedError;
    private readonly object _gate = new();

    private string? _owner;
    /// <summary>
    /// Incremented by every clear; a fetch captures it when it starts and its result is rejected if
    /// the value no longer matches.
    /// </summary>
    private int _generation;
    private JsonElement? _cache;
    private string? _revision;
    /// <summary>
    /// Revision last announced by a hint; when it differs from _revision, the next refresh fetches.
    /// </summary>
    private string? _desiredRevision;
    private DateTimeOffset? _nextTransitionAt;
    private DateTimeOffset? _fetchedAt;
    /// <summary>
    /// Start time of the last fetch attempt, whatever its outcome, used for the one-second
    /// throttle.
    /// </summary>
    private DateTimeOffset? _attemptedAt;
    /// <summary>
    /// Task of the running fetch, so concurrent callers await one request; set to null under the
    /// lock when it completes or the session clears.
    /// </summary>
    private Task<JsonElement>? _inFlight;
    private CancellationTokenSource _sessionCancellation = new();
    private bool _disposed;
    /// <summary>
    /// While set, the cache is neither served nor reported by HasEnvelope.
    /// </summary>
    private bool _unsupported;

    /// <summary>
    /// Raised with the stored envelope when its raw text differs from the previous cache, or on
    /// recovery from the unsupported state.
    /// </summary>
    public event Action<JsonElement>? Changed;
    public event Action<JsonElement>? Unsupported;

    public CommunicationsSession(Func<string?> currentOwner, Func<string?, CancellationToken, Task<JsonElement>> fetch,
        Func<DateTimeOffset>? now = null, Func<Exception, bool>? isUnsupportedError = null)
    {
        _currentOwner = currentOwner;
        _fetch = fetch;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _isUnsupportedError = isUnsupportedError ?? (_ => false);
    }

    public int SessionGeneration
    {
        // Getters synchronize the owner too, so reading them after a sign-out clears the state.
        get { lock (_gate) { SynchronizeOwnerLocked(); return _generation; } }
    }

    public bool HasEnvelope
    {
        get { lock (_gate) { SynchronizeOwnerLocked(); return _cache is not null && !_unsupported; } }
    }

    public void SynchronizeOwner()
    {
        lock (_gate)
        {
            SynchronizeOwnerLocked();
        }
    }

    private void SynchronizeOwnerLocked()
    {
        // Lowercasing makes the owner comparison case-insensitive; a change to or from null also
        // clears.
        var owner = _currentOwner()?.ToLowerInvariant();
        if (owner == _owner) return;
        ClearLocked();
        _owner = owner;
    }

    public void Reset()
    {
        lock (_gate) { ClearLocked(); }
    }

    private void ClearLocked()
    {
        // The generation bump and token cancel make a running fetch fail EnsureSessionLocked; the
        // replacement token lets the next fetch start uncancelled.
        _generation++;
        _sessionCancellation.Cancel();
        _sessionCancellation.Dispose();
        _sessionCancellation = new CancellationTokenSource();
        _inFlight = null;
        _cache = null;
        _revision = _desiredRevision = null;
        _nextTransitionAt = _fetchedAt = _attemptedAt = null;
        // After Reset the owner stays null, so the next synchronize clears again and re-reads the
        // owner.
        _owner = null;
        _unsupported = false;
    }

    public void Observe(JsonElement hint)
    {
        // A malformed hint is rejected before locking and changes nothing.
        if (!TryReadHint(hint, out var revision, out var transition)) return;
        lock (_gate)
        {
            if (_disposed) return;
            SynchronizeOwnerLocked();
            if (_owner is null) return;
            _desiredRevision = revision;
            _nextTransitionAt = transition;
            // A guard recheck applies when the cache holds a guard notice or the hint sets
            // revalidate_on_sync, and only once the cache is 60 seconds old; fetched at 12:00:00,
            // a hint at 12:00:45 gives no recheck, one at 12:01:00 does.
            var guard = _cache.HasValue && (_cache.Value.GetProperty("guard_notice").ValueKind == JsonValueKind.Object
                || (hint.TryGetProperty("revalidate_on_sync", out var forced) && forced.ValueKind == JsonValueKind.True))
                && (_fetchedAt is null || _now() - _fetchedAt.Value >= TimeSpan.FromSeconds(60));
            // Skips the refresh only when a supported cache has the hinted revision, no guard
            // recheck applies and any transition is still in the future.
            if (_cache.HasValue && !_unsupported && revision == _revision && !guard && (transition is null || transition.Value > _now()))
                return;
        }
        // Not awaited; RefreshAsync applies its one-second throttle, so a burst of hints produces
        // at most one fetch per second, and errors are swallowed.
        _ = RefreshQuietlyAsync();
    }

    private async Task RefreshQuietlyAsync()
    {
        try { await RefreshAsync(false, default).ConfigureAwait(false); }
        catch { /* background hint; cached state and UI remain unchanged */ }
    }

    /// <summary>
    /// Fetches when forced, when no supported cache exists, or when the cache is 60 seconds old,
    /// behind the hinted revision, or past its transition time; otherwise returns the cache.
    /// </summary>
    public Task<JsonElement> RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        Task<JsonElement> result;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            SynchronizeOwnerLocked();
            if (_owner is null) throw new OperationCanceledException();
            // Joins a running fetch even when force is set.
            if (_inFlight is not null) result = _inFlight;
            else
            {
                var now = _now();
                var changed = _desiredRevision is not null && _desiredRevision != _revision;
                var due = _nextTransitionAt is not null && _nextTransitionAt.Value <= now;
                var fresh = _fetchedAt is not null && now - _fetchedAt.Value < TimeSpan.FromSeconds(60);
                var throttled = _attemptedAt is not null && now - _attemptedAt.Value < TimeSpan.FromSeconds(1);
                // Within one second of the last attempt a supported cache is returned even when
                // forced; attempts at 0.0 s and 0.4 s yield one fetch.
                if (_cache.HasValue && !_unsupported && (throttled || (!force && fresh && !changed && !due)))
                    result = Task.FromResult(_cache.Value);
                else
                {
                    // Throttled with no usable cache, the call fails instead of starting a second
                    // request in the same second.
                    if (throttled) throw new InvalidOperationException("Communications unavailable.");
                    _attemptedAt = now;
                    result = _inFlight = FetchAsync(_owner, _generation, _revision, _sessionCancellation.Token);
                }
            }
        }
        // The caller's token only abandons this caller's wait; the shared fetch is cancelled only
        // by a session clear.
        return cancellationToken.CanBeCanceled ? result.WaitAsync(cancellationToken) : result;
    }

    private async Task<JsonElement> FetchAsync(string owner, int generation, string? revision, CancellationToken cancellationToken)
    {
        // Returns to RefreshAsync before any work runs, so the _inFlight assignment there always
        // precedes the reset on completion; otherwise a synchronously finishing fetch could leave
        // a completed task stored as in flight.
        await Task.Yield();
        try
        {
            var clone = await _fetch(revision, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Rebuilt as a mutable node so the owner id can be lowercased and the capturing
            // generation stamped in before validation.
            var payload = JsonNode.Parse(clone.GetRawText())!.AsObject();
            if (clone.TryGetProperty("owner_user_id", out var envelopeOwner) && envelopeOwner.ValueKind == JsonValueKind.String)
                payload["owner_user_id"] = envelopeOwner.GetString()!.ToLowerInvariant();
            payload["session_generation"] = generation;
            clone = JsonSerializer.SerializeToElement(payload, EnvelopeJsonOptions);
            // Runs outside the lock; an invalid envelope takes the same catch path as a failed
            // fetch.
            Validate(clone, owner);
            bool changed;
            lock (_gate)
            {
                // Throws OperationCanceledException if the session was disposed or cleared, or the
                // owner changed, so a stale result is never stored.
                EnsureSessionLocked(owner, generation);
                changed = _unsupported || !_cache.HasValue || _cache.Value.GetRawText() != clone.GetRawText();
                _unsupported = false;
                _cache = clone.Clone(); _revision = clone.GetProperty("revision").GetString(); _nextTransitionAt = ReadTransition(clone);
                _fetchedAt = _now(); _inFlight = null;
            }
            // Events fire after the lock is released, so handlers may call back into the session.
            if (changed) Changed?.Invoke(clone);
            return clone;
        }
        catch (Exception error)
        {
            JsonElement? appUpdate = null;
            lock (_gate)
            {
                // A stale failure surfaces as OperationCanceledException instead of the original
                // error.
                EnsureSessionLocked(owner, generation);
                _inFlight = null;
                // Unsupported is raised only on entering that state, with an object holding owner
                // and generation; other errors fall back to a supported cache, returning the last
                // good envelope.
                if (_isUnsupportedError(error))
                {
                    if (!_unsupported)
                        appUpdate = JsonSerializer.SerializeToElement(new { owner, generation });
                    _unsupported = true;
                }
                else if (_cache.HasValue && !_unsupported) return _cache.Value;
            }
            if (appUpdate is not null) Unsupported?.Invoke(appUpdate.Value);
            // Rethrows the original error when no cached envelope was returned.
            throw;
        }
    }

    /// <summary>
    /// Re-reads the owner from the delegate rather than _owner, so a sign-in change not yet
    /// synchronized still rejects the result.
    /// </summary>
    private void EnsureSessionLocked(string owner, int generation)
    {
        if (_disposed || _generation != generation || _currentOwner()?.ToLowerInvariant() != owner)
            throw new OperationCanceledException();
    }

    /// <summary>
    /// Shared with Validate: schema_version must be the integer 1 and revision a non-blank string
    /// of at most 160 characters.
    /// </summary>
    public static bool TryReadHint(JsonElement hint, out string? revision, out DateTimeOffset? transition)
    {
        revision = null; transition = null;
        if (hint.ValueKind != JsonValueKind.Object || !hint.TryGetProperty("schema_version", out var schema)
            || schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out var version) || version != 1
            || !hint.TryGetProperty("revision", out var revisionElement) || revisionElement.ValueKind != JsonValueKind.String)
            return false;
        revision = revisionElement.GetString();
        if (string.IsNullOrWhiteSpace(revision) || revision.Length > 160) return false;
        // next_transition_at may be absent or null; otherwise it must be a non-blank string of at
        // most 80 characters.
        if (hint.TryGetProperty("next_transition_at", out var due) && due.ValueKind != JsonValueKind.Null && !Text(hint, "next_transition_at", 80)) return false;
        if (hint.TryGetProperty("revalidate_on_sync", out var forced) && forced.ValueKind is not (JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null)) return false;
        // A string that does not parse as a date passes but yields a null transition.
        transition = ReadTransition(hint);
        return true;
    }

    private static DateTimeOffset? ReadTransition(JsonElement payload)
        => payload.TryGetProperty("next_transition_at", out var raw) && raw.ValueKind == JsonValueKind.String
            && raw.TryGetDateTimeOffset(out var value) ? value : null;

    private static void Validate(JsonElement payload, string owner)
    {
        // Adds an owner match ignoring case, boolean signups_enabled, at most 32 notices, an
        // object or null guard_notice, and a UTF-8 size of at most 32768 bytes.
        if (!TryReadHint(payload, out _, out _) || !payload.TryGetProperty("owner_user_id", out var eo) || eo.ValueKind != JsonValueKind.String
            || !string.Equals(eo.GetString(), owner, StringComparison.OrdinalIgnoreCase)
            || !payload.TryGetProperty("signups_enabled", out var signups) || signups.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !payload.TryGetProperty("notices", out var notices) || notices.ValueKind != JsonValueKind.Array || notices.GetArrayLength() > 32
            || !payload.TryGetProperty("guard_notice", out var guard) || guard.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null)
            || Encoding.UTF8.GetByteCount(payload.GetRawText()) > 32768)
            throw new InvalidDataException("Invalid communications envelope.");
        // Each notice needs a non-blank id and title, a subline that may be blank, and one of
        // three placements compared case-sensitively.
        if (notices.EnumerateArray().Any(notice => notice.ValueKind != JsonValueKind.Object || !Text(notice, "id", 160) || !Text(notice, "title", 240)
            || !Text(notice, "subline", 2000, true) || !notice.TryGetProperty("placement", out var placement)
            || placement.ValueKind != JsonValueKind.String || !new[] { "account", "earnings", "referrals" }.Contains(placement.GetString())))
            throw new InvalidDataException("Invalid communications envelope.");
        if (payload.TryGetProperty("next_transition_at", out var due) && due.ValueKind != JsonValueKind.Null && !Text(payload, "next_transition_at", 80))
            throw new InvalidDataException("Invalid communications envelope.");
        if (guard.ValueKind == JsonValueKind.Object)
        {
            // A guard notice needs a GUID id and non-blank revision, title, reason, correction and
            // email_hint; effective_delivery_at is optional.
            if (!guard.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || !Guid.TryParse(id.GetString(), out _)
                || !Text(guard, "revision", 160) || !Text(guard, "title", 240) || !Text(guard, "reason", 2000)
                || !Text(guard, "correction", 2000) || !Text(guard, "email_hint", 500)
                || (guard.TryGetProperty("effective_delivery_at", out var eff) && eff.ValueKind != JsonValueKind.Null && !Text(guard, "effective_delivery_at", 80)))
                throw new InvalidDataException("Invalid communications envelope.");
        }
    }

    /// <summary>
    /// Lengths are counted in UTF-16 characters, not bytes; blank values fail unless empty is true.
    /// </summary>
    private static bool Text(JsonElement source, string field, int max, bool empty = false)
        => source.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String && value.GetString()!.Length <= max
            && (empty || !string.IsNullOrWhiteSpace(value.GetString()));

    /// <summary>
    /// Repeat calls do nothing; afterwards RefreshAsync throws ObjectDisposedException and Observe
    /// ignores hints.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            ClearLocked();
            // Disposes the new source ClearLocked just created.
            _sessionCancellation.Dispose();
        }
    }
}
