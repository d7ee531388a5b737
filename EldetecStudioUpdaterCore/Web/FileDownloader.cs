/*
 * Streams one HTTP resource to a local file and reports the status code, with the response body as
 * error text when the server refuses the request. WebRequestResult carries that outcome, and its
 * ErrorResponse is empty on success.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Eldetec.StudioUpdater.Core.Web
{
    internal class FileDownloader
    {
        private readonly HttpClient httpClient;
        private const int DefaultTimeOutInSeconds = 180;

        public FileDownloader()
        {
            // Each downloader owns its own HttpClient with a 180-second timeout.
            httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(DefaultTimeOutInSeconds) };
        }

        public async Task<WebRequestResult> DownloadFileAsync(Uri fileRemotePath, string fileLocalPath, CancellationToken cancellationToken)
        {
            // A cancelled token throws before the arguments are checked; an empty local path is
            // rejected as ArgumentNullException too.
            cancellationToken.ThrowIfCancellationRequested();

            if (fileRemotePath == null)
            {
                throw new ArgumentNullException(nameof(fileRemotePath));
            }

            if (string.IsNullOrEmpty(fileLocalPath))
            {
                throw new ArgumentNullException(nameof(fileLocalPath));
            }

            // ResponseHeadersRead returns once headers arrive, so the body is copied to disk as it
            // streams rather than buffered in memory; the token covers only this request, not the
            // copy below.
            using (var response = await httpClient.GetAsync(fileRemotePath, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var errorResponse = await ReadErrorFromResponseAsync(response).ConfigureAwait(false);

                    // On failure no local file is created or changed.
                    return new WebRequestResult(response.StatusCode, errorResponse);
                }

                // File.Open with FileMode.Create truncates any existing file at the local path
                // before the copy begins.
                using (var webStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var writeStream = File.Open(fileLocalPath, FileMode.Create))
                {
                    await webStream.CopyToAsync(writeStream).ConfigureAwait(false);
                }

                return new WebRequestResult(response.StatusCode, string.Empty);
            }
        }

        private static async Task<string> ReadErrorFromResponseAsync(HttpResponseMessage response)
        {
            using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var responseStreamReader = new StreamReader(responseStream))
            {
                return await responseStreamReader.ReadToEndAsync().ConfigureAwait(false);
            }
        }
    }

    public class WebRequestResult
    {
        public WebRequestResult(HttpStatusCode statusCode, string errorResponse)
        {
            StatusCode = statusCode;
            ErrorResponse = errorResponse;
        }

        public HttpStatusCode StatusCode { get; private set; }
        public string ErrorResponse { get; private set; }
    }
}
