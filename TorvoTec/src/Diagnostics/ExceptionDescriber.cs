/*
 * Turns an exception into one bounded log line, with type-specific fields for API, HTTP and
 * cancellation failures and a generic form for everything else. The switch arms are tried top to
 * bottom, so the first matching type decides the format. Every message goes through Trim, and
 * inner exceptions are walked by DescribeInner.
 */
using System.Net.Http;
using System.Threading.Tasks;
using TorvoTec.Auth;

namespace TorvoTec.Diagnostics;

/// <summary>
/// <see cref="APIClientException.ServerMessage"/> (and sometimes <see cref="Exception.Message"/>)
/// is server-controlled, so messages are compacted and truncated rather than
/// shipping the raw <see cref="Exception.ToString"/>.
/// </summary>
internal static class ExceptionDescriber
{
    /// <summary>
    /// RetryAfter is rounded up to whole seconds, so 2.3 s becomes retry_after_seconds=3. When
    /// there is no RetryAfter, that segment is omitted, and a null Code prints as "-".
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        APIClientException a =>
            $"type={a.GetType().Name} operation={a.Operation} status={a.StatusCode} " +
            $"code:{a.Code ?? "-"} retryable={a.IsRetryable}" +
            $"{(a.RetryAfter is { } r ? $" retry_after_seconds={(int)Math.Ceiling(r.TotalSeconds)}" : "")} " +
            $"message={Trim(a.ServerMessage ?? a.Message)}",
        HttpRequestException h =>
            $"type={h.GetType().Name} status={(h.StatusCode is { } s ? ((int)s).ToString() : "-")} " +
            $"message={Trim(h.Message)} inner={DescribeInner(h.InnerException)}",
        TaskCanceledException => // HttpClient timeouts surface here.
            $"type={ex.GetType().Name} likely_timeout_or_cancelled message={Trim(ex.Message)} " +
            $"inner={DescribeInner(ex.InnerException)}",
        _ => $"type={ex.GetType().Name} message={Trim(ex.Message)} " +
             $"inner={DescribeInner(ex.InnerException)}"
    };

    /// <summary>
    /// Walks at most three levels of the InnerException chain, outermost first, and joins them such
    /// as "IOException:msg &lt;- SocketException:msg". Deeper causes are dropped.
    /// </summary>
    private static string DescribeInner(Exception? inner)
    {
        if (inner is null) return "-";
        var parts = new List<string>();
        for (var current = inner; current is not null && parts.Count < 3; current = current.InnerException)
            parts.Add(current.GetType().Name + ":" + Trim(current.Message));
        return string.Join(" <- ", parts);
    }

    private static string Trim(string message)
    {
        var compact = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // CR and LF become spaces so the entry stays on one line. Messages over 240 characters
        // keep their first 240 plus "...", so a result is at most 243 characters.
        return compact.Length <= 240 ? compact : compact[..240] + "...";
    }
}
