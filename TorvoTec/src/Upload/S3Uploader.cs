/*
 * Streams recording files to presigned S3 URLs with HTTP PUT, either as a whole file or as one
 * byte range per multipart part. Both public methods open the file, wrap it in a
 * progress-reporting HttpContent and pass it to PutAsync. PutAsync sends on one shared static
 * HttpClient and turns any non-success status into an S3UploadException. That exception sorts the
 * status and response body into an S3UploadFailure, so callers can branch on the kind of failure.
 * After each buffer is written, progress callbacks receive the bytes sent so far and the expected
 * total.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using TorvoTec.Net;

namespace TorvoTec.Upload;

/// <summary>
/// Raw PUT of a recording file to a presigned S3 URL.
/// </summary>
public static class S3Uploader
{
    /// <summary>
    /// Created once and shared by every upload. Its handler and timeout are fixed at type
    /// initialization, so a later change to the configured timeout does not reach this client.
    /// </summary>
    private static readonly HttpClient _http = CreateClient();

    public static async Task UploadFileAsync(string filePath,
                                             string presignedUrl,
                                             string contentType,
                                             IReadOnlyDictionary<string, string>? extraHeaders = null,
                                             Action<long, long>? onProgress = null,
                                             CancellationToken ct = default)
    {
        using var fs = File.OpenRead(filePath);
        // Uses a 65536-byte buffer. A file stream is seekable, so the content reports the file's
        // full length and the request carries a matching Content-Length.
        using var content = new ProgressStreamContent(fs, 65536, onProgress);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // The response is disposed at once. A non-success status has already thrown inside
        // PutAsync, so reaching this line means the store accepted the body.
        using var _ = await PutAsync(content, presignedUrl, extraHeaders,
            Path.GetFileName(filePath), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uploads one exact byte range to its presigned S3 part URL. Parts
    /// are streamed from a subrange, so a large segment never
    /// needs to be chunked into temporary files.
    /// </summary>
    public static async Task<string> UploadFilePartAsync(string filePath,
                                                         long offset,
                                                         long length,
                                                         string presignedUrl,
                                                         IReadOnlyDictionary<string, string>? extraHeaders = null,
                                                         Action<long, long>? onProgress = null,
                                                         CancellationToken ct = default,
                                                         int? partNumber = null)
    {
        using var fs = File.OpenRead(filePath);
        // Rejects bad ranges before any network call. With a 100-byte file, offset 90 and length
        // 20 give 110 > 100 and throw, and a zero-length part also throws.
        if (offset < 0 || length <= 0 || offset + length > fs.Length)
        {
            throw new InvalidOperationException(
                $"Invalid upload range for {Path.GetFileName(filePath)}: offset={offset}, length={length}, file_length={fs.Length}");
        }
        // Puts the stream at the start of the part, because the ranged content reads forward from
        // the current position and never seeks.
        fs.Seek(offset, SeekOrigin.Begin);
        using var content = new RangedProgressStreamContent(fs, length, 65536, onProgress);
        using var response = await PutAsync(content, presignedUrl, extraHeaders,
            Path.GetFileName(filePath), ct, partNumber).ConfigureAwait(false);
        // ToString on the ETag value keeps its quotes, so a tag abc comes back as "abc" in quotes.
        // A response with no ETag header yields an empty string.
        return response.Headers.ETag?.ToString() ?? "";
    }

    /// <summary>
    /// Sends one PUT and returns the response only on a success status, and the caller then owns
    /// and disposes it. On failure the response is disposed here after its body is read.
    /// </summary>
    private static async Task<HttpResponseMessage> PutAsync(
        HttpContent content,
        string presignedUrl,
        IReadOnlyDictionary<string, string>? extraHeaders,
        string fileName,
        CancellationToken ct,
        int? partNumber = null)
    {
        // Runs before each send and before the request is built, so ResilientDns has seen this URL
        // before the client's handler from ResilientDns.CreateHandler processes the request.
        ResilientDns.RegisterPresignedAuthority(presignedUrl);
        // The request is pinned to HTTP/1.1 with an exact version policy, so this request is not
        // upgraded to another protocol version and does not fall back to one.
        using var req = new HttpRequestMessage(HttpMethod.Put, presignedUrl)
        {
            Content = content,
            Version = HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact,
        };
        // Disable 100-continue: adds a round trip per PUT with no
        // benefit for a single S3 hop.
        req.Headers.ExpectContinue = false;
        if (extraHeaders is not null)
        {
            foreach (var (k, v) in extraHeaders)
            {
                // Don't overwrite the content-type we set.
                if (k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                // The result is not checked, so a header that the request header collection
                // refuses is skipped without an error.
                req.Headers.TryAddWithoutValidation(k, v);
            }
        }

        // ResponseHeadersRead lets the call complete as soon as headers arrive. The body is read
        // only on the error path, and the token covers both the send and that read.
        var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // Buffer the error body so the thrown exception can surface
            // the storage service's error details.
            using (resp)
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // partNumber is null for whole-file uploads and for part uploads whose caller
                // omitted it.
                throw new S3UploadException(resp.StatusCode, fileName, body, partNumber);
            }
        }
        return resp;
    }

    private static HttpClient CreateClient()
    {
        return new HttpClient(ResilientDns.CreateHandler())
        {
            // Configurable timeout — segment uploads over slow links
            // can legitimately take longer than HttpClient's default.
            Timeout = TimeSpan.FromMinutes(AppConfig.S3UploadTimeoutMinutes),
        };
    }
}

/// <summary>
/// Stream wrapper that fires <c>onProgress(sent, total)</c> after every
/// write so the upload service can forward byte-level progress to the
/// recorder.
/// </summary>
internal sealed class ProgressStreamContent : HttpContent
{
    private readonly Stream _source;
    private readonly int _bufferSize;
    private readonly Action<long, long>? _onProgress;

    public ProgressStreamContent(Stream source, int bufferSize, Action<long, long>? onProgress)
    {
        _source = source;
        _bufferSize = bufferSize;
        _onProgress = onProgress;
    }

    /// <summary>
    /// Copies the source in buffer-sized reads and reports after every write. The total is -1 for a
    /// non-seekable source. Otherwise it is the stream's whole Length, so progress reaches the
    /// total only when reading started at position 0.
    /// </summary>
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        var buffer = new byte[_bufferSize];
        long totalSent = 0;
        long totalBytes = _source.CanSeek ? _source.Length : -1;
        int read;
        while ((read = await _source.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            totalSent += read;
            _onProgress?.Invoke(totalSent, totalBytes);
        }
    }

    /// <summary>
    /// Returning false leaves the length unknown, so HttpClient sends the body without a
    /// Content-Length, using chunked encoding under HTTP/1.1.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        if (_source.CanSeek)
        {
            length = _source.Length;
            return true;
        }
        length = -1;
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        // The content owns the source stream and closes it when the content is disposed.
        if (disposing) _source.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Sends exactly the given number of bytes from the source's current position and reports progress
/// against that length. Unlike ProgressStreamContent, it leaves the source open on dispose.
/// </summary>
internal sealed class RangedProgressStreamContent : HttpContent
{
    private readonly Stream _source;
    private readonly long _length;
    private readonly int _bufferSize;
    private readonly Action<long, long>? _onProgress;

    public RangedProgressStreamContent(Stream source, long length, int bufferSize,
                                       Action<long, long>? onProgress)
    {
        _source = source;
        _length = length;
        _bufferSize = bufferSize;
        _onProgress = onProgress;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        var buffer = new byte[_bufferSize];
        long sent = 0;
        while (sent < _length)
        {
            // Never reads past the range. With a length of 100000 and a 65536-byte buffer, the
            // first read asks for 65536 bytes and the second for 34464.
            var wanted = (int)Math.Min(buffer.Length, _length - sent);
            var read = await _source.ReadAsync(buffer.AsMemory(0, wanted)).ConfigureAwait(false);
            // A source that ends early aborts the body, rather than sending a short part that
            // would disagree with the declared Content-Length.
            if (read <= 0)
                throw new EndOfStreamException($"Source ended after {sent} bytes while {_length} bytes were required.");
            await stream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            sent += read;
            _onProgress?.Invoke(sent, _length);
        }
    }

    /// <summary>
    /// Always reports the range length, so Content-Length is the size of the part and not the size
    /// of the file.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = _length;
        return true;
    }
}

public sealed partial class S3UploadException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string FileName { get; }
    public string ResponseBody { get; }
    public int? PartNumber { get; }
    public S3UploadFailure Failure { get; }

    public S3UploadException(HttpStatusCode statusCode, string fileName, string body, int? partNumber)
        : base(BuildMessage(statusCode, fileName, body))
    {
        StatusCode = statusCode;
        FileName = fileName;
        ResponseBody = body;
        PartNumber = partNumber;
        // Classified once, at construction, from the same status and body that built the message.
        Failure = Classify(statusCode, body);
    }

    /// <summary>
    /// Arms are tried from top to bottom, so a 400 body that contains both BadDigest and
    /// SignatureDoesNotMatch yields DigestMismatch. Codes match as case-insensitive substrings
    /// anywhere in the body. A 404 or 400 with no matching code falls through to Other.
    /// </summary>
    internal static S3UploadFailure Classify(HttpStatusCode statusCode, string body)
    {
        bool Has(params string[] codes) =>
            body is not null &&
            codes.Any(code => body.Contains(code, StringComparison.OrdinalIgnoreCase));

        return statusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                => S3UploadFailure.PresignRejected,
            HttpStatusCode.PreconditionFailed
                => S3UploadFailure.ObjectExists,
            HttpStatusCode.RequestEntityTooLarge
                => S3UploadFailure.PayloadTooLarge,
            HttpStatusCode.NotFound when Has("NoSuchUpload")
                => S3UploadFailure.NoSuchUpload,
            HttpStatusCode.BadRequest when Has("BadDigest", "XAmzContentSHA256Mismatch")
                => S3UploadFailure.DigestMismatch,
            HttpStatusCode.BadRequest when Has(
                    "SignatureDoesNotMatch", "ExpiredToken", "RequestTimeTooSkewed",
                    "AuthorizationHeaderMalformed", "InvalidToken")
                => S3UploadFailure.PresignRejected,
            _ => S3UploadFailure.Other,
        };
    }

    private static string BuildMessage(HttpStatusCode statusCode, string fileName, string responseBody)
    {
        // A 403 for seg.mp4 gives "Upload failed with HTTP 403 for seg.mp4". An empty or
        // whitespace-only body leaves the message at just that.
        var message = $"Upload failed with HTTP {(int)statusCode} for {fileName}";
        if (string.IsNullOrWhiteSpace(responseBody))
            return message;

        // Surface the first 500 chars of the body, with newlines
        // flattened so the log line stays single-entry grep-able.
        var flat = responseBody.Replace("\r", " ", StringComparison.Ordinal)
                               .Replace("\n", " ", StringComparison.Ordinal)
                               .Trim();
        // A flattened body of 620 chars is cut to its first 500 chars plus "...", while a body of
        // exactly 500 chars is kept whole.
        const int cap = 500;
        if (flat.Length > cap)
            return message + ": " + flat[..cap] + "...";
        return message + ": " + flat;
    }
}
