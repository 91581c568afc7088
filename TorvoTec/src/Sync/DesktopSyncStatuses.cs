/*
 * Snake-case string constants, one for each desktop sync status value.
 */
namespace TorvoTec.Sync;

public static class DesktopSyncStatuses
{
    public const string NotStarted = "not_started";
    public const string Synced = "synced";
    public const string Error = "error";
    public const string AccessDenied = "access_denied";
}
