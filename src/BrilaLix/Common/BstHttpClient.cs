/*
 * Builds cloud POST bodies and hands them to HTTP.Send, which makes the requests, pauses between
 * attempts and throws the last failure. Post sends a form-encoded body, and HTTPGaeFileUploader
 * sends a multipart body built in memory around a file. Both get the x_oem and optional vmname
 * headers from CloudHeaders, a user agent from Utils.GetUserAgent, and their attempt count from
 * HTTP.Attempts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace BrilaLix.Common
{
    /// <summary>
    /// Cloud POSTs that carry the product's user agent and the vmname/x_oem headers.
    /// </summary>
    public static class BstHttpClient
    {
        private const string Oem = "nxt";
        /// <summary>
        /// Used as both Timeout and ReadWriteTimeout of every attempt, so each phase of one attempt
        /// may wait up to a minute.
        /// </summary>
        private const int TimeoutMs = 60000;
        private const int RetryIntervalMs = 1000;

        /// <summary>
        /// A form-encoded POST; without retry one attempt is made, with it the cycles left of
        /// maxOperationCycle, retryInterval ms apart.
        /// </summary>
        public static string Post(string url, Dictionary<string, string> data, string vmName,
            Dictionary<string, string> headers, bool retry, int retryInterval, int maxOperationCycle,
            int currentOperationCycleCount, bool disableProxy, string oem, string guid)
        {
            // With retry off, exactly one attempt is made. With it on, HTTP.Attempts counts the
            // cycles left, and the exception of the last attempt reaches the caller.
            return HTTP.Send(url, "application/x-www-form-urlencoded", HTTP.FormEncode(data), headers,
                CloudHeaders(vmName, oem), Utils.GetUserAgent(oem, guid), disableProxy,
                HTTP.Attempts(retry, maxOperationCycle, currentOperationCycleCount), retryInterval, TimeoutMs);
        }

        /// <summary>
        /// A multipart/form-data POST of the fields and the file (field "file"); the file is read
        /// shared, so a log still open for writing can be sent.
        /// </summary>
        public static string HTTPGaeFileUploader(string url, Dictionary<string, string> postData,
            Dictionary<string, string> headers, string filePath, string contentType, bool disableProxy,
            string vmName, string guid, int maxOperationCycle, int currentOperationCycleCount)
        {
            // The same boundary opens every part, closes the body and goes into the Content-Type,
            // so it is built once here.
            string boundary = "----" + Guid.NewGuid().ToString("N");
            StringBuilder head = new StringBuilder();
            // A null postData sends only the file part.
            foreach (KeyValuePair<string, string> field in postData ?? new Dictionary<string, string>())
            {
                head.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                    boundary, field.Key, field.Value);
            }
            // Only the file's name, not its folder, goes into filename.
            head.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\n" +
                "Content-Type: {2}\r\n\r\n", boundary, Path.GetFileName(filePath), contentType);
            byte[] body;
            // The whole body, file included, is held in memory, because Send takes a byte array
            // and sets ContentLength from its length.
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
                ms.Write(headBytes, 0, headBytes.Length);
                // FileShare.ReadWrite lets this open succeed while another stream holds the file
                // for writing. A missing file throws here, before any request is made.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.CopyTo(ms);
                }
                // The CRLF ends the file's bytes, then the boundary with two trailing dashes
                // closes the multipart body.
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                ms.Write(tail, 0, tail.Length);
                body = ms.ToArray();
            }
            // Retry is always on here, with 1000 ms pauses and the Oem constant in place of a
            // caller's oem. For example, maxOperationCycle 1 with count 0 gives one attempt.
            return HTTP.Send(url, "multipart/form-data; boundary=" + boundary, body, headers,
                CloudHeaders(vmName, Oem), Utils.GetUserAgent(Oem, guid), disableProxy,
                HTTP.Attempts(true, maxOperationCycle, currentOperationCycleCount), RetryIntervalMs, TimeoutMs);
        }

        private static NameValueCollection CloudHeaders(string vmName, string oem)
        {
            // x_oem is always sent; vmname is sent only when a non-empty name is given.
            NameValueCollection nv = new NameValueCollection { { "x_oem", oem } };
            if (!string.IsNullOrEmpty(vmName))
            {
                nv.Add("vmname", vmName);
            }
            return nv;
        }
    }
}
