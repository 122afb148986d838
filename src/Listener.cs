/*
 * Accepts TCP connections on every IPv4 interface and starts a background thread per connection,
 * each with its own APIHandler. If binding or accepting throws, the error is logged, the using
 * declaration disposes the listening socket, and after three seconds the socket is created and
 * bound again, so the loop never returns.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace TorraVan
{
    class Listener
    {
        private readonly int defaultPort = 18890;
        public void startListening(int port)
        {
            Console.WriteLine("starting TorraVan version " + getVersion());
            // Zero, negative or unparsed ports fall back to 18890.
            if (port <= 0)
                port = defaultPort;
            while (true)
            {
                try
                {
                    using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, port);
                    listener.Bind(localEndPoint);
                    // Up to 10 pending connections may wait before the operating system refuses
                    // new ones.
                    listener.Listen(10);
                    while (true)
                    {
                        var socket = listener.Accept();
                        // Each connection gets a new handler, so the handler's apiSession field is
                        // never shared between threads.
                        new Thread(() =>
                        {
                            // Background threads do not keep the process alive once the main
                            // thread ends.
                            Thread.CurrentThread.IsBackground = true;
                            APIHandler handler = new APIHandler(socket);
                            handler.Handle();
                        }).Start();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    Utility.WriteLog("Unexpected error");
                    Utility.WriteLog(ex.ToString());
                }
                // The pause keeps a repeating bind failure, such as a port already in use, from
                // spinning the loop.
                Thread.Sleep(3000);
            }
        }
        private string getVersion() { return "2.1"; }
    }
}
