/*
 * Downloads files over HTTP with an HttpClient that the caller supplies or that is created here.
 * DownloadAsync streams the body into a ".download" file beside the destination and reports
 * cumulative progress as DownloadProgressInfo. It checks the byte count against Content-Length and
 * only then replaces the destination, so a failure during transfer leaves an existing destination
 * untouched and removes the partial file. TryDownloadTextAsync fetches a whole body as a string
 * and returns 404 and other error statuses as results, not exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace OpenAutoPatchCompat.Core
{
    public sealed class PatchDownloadService
    {
        private readonly HttpClient _httpClient;

        public PatchDownloadService(HttpClient httpClient = null)
        {
            // A client created here is kept for the service's lifetime; the service never disposes
            // it.
            _httpClient = httpClient ?? new HttpClient();
        }

        public async Task DownloadAsync(
            Uri fileUri,
            string destinationPath,
            IProgress<DownloadProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A partial file from an earlier attempt is deleted first, so each download starts
            // from zero rather than resuming.
            var tempPath = destinationPath + ".download";
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed in 80
                // KB chunks instead of buffered. EnsureSuccessStatusCode turns any non-2xx status
                // into an exception, which reaches the cleanup below.
                using (var response = await _httpClient.GetAsync(
                    fileUri,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();

                    // ContentLength is null when the server sends no length. In that case progress
                    // percentages read 0 and the size check is skipped.
                    var totalBytes = response.Content.Headers.ContentLength;
                    // The file stream is opened with FileShare.None and asynchronous I/O, which
                    // suits the awaited writes and keeps others out of the partial file.
                    using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var fileStream = new FileStream(
                        tempPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        81920,
                        true))
                    {
                        var buffer = new byte[81920];
                        long totalRead = 0;

                        while (true)
                        {
                            var read = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                            if (read <= 0)
                            {
                                break;
                            }

                            await fileStream.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                            totalRead += read;
                            if (progress != null)
                            {
                                progress.Report(new DownloadProgressInfo(totalRead, totalBytes));
                            }
                        }

                        await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                        // A short body, such as 900 of a declared 1000 bytes, throws here, so the
                        // temp file is deleted and never promoted.
                        if (totalBytes.HasValue && totalRead != totalBytes.Value)
                        {
                            throw new IOException(
                                string.Format(
                                    "Downloaded file size mismatch. Expected {0} bytes but received {1} bytes.",
                                    totalBytes.Value,
                                    totalRead));
                        }

                        // This final report is sent even for an empty body, where the loop
                        // reported nothing.
                        if (progress != null)
                        {
                            progress.Report(new DownloadProgressInfo(totalRead, totalBytes));
                        }
                    }
                }

                // File.Move with two arguments does not overwrite, so an existing destination is
                // deleted first.
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                File.Move(tempPath, destinationPath);
            }
            catch
            {
                // Cleanup errors are swallowed so that the caller sees the original exception,
                // which the bare throw rethrows unchanged.
                if (File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch
                    {
                    }
                }

                throw;
            }
        }

        public async Task<TextDownloadResult> TryDownloadTextAsync(Uri fileUri, CancellationToken cancellationToken)
        {
            // ResponseContentRead buffers the whole body before returning. Network errors and
            // cancellation still throw.
            using (var response = await _httpClient.GetAsync(
                fileUri,
                HttpCompletionOption.ResponseContentRead,
                cancellationToken).ConfigureAwait(false))
            {
                // 404 gets its own result kind. Other error statuses go to Failed with the numeric
                // status and reason phrase.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return TextDownloadResult.NotFound();
                }

                if (!response.IsSuccessStatusCode)
                {
                    return TextDownloadResult.Failed((int)response.StatusCode, response.ReasonPhrase);
                }

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return TextDownloadResult.Success(content);
            }
        }
    }
}
