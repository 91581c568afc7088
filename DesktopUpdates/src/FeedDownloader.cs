using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace DesktopUpdates;

// This downloader keeps the partial file of an interrupted download: it asks for the missing byte
// range with an HTTP Range header, and resumes in place on the next attempt. It
// implements Velopack's own IFileDownloader, so Velopack still owns the feed
// parsing, the checksum check and the staging; nothing downloads a second way.

/// <summary>Thrown when a download delivers nothing for <see cref="FeedDownloader.StallTimeout"/>.</summary>
/// <remarks>A <see cref="TimeoutException"/>, deliberately not an <see cref="IOException"/>, so a caller can tell
/// a hung transfer from other failures.</remarks>
internal sealed class UpdateDownloadStalledException : TimeoutException
{
    public UpdateDownloadStalledException(string message)
        : base(message)
    {
    }
}

internal sealed class FeedDownloader : IFileDownloader
{
    // A download that delivers no bytes for this long is dead, not slow.
    internal static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    // How long the feed's own small responses may take.
    internal static readonly TimeSpan FeedReadTimeout = TimeSpan.FromSeconds(30);

    private const string ResumeSuffix = ".resume";

    private const int BufferBytes = 81920;

    private readonly HttpClient _http;

    private readonly UpdateLog _log;

    private long _bytesReceived;

    // Whether the current batch fetched the full release and/or a delta. A delta only counts if nothing
    // else did.
    private int _fullFetched;

    private int _deltaFetched;

    // Resume paths handed to a download right now; stale resume files are only dropped when idle.
    private readonly object _resumeLock = new();

    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    public FeedDownloader(string feedUrl, Func<HttpMessageHandler> createHandler, Action<string>? registerHost, UpdateLog log)
    {
        _log = log;

        if (Uri.TryCreate(feedUrl, UriKind.Absolute, out var feedUri) && registerHost != null)
        {
            registerHost(feedUri.Host);
        }

        // No HttpClient.Timeout — it would also cap the large package download. A transfer that stops
        // sending bytes is detected by the stall watchdog below, while one that is still moving is let to finish.
        _http = new HttpClient(createHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.Add(HttpClientFileDownloader.UserAgent);
    }

    /// <summary>Bytes written to disk this run, across resumes within this run.</summary>
    /// <remarks>A resumed transfer counts only the bytes it had to fetch, not the partial already on disk.</remarks>
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    /// <summary>
    /// Whether the last batch downloaded a delta and no full release.
    /// </summary>
    public bool LastBatchWasDelta => Volatile.Read(ref _deltaFetched) != 0 && Volatile.Read(ref _fullFetched) == 0;

    public void BeginBatch()
    {
        // Reset before each batch so LastBatchWasDelta reflects only the downloads of this batch.
        Volatile.Write(ref _fullFetched, 0);
        Volatile.Write(ref _deltaFetched, 0);
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers, double timeout)
    {
        // The timeout argument from Velopack is not used; feed reads are bounded by
        // FeedReadTimeout instead.
        using var cts = new CancellationTokenSource(FeedReadTimeout);
        using var request = Request(url, headers);
        try
        {
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            throw new TimeoutException($"update feed read timed out after {(int)FeedReadTimeout.TotalSeconds}s");
        }
    }

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers, double timeout)
    {
        using var cts = new CancellationTokenSource(FeedReadTimeout);
        using var request = Request(url, headers);
        try
        {
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            throw new TimeoutException($"update feed read timed out after {(int)FeedReadTimeout.TotalSeconds}s");
        }
    }

    public async Task DownloadFile(string url, string targetFile, Action<int>? progress, IDictionary<string, string>? headers, double timeout, CancellationToken cancelToken = default)
    {
        // Dropping a path's partial while a download still holds it must not happen, so track what is in flight.
        var resumePath = targetFile + ResumeSuffix;
        lock (_resumeLock)
        {
            // Add before the Count check, so this download counts itself and Count == 1 means
            // nothing else is in flight.
            _inFlight.Add(resumePath);
            // Delete partials this batch no longer wants; but only while nothing else holds a resume, or that
            // cleanup would take a download out from under it.
            if (_inFlight.Count == 1)
            {
                // Keeps this download's own partial, so it can still resume; every other .resume
                // file in the folder is deleted.
                DeleteStaleResumeFiles(resumePath);
            }
        }

        try
        {
            await DownloadResumableAsync(url, targetFile, resumePath, progress, headers, cancelToken).ConfigureAwait(false);
        }
        finally
        {
            lock (_resumeLock)
            {
                _inFlight.Remove(resumePath);
            }
        }

        // Classified only after a successful download; if it throws, the batch flags stay
        // unchanged.
        if (Path.GetFileName(targetFile).Contains("-delta.nupkg", StringComparison.OrdinalIgnoreCase))
        {
            Volatile.Write(ref _deltaFetched, 1);
        }
        else
        {
            Volatile.Write(ref _fullFetched, 1);
        }
    }

