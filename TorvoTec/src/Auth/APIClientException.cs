/*
 * An exception for a failed API call that keeps the operation name, the HTTP status, the raw
 * response body, and the optional server code, message and retry delay. Its message is built from
 * these values. Boolean properties then classify the failure from status and code: expired
 * session, required update, blocked device or profile, paused recording, or a retryable fault.
 */
using System;

namespace TorvoTec.Auth;

public sealed class APIClientException : Exception
{
    public string Operation { get; }
    public int StatusCode { get; }
    public string ResponseBody { get; }
    public string? Code { get; }
    public string? ServerMessage { get; }
    public TimeSpan? RetryAfter { get; }
    internal bool ProofSigned { get; set; }

    /// <summary>
    /// Null parts are left out of the message, so ("upload", 409, body, "recording_paused") gives
    /// "upload failed: HTTP 409 recording_paused".
    /// </summary>
    public APIClientException(string operation, int statusCode, string responseBody, string? code = null,
        string? serverMessage = null, TimeSpan? retryAfter = null)
        : base($"{operation} failed: HTTP {statusCode}{(code is null ? "" : " " + code)}{(serverMessage is null ? "" : ": " + serverMessage)}")
    {
        Operation = operation;
        StatusCode = statusCode;
        ResponseBody = responseBody;
        Code = code;
        ServerMessage = serverMessage;
        RetryAfter = retryAfter;
    }

    public bool IsSessionExpired
    {
        get
        {
            // The body check catches "session_expired" anywhere in the raw text, in any case, even
            // when Code was not parsed or holds something else.
            return StatusCode == 401 || Code == "unauthorized" || Code == "session_expired" || ContainsToken("session_expired");
        }
    }

    public bool IsUpdateRequired => StatusCode == 426 || Code == "update_required";

    public bool IsDeviceOrProfileBlocked
    {
        get
        {
            // A status alone is not enough: a 404 whose code is not one of these four is not
            // treated as blocked.
            return (StatusCode == 403 || StatusCode == 404) && (Code == "device_banned" || Code == "device_access_denied" || Code == "profile_not_found" || Code == "device_not_found");
        }
    }

    public bool IsRecordingPaused => StatusCode == 409 && Code == "recording_paused";

    public bool IsRecordedBeforeResume => StatusCode == 409 && Code == "recorded_before_resume";

    /// <summary>
    /// A Code of "timeout" counts at any status, and so does any status of 500 or above.
    /// </summary>
    public bool IsRetryable => StatusCode == 408 || Code == "timeout" || StatusCode == 429 || StatusCode == 503 || StatusCode >= 500;

    private bool ContainsToken(string token)
    {
        // A null or empty body is never searched and yields false.
        return !string.IsNullOrEmpty(ResponseBody) && ResponseBody.Contains(token, StringComparison.OrdinalIgnoreCase);
    }
}
