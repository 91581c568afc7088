namespace ClientTelemetry;

/// <summary>
/// What every batch header says about the app and the machine that sent it. A batch sealed
/// by an earlier app version is sent with a copy that carries that version instead.
/// </summary>
internal sealed record BatchIdentity(
    string Platform, string AppName, string AppVersion,
    string OsVersion, string OsBuild, string Arch, Guid InstallId);
