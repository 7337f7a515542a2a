/*
 * Runs HTTP.PostWrapper and BstHttpClient.HTTPGaeFileUploader against a one-request HttpListener
 * on loopback. Each test then checks the captured request: method, content type, headers, and the
 * decoded form or multipart body.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BrilaLix.Common;
using Xunit;

namespace Installer.Tests
{
    public class HttpTests
    {
        /// <summary>
        /// Serves one request on a free loopback port and keeps what it received.
        /// </summary>
        private sealed class OneRequestServer : IDisposable
        {
            private readonly HttpListener mListener = new HttpListener();
            private readonly Task<HttpListenerRequest> mTask;

            public OneRequestServer(string reply)
            {
                // Binding the TCP probe to port 0 takes a free port, which is released and handed
                // to HttpListener, whose prefixes need a fixed port and a trailing slash.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                mListener.Prefixes.Add(Url);
                mListener.Start();
                // Handles exactly one request. Body is set before the task returns, so reading
                // Received first, which blocks on the task, ensures Body is filled.
                mTask = Task.Run(() =>
                {
                    HttpListenerContext ctx = mListener.GetContext();
                    using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    {
                        Body = reader.ReadToEnd();
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                    return ctx.Request;
                });
            }

            public string Url { get; }

            public string Body { get; private set; }

            /// <summary>
            /// Blocks until the single request has been served.
            /// </summary>
            public HttpListenerRequest Received => mTask.Result;

            public void Dispose() => mListener.Close();
        }

        [Fact]
        public void PostWrapperPostsFormFieldsAndHeaders()
        {
            using (OneRequestServer server = new OneRequestServer("{\"ok\":1}"))
            {
                string response = HTTP.PostWrapper(url: server.Url,
                    encData: new Dictionary<string, string> { { "event", "start" }, { "arg1", "a b&c=d/é" } },
                    loadProxySettings: false, retry: 2, defaultRetryInterval: 100, timeOut: 5000,
                    nvHeaders: new NameValueCollection { { "x_oem", "nxt" } });

                HttpListenerRequest req = server.Received;
                // Splitting on '&' and then '=' only works because FormEncode escaped both
                // characters inside values; the count of 2 below confirms this.
                Dictionary<string, string> fields = server.Body.Split('&').Select(p => p.Split('='))
                    .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
                Assert.Equal("{\"ok\":1}", response);
                Assert.Equal("POST", req.HttpMethod);
                Assert.Equal("application/x-www-form-urlencoded", req.ContentType);
                Assert.Equal("nxt", req.Headers["x_oem"]);
                Assert.Equal(2, fields.Count);
                Assert.Equal("start", fields["event"]);
                Assert.Equal("a b&c=d/é", fields["arg1"]);
            }
        }

        [Fact]
        public void FileUploaderSendsFieldsAndFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            try
            {
                File.WriteAllText(file, "line one\nline two");
                using (OneRequestServer server = new OneRequestServer("uploaded"))
                // Opened for writing, as the installer's own log is while it is uploaded.
                using (new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    // maxOperationCycle 1 with count 0 gives one attempt. The read succeeds only
                    // because the uploader opens the file with FileShare.ReadWrite while the
                    // stream above holds it for writing.
                    string response = BstHttpClient.HTTPGaeFileUploader(url: server.Url,
                        postData: new Dictionary<string, string> { { "failure_reason", "-46" } },
                        headers: null, filePath: file, contentType: "text/plain", disableProxy: true,
                        vmName: "Pie64", guid: "g-1", maxOperationCycle: 1, currentOperationCycleCount: 0);

                    HttpListenerRequest req = server.Received;
                    Assert.Equal("uploaded", response);
                    Assert.StartsWith("multipart/form-data; boundary=", req.ContentType);
                    Assert.Equal("Pie64", req.Headers["vmname"]);
                    // Each field is its own part, with its value between the blank line and a
                    // CRLF.
                    Assert.Contains("name=\"failure_reason\"\r\n\r\n-46\r\n", server.Body);
                    Assert.Contains("name=\"file\"; filename=\"" + Path.GetFileName(file) + "\"", server.Body);
                    // The file's bytes follow the part headers unchanged and end with the CRLF
                    // that comes before the closing boundary.
                    Assert.Contains("Content-Type: text/plain\r\n\r\nline one\nline two\r\n", server.Body);
                }
            }
            finally
            {
                // Runs after both using blocks have ended, so the writing stream is already
                // closed.
                File.Delete(file);
            }
        }
    }
}
