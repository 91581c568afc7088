namespace DesktopUpdates;

/// <summary>
/// Where the update machinery stands, for the desktop to render.
///
/// Decoupled from Velopack's UpdateInfo on purpose: both shells consume it and neither should take
/// a Velopack dependency to do so.
/// </summary>
public readonly record struct UpdateSnapshot(bool Required, string Status, string? AvailableVersion)
{
}
