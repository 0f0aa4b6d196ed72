/*
 * Serves HTTP on a free loopback port for tests. A background loop accepts each request, writes
 * the bytes that respond returns, counts the request and sets Served. Dispose closes the listener,
 * which makes GetContext throw and ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Program.Tests
{
    /// <summary>127.0.0.1 上的一个 HttpListener，每个请求的回答由 respond 给出。</summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requests;

        /// <summary>以 / 结尾的地址。</summary>
        public readonly string Url;
        public readonly ManualResetEventSlim Served = new ManualResetEventSlim();
        /// <summary>
        /// Read with Volatile because the listener loop increments the count on another thread.
        /// </summary>
        public int Requests { get { return Volatile.Read(ref _requests); } }

        public LocalServer(Func<HttpListenerRequest, byte[]> respond)
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    // Any exception ends the loop for good, including one thrown by respond or by
                    // a closed listener.
                    try
                    {
                        var ctx = _listener.GetContext();
                        byte[] body = respond(ctx.Request);
                        ctx.Response.ContentLength64 = body.Length;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                        // Counted only after the response has been written and closed, so a test
                        // that sees the count or Served has its reply already sent.
                        Interlocked.Increment(ref _requests);
                        Served.Set();
                    }
                    catch (Exception) { return; }
                }
            });
        }

        /// <summary>一个此刻没人监听的本机端口。</summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port, which is read back before the probe is
            // stopped.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() { _listener.Close(); }
    }
}
