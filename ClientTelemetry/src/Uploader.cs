/*
 * Posts a serialized batch as JSON with a bearer token and maps the result to a SendOutcome. Send
 * returns Retry for any transport failure and rethrows cancellation only when the caller's token
 * requested it. Classify sorts responses into Accepted, Throttled, Retry or Rejected and attaches
 * a parsed Retry-After where relevant.
 */
using System.Net;
using System.Net.Http.Headers;

namespace ClientTelemetry;

public readonly record struct SendOutcome(
    SendStatus Status,
    TimeSpan? RetryAfter = null,
    int HttpStatus = 0);

internal sealed class HttpTransport : ITransport
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;

    public HttpTransport(HttpMessageHandler? handler)
    {
        // A supplied handler is not disposed with the client, so the caller keeps ownership of it.
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = Timeout;
    }

    public SendOutcome Send(Uri url, string bearer, ReadOnlyMemory<byte> body, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            req.Content = new ReadOnlyMemoryContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var res = _http.Send(req, HttpCompletionOption.ResponseHeadersRead, ct);
            return Classify(res);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation from the caller's token propagates. The 15-second client timeout
            // also raises OperationCanceledException, but it falls through to the catch below and
            // becomes Retry.
            throw;
        }
        catch (Exception)
        {
            return new SendOutcome(SendStatus.Retry);
        }
    }

    internal static SendOutcome Classify(HttpResponseMessage res)
    {
        var code = (int)res.StatusCode;
        var retryAfter = RetryAfter(res.Headers.RetryAfter);
        if (code is >= 200 and < 300) return new SendOutcome(SendStatus.Accepted, HttpStatus: code);
        // 401 is treated as retryable, not rejected. 429 is Throttled. 408, 502, 503, 504 and
        // other 5xx codes are Retry. Remaining codes such as 400 or 404 are Rejected.
        return res.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new SendOutcome(SendStatus.Retry, HttpStatus: code),
            HttpStatusCode.TooManyRequests => new SendOutcome(SendStatus.Throttled, retryAfter, code),
            HttpStatusCode.RequestTimeout or HttpStatusCode.BadGateway or
                HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout =>
                new SendOutcome(SendStatus.Retry, retryAfter, code),
            _ when code >= 500 => new SendOutcome(SendStatus.Retry, retryAfter, code),
            _ => new SendOutcome(SendStatus.Rejected, HttpStatus: code),
        };
    }

    internal static TimeSpan? RetryAfter(RetryConditionHeaderValue? h)
    {
        if (h == null) return null;
        // Negative deltas and past dates clamp to zero; a date 30 seconds ahead yields about 30
        // seconds.
        if (h.Delta is { } delta) return delta > TimeSpan.Zero ? delta : TimeSpan.Zero;
        if (h.Date is { } date)
        {
            var d = date - DateTimeOffset.UtcNow;
            return d > TimeSpan.Zero ? d : TimeSpan.Zero;
        }
        return null;
    }
}
