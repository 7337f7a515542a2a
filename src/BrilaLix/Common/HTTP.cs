/*
 * Sends POST requests with HttpWebRequest and returns the response text. Both PostWrapper
 * overloads and BstHttpClient encode their data, choose an attempt count and a pause length, and
 * pass everything to Send. Send builds a new request for each attempt, writes the body and reads
 * the reply. FormEncode and Attempts are the shared helpers for form bodies and retry counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace BrilaLix.Common
{
    /// <summary>
    /// Form-encoded POSTs that return the response body; after the last attempt the failure is
    /// thrown to the caller.
    /// </summary>
    public static class HTTP
    {
        private const int RetryIntervalMs = 1000;

        /// <summary>
        /// retry is the number of attempts and defaultRetryInterval the pause between them, timeOut
        /// in ms; loadProxySettings false sends the request without any proxy.
        /// </summary>
        public static string PostWrapper(string url, Dictionary<string, string> encData, bool loadProxySettings,
            int retry, int defaultRetryInterval, int timeOut, NameValueCollection nvHeaders)
        {
            // retry is used directly as the attempt count, and 0 or less still makes one attempt.
            // No user agent is set on this path.
            return Send(url, "application/x-www-form-urlencoded", FormEncode(encData), null, nvHeaders, null,
                !loadProxySettings, retry, defaultRetryInterval, timeOut);
        }

        /// <summary>
        /// Without retry one attempt is made; with it, the cycles left of maxOperationCycle.
        /// </summary>
        public static string PostWrapper(string url, Dictionary<string, string> postData,
            Dictionary<string, string> headers, bool retry, int maxOperationCycle, int currentOperationCycleCount,
            int networkTimeout, NameValueCollection extraHeaders, string userAgent)
        {
            // This overload always uses the default proxy and pauses 1000 ms between attempts.
            return Send(url, "application/x-www-form-urlencoded", FormEncode(postData), headers, extraHeaders,
                userAgent, false, Attempts(retry, maxOperationCycle, currentOperationCycleCount), RetryIntervalMs,
                networkTimeout);
        }

        internal static byte[] FormEncode(Dictionary<string, string> data)
        {
            // Keys and values are percent-encoded as UTF-8 and joined with '&', so "a b&c" becomes
            // "a%20b%26c". A null dictionary gives an empty body, and a null value gives "key=".
            return Encoding.UTF8.GetBytes(string.Join("&", (data ?? new Dictionary<string, string>()).Select(
                kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? ""))));
        }

        internal static int Attempts(bool retry, int maxOperationCycle, int currentOperationCycleCount)
        {
            // For example, with retry on, maxOperationCycle 5 and count 2 give 3 attempts, while a
            // count of 5 or more still gives 1.
            return retry ? Math.Max(1, maxOperationCycle - currentOperationCycleCount) : 1;
        }

        /// <summary>
        /// The one POST behind every call here and in BstHttpClient; at least one attempt is made.
        /// </summary>
        internal static string Send(string url, string contentType, byte[] body, Dictionary<string, string> headers,
            NameValueCollection extraHeaders, string userAgent, bool noProxy, int attempts, int retryIntervalMs,
            int timeoutMs)
        {
            // Each attempt creates a new HttpWebRequest, because a request object cannot be sent
            // twice.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = contentType;
                    // ContentLength has to match the bytes written below, so body must not be
                    // null.
                    req.ContentLength = body.Length;
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = timeoutMs;
                    // A null Proxy makes the request go direct instead of through the system
                    // proxy.
                    if (noProxy)
                    {
                        req.Proxy = null;
                    }
                    if (userAgent != null)
                    {
                        req.UserAgent = userAgent;
                    }
                    // Headers from the dictionary replace any earlier value of the same name, and
                    // extraHeaders are added after them.
                    foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
                    {
                        req.Headers.Set(header.Key, header.Value);
                    }
                    if (extraHeaders != null)
                    {
                        req.Headers.Add(extraHeaders);
                    }
                    using (Stream stream = req.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                    // An error status makes GetResponse throw a WebException, which is retried
                    // like a network failure. The reply is read with StreamReader's default UTF-8
                    // decoding.
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (Exception ex) when (attempt < attempts)
                {
                    // The when filter lets the last attempt's exception reach the caller without
                    // logging or a pause; only earlier failures are logged and followed by a
                    // sleep. So with 3 attempts, two pauses are added to the time of the three
                    // attempts.
                    Logger.Warning("POST to {0} failed, attempt {1} of {2}: {3}", url, attempt, attempts, ex.Message);
                    Thread.Sleep(retryIntervalMs);
                }
            }
        }
    }
}