    private async Task DownloadResumableAsync(string url, string targetFile, string resumePath, Action<int>? progress, IDictionary<string, string>? headers, CancellationToken cancelToken)
    {
        for (var pass = 0; ; pass++)
        {
            // Read the partial's length on every pass, so the retry after a 416 sees the deleted
            // file as zero and asks for the whole file.
            var have = File.Exists(resumePath) ? new FileInfo(resumePath).Length : 0L;

            // Race the transfer against a timer that StallTimeout pushes forward on progress. The timer rides
            // in a source linked to `cancelToken`, so the caller can still stop the transfer.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            stall.CancelAfter(StallTimeout);

            using var request = Request(url, headers);
            if (have > 0)
            {
                // No upper bound: ask for the rest.
                request.Headers.Range = new RangeHeaderValue(have, null);
            }

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancelToken.IsCancellationRequested && stall.IsCancellationRequested)
            {
                throw Stalled(have);
            }

            using (response)
            {
                // The partial does not fit the file on the server; drop it and start over once.
                if (have > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && pass == 0)
                {
                    TryDelete(resumePath);
                    continue;
                }

                response.EnsureSuccessStatusCode();

                // A server may ignore the Range header and answer 200 with the whole body; then
                // the partial is overwritten from byte zero rather than appended, or the file
                // would hold the prefix twice.
                var append = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                // On a 206 the Content-Length covers only the remaining bytes, so the full size
                // comes from Content-Range. For example, with 40,000,000 bytes on disk of a
                // 100,000,000 byte file, total is 100,000,000 and done starts at 40,000,000.
                var total = append ? response.Content.Headers.ContentRange?.Length : response.Content.Headers.ContentLength;
                var done = append ? have : 0L;

                await using (var source = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false))
                {
                    await using var file = new FileStream(resumePath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferBytes, useAsync: true);
                    var buffer = new byte[BufferBytes];
                    var lastPercent = -1;
                    while (true)
                    {
                        int read;
                        try
                        {
                            read = await source.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!cancelToken.IsCancellationRequested && stall.IsCancellationRequested)
                        {
                            throw Stalled(done);
                        }

                        if (read == 0) break;

                        // The write uses the caller's token only, so a stall is detected while
                        // waiting to read and never in the middle of a disk write.
                        await file.WriteAsync(buffer.AsMemory(0, read), cancelToken).ConfigureAwait(false);
                        done += read;
                        Interlocked.Add(ref _bytesReceived, read);

                        // A running transfer is not a stall. Push the deadline on every chunk that lands.
                        stall.CancelAfter(StallTimeout);

                        if (total is > 0)
                        {
                            // done is at most total in a well-formed response; Math.Min caps the
                            // percent at 100 if a server sends more than it announced. For
                            // example, 40,000,000 of 100,000,000 gives 40.
                            var percent = (int)Math.Min(100L, done * 100 / total.Value);
                            // Report only when the whole percent changes, so an 81,920 byte chunk
                            // does not raise the same value again.
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                progress?.Invoke(percent);
                            }
                        }
                    }
                }

                // With no length from the server, total is null and any clean end of stream is
                // taken as complete.
                if (total.HasValue && done != total.Value)
                {
                    // The file only takes its final name on a clean end; the `.resume` stays for the next attempt.
                    throw new IOException($"update download ended at {done} of {total.Value} bytes");
                }

