using System.Text.Json;
using TorvoTec.Settings;

namespace TorvoTec.Dashboard;

/// <summary>
/// The guard notice of a communications envelope as the window shows it: none once the user dismissed
/// it (kept in <see cref="UserSettings.DismissedNoticeIds"/>), and each notice reported presented once
/// per revision.
/// </summary>
internal sealed class GuardNoticePresenter
{
    private readonly Func<string, string, CancellationToken, Task<JsonElement>> _present;
    private readonly HashSet<(string Id, string Revision)> _presented = new();

    /// <param name="present">Reports a notice and revision presented (the dashboard's present_guard_notice).</param>
    public GuardNoticePresenter(Func<string, string, CancellationToken, Task<JsonElement>> present) => _present = present;

    /// <summary>The envelope's guard notice to show, or null when it has none or the user dismissed it.</summary>
    public async Task<JsonElement?> PresentAsync(JsonElement envelope, CancellationToken ct = default)
    {
        if (!envelope.TryGetProperty("guard_notice", out var notice) || notice.ValueKind != JsonValueKind.Object) return null;
        var (id, revision) = (notice.GetProperty("id").GetString()!, notice.GetProperty("revision").GetString()!);
        if (UserSettings.Current.DismissedNoticeIds.Contains(id)) return null;
        bool first;
        lock (_presented) first = _presented.Add((id, revision));
        try
        {
            if (first) await _present(id, revision, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Still shown; the report is tried again the next time it is.
            lock (_presented) _presented.Remove((id, revision));
            IxvetoLog.App($"guard notice presentation not reported id={id}: {IxvetoLog.ExceptionSummary(ex)}");
        }
        return notice;
    }

    /// <summary>The user dismissed the notice: it is not shown again.</summary>
    public static void Dismiss(string noticeId)
    {
        UserSettings.Current.AddDismissedNotice(noticeId);
        UserSettings.Save();
    }
}
