using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorvoTec.Settings;

namespace TorvoTec.Auth;

/// <summary>
/// A consent version yet to reach the API: recorded at onboarding completion, drained once
/// signed in. Holds no token; the write resolves one at send time.
/// </summary>
public sealed record PendingConsent(
    [property: System.Text.Json.Serialization.JsonPropertyName("userId")] string UserId,
    [property: System.Text.Json.Serialization.JsonPropertyName("documentType")] string DocumentType,
    [property: System.Text.Json.Serialization.JsonPropertyName("documentVersion")] string DocumentVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("ageConfirmed")] bool AgeConfirmed);

/// <summary>
/// Onboarding records its consent versions against the account. The writes need a signed-in
/// session, so the versions are persisted in the user settings and drained once signed in.
/// </summary>
public sealed class ConsentRecorder
{
    /// <summary>
    /// The default instance sends only while signed in; with no session it reports no user and the
    /// flush does nothing.
    /// </summary>
    public static readonly ConsentRecorder Instance = new ConsentRecorder(
        () => AuthManager.Instance.IsSignedIn ? AuthManager.Instance.Session?.UserId : null,
        DefaultWriter,
        UserSettings.Save);

    /// <summary>The documents one onboarding acceptance records: terms plus privacy policy.</summary>
    public static readonly (string Type, string Version, bool AgeConfirmed)[] OnboardingDocuments = new[]
    {
        ("tos", "2026-03-28", true),
        ("privacy_policy", "2026-03-28", true),
    };

    /// <summary>The document types the API accepts; the values stay strings, the
    /// catalogue is the vocabulary.</summary>
    public static readonly IReadOnlySet<string> AcceptedDocumentTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "tos", "privacy_policy", "consent", "contributor",
    };

    public const string LegalVersion = "2026-03-28";

    private readonly Func<string?> _currentUserId;
    private readonly Func<PendingConsent, Task<bool>> _writer;
    private readonly Action _persist;
    private int _flushing;

    /// <summary>
    /// The user lookup, writer and save step are passed in, so the queue logic can run without the
    /// live session or API.
    /// </summary>
    public ConsentRecorder(
        Func<string?> currentUserId,
        Func<PendingConsent, Task<bool>> writer,
        Action persist)
    {
        _currentUserId = currentUserId;
        _writer = writer;
        _persist = persist;
    }

    /// <summary>Records the accepted versions for one account and drains them.</summary>
    public void Enqueue(string userId, IEnumerable<(string Type, string Version, bool AgeConfirmed)> documents)
    {
        // An empty account id queues nothing, because a flush could never match it.
        if (string.IsNullOrEmpty(userId)) return;
        var entries = documents.Select(d => new PendingConsent(userId, d.Type, d.Version, d.AgeConfirmed));
        UserSettings.Current.AddPendingConsents(entries);
        // The queue is saved before any send, so consent accepted while offline survives a
        // restart.
        _persist();
        // The flush runs in the background; Enqueue returns without waiting for the writes.
        _ = Task.Run(FlushAsync);
    }

    /// <summary>
    /// The onboarding acceptance of a signed-in account: its documents are queued and drained, onboarding
    /// is complete, and the login start is registered as the settings now say.
    /// </summary>
    public StartupRegistrationStatus CompleteOnboarding(string userId)
    {
        Enqueue(userId, OnboardingDocuments);
        UserSettings.Current.OnboardingCompleted = true;
        _persist();
        return StartupManager.SyncRegistration();
    }

    public async Task FlushAsync()
    {
        var userId = _currentUserId();
        // Entries for other accounts stay queued until that account signs in.
        if (string.IsNullOrEmpty(userId)) return; // an anonymous user accepts nothing
        // The batch is a snapshot taken before the guard, so entries queued during a flush are not
        // sent until a later call.
        var batch = UserSettings.Current.PendingConsents.Where(e => e.UserId == userId).ToArray();
        if (batch.Length == 0) return;
        // Only one flush runs at a time; a second caller returns at once, and its entries wait for
        // the next flush.
        if (Interlocked.Exchange(ref _flushing, 1) == 1) return;
        try
        {
            foreach (var entry in batch)
            {
                // An unknown document type can never be accepted, so it is removed rather than
                // retried forever.
                if (!AcceptedDocumentTypes.Contains(entry.DocumentType))
                {
                    UserSettings.Current.RemovePendingConsent(entry);
                    _persist();
                    IxvetoLog.Auth($"consent dropped doc={entry.DocumentType} version={entry.DocumentVersion}: document type not accepted");
                    continue;
                }
                bool ok;
                try
                {
                    ok = await _writer(entry).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A throwing write leaves the entry queued, and the loop carries on with the
                    // rest of the batch.
                    IxvetoLog.Auth($"consent write deferred doc={entry.DocumentType}: {ex.Message}");
                    continue;
                }
                if (!ok)
                {
                    IxvetoLog.Auth($"consent write deferred doc={entry.DocumentType} version={entry.DocumentVersion}");
                    continue;
                }
                // Each success is removed and persisted on its own, so a crash partway through
                // resends only what was not yet written.
                UserSettings.Current.RemovePendingConsent(entry);
                _persist();
                IxvetoLog.Auth($"consent recorded doc={entry.DocumentType} version={entry.DocumentVersion}");
            }
        }
        finally
        {
            // The guard is cleared even when the loop throws; otherwise no later flush could run.
            Interlocked.Exchange(ref _flushing, 0);
        }
    }

    private static async Task<bool> DefaultWriter(PendingConsent entry)
    {
        var auth = AuthManager.Instance;
        // The token is fetched for each entry at send time, so queued entries never hold one.
        var token = await auth.GetValidTokenAsync().ConfigureAwait(false);
        var client = new APIClient();
        client.SetAccessToken(token);
        return await client
            .RecordConsentAsync(entry.DocumentType, entry.DocumentVersion, entry.AgeConfirmed, auth.DeviceId)
            .ConfigureAwait(false);
    }
}
