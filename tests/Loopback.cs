/*
 * Runs a small HTTP server on a free loopback port so tests can record requests and return fixed
 * bodies. A background task answers each request in turn until the listener is closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>A loopback HTTP listener that answers every request with what the test gives.</summary>
    public sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public Loopback(Func<HttpListenerRequest, string> answer)
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Each request gets the answer string as UTF-8 and its response is closed before the
            // next request is awaited.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(answer(context.Request));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system pick a free port, which is read and then
            // released for the caller.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();
    }
}
