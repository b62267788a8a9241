/*
 * Downloads over HTTP with WebClient in several styles: whole files into memory with progress,
 * files to disk with hash checks and retries, background downloads that report progress deltas,
 * JSON deserialization, and a size query. GetServerFileSize keeps its client in a shared static
 * field so that CancellAllRequests can abort it, which allows one such query at a time. The other
 * methods create their own clients.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
namespace ApplicationUpdater.Shared.Helpers
{
    public static class WebServiceHelper
    {
        const int MAX_RETRIES = 3;
        private static WebClient webClient;

        public static async Task<byte[]> DownloadFileAsync(string url, Action<float> onProgress = null, Action onFinish = null)
        {
            var fileClient = new WebClient();

            fileClient.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs e)
            {
                // ProgressPercentage runs from 0 to 100 and is rescaled to 0–1 for the callback.
                onProgress?.Invoke(e.ProgressPercentage / 100.0f);
            };

            // onFinish runs on success and on failure alike, and the exception is rethrown
            // unchanged.
            try
            {
                var staticFileData = await fileClient.DownloadDataTaskAsync(url);
                fileClient.Dispose();

                onFinish?.Invoke();
                return staticFileData;
            }
            catch(WebException)
            {
                fileClient.Dispose();
                onFinish?.Invoke();
                throw;
            }
            catch
            {
                fileClient.Dispose();
                onFinish?.Invoke();
                throw;
            }
        }

        public static async Task<bool> DownloadFileAndVerify(string url, string filePath, string hash, CancellationToken cancellationToken = default)
        {
            var retryCount = MAX_RETRIES;
            var success = false;
            List<string> errors = new List<string>();

            // Makes up to MAX_RETRIES attempts. Each attempt deletes any old file and downloads
            // afresh, and succeeds only when the file's MD5 equals hash, so a mismatch is retried
            // like a network error. hash must be lowercase hex, as CalculateFileHash produces.
            while (!success && retryCount > 0)
            {
                try
                {
                    FileHelper.DeleteFile(filePath);
                    FileHelper.CreateDirectory(Path.GetDirectoryName(filePath));
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(url, filePath);
                    }

                    success = FileHelper.CalculateFileHash(filePath) == hash;
                }
                catch(WebException e)
                {
                    errors.Add(e.Message);
                }

                // The backoff doubles. After the first failure retryCount drops to 2 and it waits
                // 2^(3-2) = 2 s; after the second it drops to 1 and waits 4 s. After the third it
                // reaches 0 and the loop ends without waiting. Cancellation only interrupts these
                // waits, by throwing TaskCanceledException.
                if (!success && --retryCount > 0)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, MAX_RETRIES - retryCount)), cancellationToken);
            }

            if (!success)
                throw new Exception("Failed to download file: " + url + Environment.NewLine +"Details:"+ Environment.NewLine +string.Join(Environment.NewLine,errors));

            return true;
        }

        /// <summary>
        /// Starts the download and returns immediately; completion is signalled only through
        /// onFinish.
        /// </summary>
        public static void DownloadFile(string url, string filePath, Action<float> onProgressDT = null, Action onFinish = null)
        {
            var client = new WebClient();

            float lastProgress = 0f;

            client.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs e)
            {
                float progress = e.ProgressPercentage / 100.0f;
                // Callbacks get the change since the last event, so summing them gives the overall
                // progress. For example, reports at 25% then 60% pass 0.25 then 0.35.
                float deltaProgress = progress - lastProgress;
                lastProgress = progress;
                
                onProgressDT?.Invoke(deltaProgress);
            };
            
            client.DownloadFileCompleted += delegate (object sender, System.ComponentModel.AsyncCompletedEventArgs e)
            {
                // A failed or cancelled download leaves no file behind, so the caller can tell it apart
                if (e.Error != null || e.Cancelled)
                    FileHelper.DeleteFile(filePath);
                onFinish?.Invoke();
                client.Dispose();
                client = null;
            };
            
            try
            {
                FileHelper.DeleteFile(filePath);
                FileHelper.CreateDirectory(Path.GetDirectoryName(filePath));
                client.DownloadFileAsync(new Uri(url), filePath);
            }
            catch
            {
                // A failure while starting never reaches DownloadFileCompleted, so onFinish and
                // disposal happen here before rethrowing.
                onFinish?.Invoke();
                client.Dispose();
                client = null;
                throw;
            }
        }

        public static async Task<T> DownloadJsonFile<T>(string url, Action<float> progress = null)
        {
            Logger.Log("Downloading:" + url);
            var fileData = await DownloadFileAsync(url, progress);
            var asString = System.Text.Encoding.UTF8.GetString(fileData);
            // The bytes are decoded as UTF-8 before Json.NET deserializes them; the progress
            // callback receives values from 0 to 1.
            return JsonConvert.DeserializeObject<T>(asString);
        }

        public static async Task<long> GetServerFileSize(string url)
        {
            // The static client is shared with CancellAllRequests, so a second concurrent call is
            // refused rather than overwriting it.
            if (webClient != null)
                throw new Exception("WebClient already in use");

            webClient = new WebClient();
            try
            {
                // Opening the response is enough to read the headers, and the body stream is
                // disposed unread. A missing Content-Length header converts from null to 0.
                using var response = await webClient.OpenReadTaskAsync(new Uri(url));
                return Convert.ToInt64(webClient.ResponseHeaders["Content-Length"]);
            }
            finally
            {
                webClient?.Dispose();
                webClient = null;
            }
        }

        public static void CancellAllRequests()
        {
            // Only affects the size query's client; downloads started by the other methods are not
            // tracked here.
            webClient?.CancelAsync();
            webClient?.Dispose();
            webClient = null;
        }
    }
}
