using Microsoft.Web.WebView2.Core;

namespace TorvoTec.Diagnostics;

/// <summary>
/// Sorts WebView2 start-up failures by likely cause, so a fix can be suggested.
/// </summary>
internal enum WebView2FailureClass
{
    RuntimeMissing,
    RuntimeBroken,
    UserDataFolder,
    Unknown,
}
