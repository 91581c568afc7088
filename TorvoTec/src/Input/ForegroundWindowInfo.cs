namespace TorvoTec.Hardware;

/// <summary>
/// The foreground window as the privacy rules see it: its process (exe and app name), its title,
/// the page URL when it is a browser and the URL could be read, and the display it is on.
/// </summary>
public sealed record ForegroundWindowInfo(string ExeName, string AppName, string WindowTitle, string? BrowserUrl, int DisplayIndex);
