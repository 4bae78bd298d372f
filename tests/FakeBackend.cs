using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// A failing or slow backend on a free local port: each path gets its set status and body
    /// (404 otherwise); while held, requests wait for Release (10 s at most). Received and
    /// Answered count the requests come in and the answers begun.
    /// </summary>
    sealed class FakeBackend : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, (int status, string body)> answers;
        readonly ManualResetEventSlim released = new ManualResetEventSlim(true);
        public readonly string Url;
        public int Received, Answered;

        public FakeBackend(Dictionary<string, (int, string)> answers)
        {
            this.answers = answers;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public void Hold() => released.Reset();

        public void Release() => released.Set();

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() =>
                {
                    Interlocked.Increment(ref Received);
                    released.Wait(10000);
                    Interlocked.Increment(ref Answered);
                    var (status, body) = answers.TryGetValue(c.Request.Url.AbsolutePath, out var a) ? a : (404, "Not Found");
                    var bytes = Encoding.UTF8.GetBytes(body);
                    c.Response.StatusCode = status;
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                });
            }
        }

        /// <summary>Runs f with BACKEND_URL pointing here (a device process started in f inherits it).</summary>
        public T Serving<T>(Func<T> f)
        {
            var real = Environment.GetEnvironmentVariable("BACKEND_URL");
            Environment.SetEnvironmentVariable("BACKEND_URL", Url);
            try { return f(); }
            finally { Environment.SetEnvironmentVariable("BACKEND_URL", real); }
        }

        public void Dispose()
        {
            released.Set();
            listener.Close();
        }
    }
}
