using SimOs.Core.Logging;
using SimOs.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core;


namespace SimOs.Core;

public class AsyncDownloader(
    ILoggerAdapter<AsyncDownloader> logger,
    HttpClient httpClient
) {

    private readonly HttpClient _httpClient = httpClient;

    private readonly ILoggerAdapter<AsyncDownloader> _logger = logger;

    public virtual async Task<bool> DownloadFileAsync(
        string url,
        FileStream destination,
        IProgress<ProgressReport>? progress = null,
        CancellationToken cancellationToken = default
    ) {
        // Set a User-Agent header to mimic a browser, which might be necessary
        // to bypass server-side restrictions.
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");

        // Stopwatch is used to throttle UI progress updates so they do not get spammed.
        Stopwatch progressUpdateStopwatch = new();
        Stopwatch sw = new();
        try {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to the file instead of buffered in memory.
            using var response = await _httpClient
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            // This is null when the server sends no Content-Length. In that case only
            // indeterminate progress can be shown.
            var contentLength = response.Content.Headers.ContentLength;

            await using var download = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            // If no progress is needed, just copy the stream directly.
            if (progress is null) {
                await download.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
                return true;
            } else {
                // If the content length is unknown, we can't calculate progress percentage.
                // We'll report indeterminate progress and copy the stream.
                if (!contentLength.HasValue) {
                    progress.Report(new ProgressReport(0, 0, string.Empty, string.Empty, true, true));
                    await download.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
                    return true;
                }

                // Determinate progress path.
                // 'relativeProgress' is the fraction of the total size (from 0.0 to 1.0).
                var fileName = Path.GetFileName(destination.Name);
                var downloadedSize = $"{ByteSizeHelper.ToString(0d, SimOs.Models.Enums.ByteSizeSystem.Decimal)} / {ByteSizeHelper.ToString(contentLength.Value, SimOs.Models.Enums.ByteSizeSystem.Decimal)} @{ByteSizeHelper.ToString(0d, SimOs.Models.Enums.ByteSizeSystem.Decimal)} /s";
                progress.Report(new ProgressReport(0, 1, fileName, downloadedSize));
                var progressUpdate = new Progress<long>(totalBytes => {
                    // For example, 25,000,000 of 100,000,000 bytes gives 0.25.
                    var relativeProgress = (double)totalBytes / contentLength.Value;
                    // Check a 42ms delay if it has to update, mitigates UI spamming. (24 fps, so it is perceived as smooth)
                    if (progressUpdateStopwatch.ElapsedMilliseconds > 42 || relativeProgress >= 1) {
                        progressUpdateStopwatch.Restart();
                        // Calculate the transfer rate in bytes per second.
                        string presentedFilename = fileName ?? "";
                        // The rate is the average since the copy started. For example, 50,000,000
                        // bytes after 10 s shows as 5 MB/s.
                        string presentedDetail = $"{ByteSizeHelper.ToString(totalBytes, SimOs.Models.Enums.ByteSizeSystem.Decimal)} / {ByteSizeHelper.ToString(contentLength.Value, SimOs.Models.Enums.ByteSizeSystem.Decimal)} @{ByteSizeHelper.ToString(totalBytes / sw.Elapsed.TotalSeconds, SimOs.Models.Enums.ByteSizeSystem.Decimal)} /s";
                        progress.Report(new ProgressReport(relativeProgress, 1, presentedFilename, presentedDetail));
                    }
                });

                progressUpdateStopwatch.Start();
                // The rate clock starts right before the copy, so time spent waiting for headers
                // is not counted in the average.
                sw.Start();

                // Use the custom stream copy extension that supports IProgress<long>.
                // We report the cumulative number of bytes copied, not the percentage.
                await download.CopyToAsync(destination, bufferSize: 81920, progress: progressUpdate, cancellationToken).ConfigureAwait(false);

                progress.Report(new ProgressReport(1, 1, "Completed", string.Empty));

                // Verify that the downloaded file size matches the expected content length.
                if (contentLength.Value == destination.Length) {
                    return true;
                } else {
                    _logger.LogError("Downloaded file size ({0}) does not match the expected size ({1}).", destination.Length, contentLength.Value);
                    return false;
                }
            }
        } catch (Exception ex) {
            // The error is logged with its URL and stack trace, then rethrown, so the caller still
            // sees the original exception.
            _logger.LogError("Error while downloading from '{0}': {1}\r\nStack Trace: {2}",
                url,
                ex.Message,
                ex.StackTrace);
            throw;
        } finally {
            // Both stopwatches are stopped on every exit path, including early returns and
            // exceptions.
            if (sw.IsRunning) sw.Stop();
            if (progressUpdateStopwatch.IsRunning) progressUpdateStopwatch.Stop();
        }
    }
}
