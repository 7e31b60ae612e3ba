/*
 * Runs an HttpListener on a background thread that answers requests from an in-memory map of path
 * to bytes, sends a Last-Modified header, and records the bodies of POST requests. Put stores
 * content and stamps its time under the same lock the server thread takes, so tests can change
 * files while requests are being served. Dispose closes the listener; the blocked GetContext then
 * throws and the thread ends.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace BelviNia.Tests
{
    /// <summary>
    /// A web server on 127.0.0.1 for the tests: serves the bytes put under a path and records
    /// what is posted.
    /// </summary>
    class HttpStub : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keys are paths with no leading slash, such as "stations.json".
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Public so a test can set a time after Put, as SlideInfoTests does to make a file look
        /// newer.
        /// </summary>
        public readonly Dictionary<string, DateTime> Modified = new Dictionary<string, DateTime>();
        /// <summary>
        /// Each entry is the path, a space, then the whole request body.
        /// </summary>
        public readonly List<string> Posts = new List<string>();

        public HttpStub(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public void Put(string path, string text)
        {
            Put(path, Encoding.UTF8.GetBytes(text));
        }

        public void Put(string path, byte[] data)
        {
            lock (Files)
            {
                Files[path] = data;
                // Every Put stamps the current time, so a test that wants a different stamp must
                // set it after Put.
                Modified[path] = DateTime.UtcNow;
            }
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose has closed the listener; returning ends the
                    // loop.
                    return;
                }
                byte[] data;
                // For example "/stations.json" becomes "stations.json".
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                if (context.Request.HttpMethod == "POST")
                {
                    using (var reader = new System.IO.StreamReader(context.Request.InputStream))
                        lock (Posts)
                            Posts.Add(path + " " + reader.ReadToEnd());
                    // A POST is answered with an empty body.
                    data = new byte[0];
                }
                else
                {
                    lock (Files)
                    {
                        if (Files.TryGetValue(path, out data))
                            context.Response.Headers["Last-Modified"] = Modified[path].ToString("R");
                        else
                            context.Response.StatusCode = 404;
                    }
                }
                try
                {
                    // A HEAD request gets the headers and status only.
                    if (data != null && context.Request.HttpMethod != "HEAD")
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
