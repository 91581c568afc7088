namespace TorvoTec.Auth;

internal static class SignupRegion
{
    internal const string Code = "region_unavailable";

    /// <summary>
    /// Returns the trimmed server message itself as the text to show, or null when the message is
    /// not about region availability.
    /// </summary>
    internal static string? Text(string? message) =>
        message is not null && message.Contains("available in your country", StringComparison.OrdinalIgnoreCase)
            ? message.Trim()
            : null;

    internal static string? Text(Exception error) =>
        error is RegionUnavailableException unavailable ? unavailable.Message : Text(error.Message);

    internal static string? CallbackText(string callbackUrl)
    {
        if (!Uri.TryCreate(callbackUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var parts = pair.Split('=', 2);
            // Only error_description is checked, and the first one found is used.
            if (parts.Length == 2 && Uri.UnescapeDataString(parts[0]) == "error_description")
            {
                return Text(Uri.UnescapeDataString(parts[1].Replace('+', ' ')));
            }
        }
        return null;
    }
}

internal sealed class RegionUnavailableException : Exception
{
    public RegionUnavailableException(string text, Exception? innerException = null)
        : base(text, innerException)
    { }
}
