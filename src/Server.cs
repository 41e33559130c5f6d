/*
 * Accepts TCP clients on the given port on all interfaces. Each connection is handed, together
 * with this server, to a new Receiver that the server starts and keeps in a list. Accepting is
 * asynchronous: each completed accept immediately starts the next one.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace SatelliteManager
{
    class Server
    {
        TcpListener listener;
        bool IsStarted;
        List<Receiver> receivers;
        int port;
        Satellite sat;
        
        public Server(int port, Satellite sat)
        {
            receivers = new List<Receiver>();
            this.port = port;
            this.sat = sat;
           
        }

        public void Start()
        {
            // IsStarted guards this block, so repeated calls do not bind the port twice.
            if (!IsStarted)
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                IsStarted = true;
                WaitForConnection();
            }
        }

        public void Stop()
        {
            if (IsStarted)
            {
                listener.Stop();
                IsStarted = false;
            }
        }

        public Satellite GetSatellite()
        {
            return sat;
        }

        private void WaitForConnection()
        {
            listener.BeginAcceptTcpClient(ConnectionHandler, null);
        }

        private void ConnectionHandler(IAsyncResult ar)
        {
            // The lock serialises accept callbacks, which may run on thread-pool threads at the
            // same time.
            lock (receivers)
            {
                var receiver = new Receiver(listener.EndAcceptTcpClient(ar), this);
                receiver.Start();
                receivers.Add(receiver);
            }

            WaitForConnection();
        }
    }
}
