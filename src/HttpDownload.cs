/*
 * Wraps HttpWebRequest for the updater: process-wide connection settings, plain and conditional
 * text GETs, byte GETs, and a resumable streamed file download with cooperative pause and
 * cancellation. Every request is built by Create, which applies one timeout, the program's user
 * agent and a cache bypass. Responses outside 2xx become WebException, and IsNotFound and
 * IsTransient classify failures from status codes and message text so callers can choose between
 * giving up and retrying. ServicePointManager settings mostly affect connections opened after they
 * are set, so Configure belongs before the first request.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SyveZo.Updater
{
    internal static class HttpDownload
    {
        public static void Configure()
        {
            // Limits HttpWebRequest connections in the whole process to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Parallel GETs against the same updater host (off the UI thread).
            ServicePointManager.DefaultConnectionLimit = 32;
            // Skips the Expect: 100-continue handshake, which only delays requests that carry a
            // body.
            ServicePointManager.Expect100Continue = false;
            // Turning off Nagle sends small packets at once instead of batching them.
            ServicePointManager.UseNagleAlgorithm = false;
        }

        public static string GetString(string url, int timeoutMs)
        {
            using (var r = (HttpWebResponse)Create(url, timeoutMs).GetResponse())
            using (var s = r.GetResponseStream())
            using (var reader = new StreamReader(s, Encoding.UTF8))
            {
                // Catches a non-2xx status that still produced a response, such as a redirect that
                // was not followed; most 4xx and 5xx statuses already throw from GetResponse.
                if ((int)r.StatusCode < 200 || (int)r.StatusCode >= 300)
                    throw new WebException("HTTP " + (int)r.StatusCode + " " + url);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Conditional GET. Returns null on 304 Not Modified (caller keeps its
        /// in-memory copy). A null / DateTime.MinValue If-Modified-Since means
        /// plain GET; otherwise send RFC 2616 If-Modified-Since and expect a
        /// text body or 304.
        /// </summary>
        public static string GetStringIfChanged(string url, DateTime? ifModifiedSinceUtc, int timeoutMs)
        {
            var req = Create(url, timeoutMs);
            if (ifModifiedSinceUtc.HasValue)
            {
                var d = ifModifiedSinceUtc.Value;
                // Dates in year 1601 or earlier, including DateTime.MinValue, send a plain GET
                // with no condition.
                if (d.Year > 1601)
                {
                    // Request header format is always IMF-fixdate GMT; .NET
                    // converts the local DateTime in IfModifiedSince.
                    var utc = DateTime.SpecifyKind(d, DateTimeKind.Utc);
                    // The value is taken as UTC whatever its Kind, then made local for the setter;
                    // 12:00 UTC goes out as "12:00:00 GMT".
                    req.IfModifiedSince = utc.ToLocalTime();
                }
            }

            try
            {
                using (var r = (HttpWebResponse)req.GetResponse())
                using (var s = r.GetResponseStream())
                using (var reader = new StreamReader(s, Encoding.UTF8))
                {
                    // HttpWebRequest normally throws on 304, so the catch below handles the same
                    // case as well.
                    if (r.StatusCode == HttpStatusCode.NotModified)
                        return null;
                    if ((int)r.StatusCode < 200 || (int)r.StatusCode >= 300)
                        throw new WebException("HTTP " + (int)r.StatusCode + " " + url);
                    return reader.ReadToEnd();
                }
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                try
                {
                    // A 304 reported through the exception means the caller's copy is current, so
                    // null is returned as on the direct path.
                    if (resp != null && resp.StatusCode == HttpStatusCode.NotModified)
                        return null;
                }
                finally
                {
                    // Close the HTTP connection; leaving the failed response
                    // half-open can cause the next keep-alive request to hang.
                    if (resp != null)
                        resp.Dispose();
                }
                // Any other failure, timeouts included, is rethrown with its original stack.
                throw;
            }
        }

        public static byte[] GetBytes(string url, int timeoutMs)
        {
            using (var r = (HttpWebResponse)Create(url, timeoutMs).GetResponse())
            using (var s = r.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                if ((int)r.StatusCode < 200 || (int)r.StatusCode >= 300)
                    throw new WebException("HTTP " + (int)r.StatusCode + " " + url);
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Streams url to destPath. Resumes with Range header if partial file exists
        /// and is smaller than expectedSize. onBytes called with bytes just read.
        /// pause: when non-null and not set, the loop blocks (cooperative pause).
        /// Throws IOException on short/long size mismatch after success.
        /// </summary>
        public static void DownloadFile(string url, string destPath, long expectedSize,
            Action<int> onBytes, CancellationToken ct, ManualResetEventSlim pause = null)
        {
            // Creating the folder first lets both the length check and FileMode.Create work on a
            // fresh path.
            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
            long existing = 0;
            // Reads the current partial length through IoRetry.Run with an argument of 10; a
            // missing file counts as 0 bytes.
            IoRetry.Run(() => {
                existing = File.Exists(destPath) ? new FileInfo(destPath).Length : 0;
            }, 10);

            // An expectedSize of 0 or less means the size is unknown: no skip, no truncation and
            // no final size check.
            if (expectedSize > 0 && existing == expectedSize)
                return; // already complete
            // A file longer than expected cannot be a prefix of the object, so it is deleted and
            // fetched from the start.
            if (expectedSize > 0 && existing > expectedSize)
            {
                IoRetry.Delete(destPath);
                existing = 0;
            }

            // 30 s to obtain a response, then each stream read or write may take up to 120 s.
            var req = Create(url, 30000);
            req.ReadWriteTimeout = 120000;
            // Asks for bytes from existing to the end; with 1000 bytes on disk the header is
            // "Range: bytes=1000-".
            if (existing > 0)
                req.AddRange(existing);

            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
                // If the server ignores Range and answers 200, the file is recreated, since
                // appending the full body would duplicate the prefix; with 1000 of 5000 bytes
                // present, 206 appends 4000 bytes while 200 rewrites all 5000.
                var status = resp.StatusCode;
                // 206 = Range honored; 200 = full restart
                var mode = (status == HttpStatusCode.OK && existing > 0)
                    ? FileMode.Create
                    : (existing > 0 ? FileMode.Append : FileMode.Create);
                // Any other status is thrown as a ProtocolError WebException carrying the
                // response.
                if (status != HttpStatusCode.OK && status != HttpStatusCode.PartialContent)
                    throw new WebException("HTTP " + (int)status + " " + url, null,
                        WebExceptionStatus.ProtocolError, resp);

                // FileShare.None keeps other handles off the file while it is being written.
                using (var fs = IoRetry.Open(destPath, mode, FileAccess.Write, FileShare.None, 65536))
                using (var s = resp.GetResponseStream())
                {
                    var buf = new byte[65536];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Cancellation is checked once per chunk, after Read returns; a stalled
                        // read is bounded only by ReadWriteTimeout.
                        ct.ThrowIfCancellationRequested();
                        // While the event is reset the loop waits in 200 ms slices; the chunk
                        // already read stays in buf and is written after resume, so no bytes are
                        // lost, and Wait throws OperationCanceledException on cancel.
                        if (pause != null)
                        {
                            while (!pause.IsSet)
                            {
                                ct.ThrowIfCancellationRequested();
                                pause.Wait(200, ct);
                            }
                        }
                        fs.Write(buf, 0, n);
                        // Reports each chunk size, at most 65536 bytes, for progress.
                        if (onBytes != null) onBytes(n);
                    }
                    fs.Flush();
                }
            }
            finally
            {
                if (resp != null)
                    resp.Dispose();
            }

            // Catches short or overlong results; 4999 of 5000 bytes throws IOException and leaves
            // the partial file on disk for the next attempt to resume.
            if (expectedSize > 0)
            {
                long len = new FileInfo(destPath).Length;
                if (len != expectedSize)
                    throw new IOException("download size " + len + " != " + expectedSize + " for " + url);
            }
        }

        /// <summary>HTTP 404 — object missing on the server.</summary>
        public static bool IsNotFound(Exception ex)
        {
            if (ex == null) return false;
            string m = ex.Message ?? "";
            // "(404)" matches the message .NET puts in a WebException for Not Found; the other two
            // patterns match messages built in this class.
            if (m.IndexOf("(404)", StringComparison.Ordinal) >= 0) return true;
            if (m.IndexOf(" 404 ", StringComparison.Ordinal) >= 0) return true;
            if (m.IndexOf("HTTP 404", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Walks down the InnerException chain before falling back to the numeric status.
            if (ex.InnerException != null && IsNotFound(ex.InnerException)) return true;
            return TryStatusCode(ex) == 404;
        }

        /// <summary>
        /// True for brief origin/mirror hiccups: 503/502/504, network blips, timeouts.
        /// 404 is never transient.
        /// </summary>
        public static bool IsTransient(Exception ex)
        {
            if (ex == null) return false;
            // Checked first so a missing object is never retried, even when wrapped inside another
            // exception.
            if (IsNotFound(ex)) return false;
            // Anything IoRetry.IsBusy accepts is treated as transient.
            if (IoRetry.IsBusy(ex)) return true;

            var we = ex as WebException;
            // A non-web exception is transient only if something in its inner chain is.
            if (we == null)
                return ex.InnerException != null && IsTransient(ex.InnerException);

            switch (we.Status)
            {
                // Network-level failures where no usable HTTP status exists.
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return true;
                default:
                    break;
            }

            var st = TryStatusCode(ex);
            // Request timeout, too early, too many requests, and the 500, 502, 503 and 504 server
            // errors.
            if (st == 408 || st == 425 || st == 429 || st == 500 || st == 502 || st == 503 || st == 504)
                return true;
            // Message fallback when no status can be read; "HTTP 503 " built above matches " 503
            // ".
            var m = we.Message ?? "";
            if (m.IndexOf("(503)", StringComparison.Ordinal) >= 0
                || m.IndexOf("(502)", StringComparison.Ordinal) >= 0
                || m.IndexOf("(504)", StringComparison.Ordinal) >= 0
                || m.IndexOf(" 503 ", StringComparison.Ordinal) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Null when the exception is not a WebException, has no HTTP response (for example on a
        /// DNS failure), or the response is already disposed.
        /// </summary>
        static int? TryStatusCode(Exception ex)
        {
            var we = ex as WebException;
            if (we == null) return null;
            var resp = we.Response as HttpWebResponse;
            if (resp == null) return null;
            try
            {
                return (int)resp.StatusCode;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }

        static HttpWebRequest Create(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = Program.UserAgent;
            req.Timeout = timeoutMs;
            req.AllowAutoRedirect = true;

            // Manifest must never be HTTP-cached.
            req.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(
                System.Net.Cache.HttpRequestCacheLevel.BypassCache);
            req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            req.Headers[HttpRequestHeader.Pragma] = "no-cache";

            // Same limit for stream reads and writes; DownloadFile raises it after Create returns.
            req.ReadWriteTimeout = timeoutMs;
            req.KeepAlive = true;
            // With no automatic decompression the body arrives as sent, so downloaded lengths are
            // the raw transfer sizes.
            req.AutomaticDecompression = DecompressionMethods.None;
            return req;
        }
    }
}
