using System.Text.RegularExpressions;

namespace TorvoTec.Auth;

internal static class SignupPause
{
    internal const string Code = "signup_disabled";
    internal const string Message = "Sign-ups are currently paused.";

    /// <summary>
    /// Matches either the typed exception or a server message with matching wording.
    /// </summary>
    internal static bool Matches(Exception error) =>
        error is SignupPausedException || Matches(null, error.Message);

    internal static bool Matches(string? code = null, string? message = null)
    {
        return code is "signup_disabled" or "signups_disabled"
            || message is not null && Regex.IsMatch(
                message,
                @"sign[ -]?ups? (?:are )?(?:currently )?paused|signups? not allowed",
                RegexOptions.IgnoreCase);
    }

    internal static bool MatchesCallback(string callbackUrl)
    {
        if (!Uri.TryCreate(callbackUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }
        var parameters = new Dictionary<string, string>();
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2)
            {
                parameters[Uri.UnescapeDataString(parts[0])] =
                    Uri.UnescapeDataString(parts[1].Replace('+', ' '));
            }
        }
        return Matches(
            parameters.GetValueOrDefault("error_code") ?? parameters.GetValueOrDefault("error"),
            parameters.GetValueOrDefault("error_description"));
    }
}

internal sealed class SignupPausedException : Exception
{
    public SignupPausedException(Exception? innerException = null)
        : base(SignupPause.Message, innerException)
    { }
}