                // The final name appears only after the byte count checks out, so targetFile never
                // holds a partial download.
                File.Move(resumePath, targetFile, overwrite: true);
                progress?.Invoke(100);
                return;
            }
        }
    }

    private static HttpRequestMessage Request(string url, IDictionary<string, string>? headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (headers != null)
        {
            foreach (var (name, value) in headers)
            {
                // Headers are added without validation, so a value the typed header parsers would
                // refuse is still sent as given.
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }

        return request;
    }

    private static UpdateDownloadStalledException Stalled(long bytesOnDisk)
    {
        return new UpdateDownloadStalledException($"update download stalled: no bytes for {(int)StallTimeout.TotalSeconds}s at {bytesOnDisk} bytes");
    }
    
    private void DeleteStaleResumeFiles(string keep)
    {
        try
        {
            var directory = Path.GetDirectoryName(keep);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return;
            }

            foreach (var path in Directory.EnumerateFiles(directory, "*" + ResumeSuffix))
            {
                // Compared ignoring case, matching the OrdinalIgnoreCase set of in-flight paths.
                if (!string.Equals(path, keep, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(path);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LocalOnly($"update download: stale resume cleanup failed: {_log.ExceptionSummary(ex)}");
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            _log.LocalOnly($"update download: delete {Path.GetFileName(path)} failed: {_log.ExceptionSummary(ex)}");
        }
    }
}

/// <summary>
/// Velopack's update discovery and install, behind an app-owned downloader.
/// </summary>
internal sealed class UpdateFeed
{
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(45);

    private readonly UpdateManager _manager;

    private readonly FeedDownloader _downloader;

    private UpdateFeed(UpdateManager manager, FeedDownloader downloader)
    {
        _manager = manager;
        _downloader = downloader;
    }

    /// <summary>
    /// Builds the feed, or returns null with the reason.
    /// </summary>
    public static UpdateFeed? Create(UpdateOptions options, UpdateLog log, out string disabledReason)
    {
        if (!options.FeedEnabled)
        {
            disabledReason = options.FeedDisabledReason;
            return null;
        }

        var feedUrl = options.FeedUrl;
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            disabledReason = "no_feed_url";
            return null;
        }

        try
        {
            var downloader = new FeedDownloader(feedUrl!, options.CreateHttpHandler, options.RegisterFeedHost, log);
            var manager = new UpdateManager(
                new SimpleWebSource(feedUrl!, downloader, 5),
                null,
                locator: null);

            // Not an installed app, e.g. a dev build.
            if (!manager.IsInstalled)
            {
                disabledReason = "not_installed";
                return null;
            }

            disabledReason = "";
            return new UpdateFeed(manager, downloader);
        }
        catch (Exception ex)
        {
            // Only the exception type name goes into the reason, not its message.
            disabledReason = "init_failed:" + ex.GetType().Name;
            return null;
        }
    }

    public long BytesReceived => _downloader.BytesReceived;

    public Task<UpdateInfo?> CheckAsync(CancellationToken ct)
    {
        // Bound the check so a dead feed can't stall the caller.
        return _manager.CheckForUpdatesAsync().WaitAsync(CheckTimeout, ct);
    }

    public Task DownloadAsync(UpdateInfo info, CancellationToken ct)
    {
        _downloader.BeginBatch();
        return _manager.DownloadUpdatesAsync(info, progress: null, cancelToken: ct);
    }

    public bool LastDownloadWasDelta => _downloader.LastBatchWasDelta;

    public VelopackAsset? Staged => _manager.UpdatePendingRestart;

    // Compares the pending asset's version with the requested release.
    public bool IsStaged(UpdateInfo info)
    {
        var pending = Staged;
        // Only the version is compared; any pending asset with the target full release's version
        // counts as staged.
        return pending != null && pending.Version == info.TargetFullRelease.Version;
    }

    public void InstallAndRelaunch(VelopackAsset asset, string[] restartArgs)
    {
        _manager.WaitExitThenApplyUpdates(asset, silent: true, restart: true, restartArgs);
    }

    /// <summary>Installs the staged asset when this process exits, without relaunching.</summary>
    public void InstallOnExit(VelopackAsset asset)
    {
        _manager.WaitExitThenApplyUpdates(asset, silent: true, restart: false);
    }
}

/// <summary>
/// The update flow's log, routed to the host's sinks.
/// </summary>
/// <remarks>Callers' member, file and line are passed through, so log lines keep their source location.</remarks>
internal sealed class UpdateLog
{
    private readonly UpdateLogSink _line;

    private readonly UpdateLogSink _localLine;

    private readonly Func<Exception, string> _summary;

    private UpdateLog(UpdateLogSink line, UpdateLogSink localLine, Func<Exception, string> summary)
    {
        _line = line;
        _localLine = localLine;
        _summary = summary;
    }

    public static UpdateLog From(UpdateOptions options)
    {
        return new UpdateLog(options.Log, options.LocalLog, options.ExceptionSummary);
    }

    // Exception-safe: a throwing logger must not become a fault in the update flow.
    public void Update(string msg, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string filePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            _line(msg, memberName, filePath, lineNumber);
        }
        catch
        {
            // A throwing logger must not become a fault in the update flow.
        }
    }

    // Exception-safe, just like Update.
    public void LocalOnly(string msg, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string filePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            _localLine(msg, memberName, filePath, lineNumber);
        }
        catch
        {
            // A throwing logger must not become a fault in the update flow.
        }
    }

    // Host-provided safe summary, with the exception's type and message as fallback.
    public string ExceptionSummary(Exception ex)
    {
        try
        {
            return _summary(ex);
        }
        catch
        {
            // Used when the host's summary itself throws, so a summary is always returned.
            return ex.GetType().Name + ": " + ex.Message;
        }
    }
}
