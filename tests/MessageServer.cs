using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BRITEZA.DBY.AddIns.Tests
{
    /// <summary>
    /// The vendor's message server for a test: serves Body on 127.0.0.1, or 404 while Body is null.
    /// </summary>
    sealed class MessageServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string Body;
        public int Requests;
        public readonly string Url;

        public MessageServer(string body)
        {
            Body = body;
            // HttpListener cannot bind port 0, so a TCP probe borrows a free port and releases it
            // for the listener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/InstantMessage.xml";
            // The prefix must end with a slash. Every path gets the same answer.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Background, so a thread blocked in GetContext does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // Body is read once, so a change mid-request cannot split the answer.
                string body = Body;
                if (body == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "text/xml";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
                // The count rises only after the response is closed, so waiting on it means the
                // client got its answer.
                Interlocked.Increment(ref Requests);
            }
        }

        /// <summary>
        /// Runs the message loop until done() or the time is out; returns done().
        /// </summary>
        public static bool Pump(Func<bool> done, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < end)
            {
                // DoEvents dispatches callbacks posted to the UI context. The sleep keeps the loop
                // from spinning.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
