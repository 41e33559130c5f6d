/*
 * Serves one connected TCP client on its own thread, answering text commands about the satellite
 * held by the server. Start launches WorkingMethod, which polls until bytes arrive, then reads
 * chunks of up to 256 bytes, decodes each as ASCII and hands it to MessageReceived as a single
 * command. Query commands return ASCII replies written back to the stream. Action and write
 * commands return null, so nothing is sent back. The client is closed once the peer ends the
 * stream.
 */
using NLog;
using System.Net.Sockets;
using System.Text;

namespace SatelliteManager
{
    internal class Receiver
    {
        private Server server;
        private TcpClient client;
        private Thread workingThread;
        Logger log = LogManager.GetCurrentClassLogger();

        public Receiver(TcpClient client, Server server)
        {
            this.server = server;
            this.client = client;
            this.client.ReceiveBufferSize = 1024;
            this.client.SendBufferSize = 1024;
        }

        public void Start()
        {
            workingThread = new Thread(new ThreadStart(WorkingMethod));
            workingThread.Start();
        }


        /// <summary>
        /// Maps one command string to reply bytes, or null for no reply. Matching is exact, so a
        /// chunk with a trailing newline or two joined commands falls through to the default
        /// branch.
        /// </summary>
        private byte[] MessageReceived(string data)
        {
            string? local_string = null;
            byte[] msg = new byte[256];
            switch (data)
            {
                case "manuf":
                    local_string = server.GetSatellite().GetManufacturer();
                    Console.WriteLine(local_string);
                    msg = Encoding.ASCII.GetBytes(local_string);
                    break;
                case "model":
                    local_string = server.GetSatellite().GetModel();
                    msg = Encoding.ASCII.GetBytes(local_string);
                    break;
                case "imei":
                    local_string = server.GetSatellite().GetImei();
                    msg = Encoding.ASCII.GetBytes(local_string);
                    break;
                case "revision":
                    local_string = server.GetSatellite().GetRevision();
                    msg = Encoding.ASCII.GetBytes(local_string);
                    break;
                case "check":
                    local_string = server.GetSatellite().IsMessageReady().ToString(); ;
                    msg = Encoding.ASCII.GetBytes(local_string);
                    break;
                case "message":
                    // The reply is the satellite's raw message bytes, written without ASCII
                    // encoding.
                    msg = server.GetSatellite().ReceiveMessage();
                    break;
                case "rssi":
                    local_string=server.GetSatellite().GetRssi().ToString();
                    msg = Encoding.ASCII.GetBytes(local_string);
                    break;
                case "power":
                    local_string = server.GetSatellite().GetPower().ToString();
                    msg = Encoding.ASCII.GetBytes(local_string);
                    break;
                case "status":
                    // The three values are joined with "," and then ", ", so only the second
                    // separator carries a space.
                    local_string=server.GetSatellite().GetMoBufferStatus().ToString()+","+ server.GetSatellite().GetMtBufferStatus().ToString()+", "+ server.GetSatellite().GetMtPendingNumber().ToString();
                    msg = Encoding.ASCII.GetBytes(local_string);
                    break;
                case "flush":
                    server.GetSatellite().Flush();
                    msg = null;
                    break;
                case "clear":
                    server.GetSatellite().ClearModemBuffers();
                    msg = null;
                    break;
                default:
                    // Any text containing "w+" is a write. Only the piece between the first and
                    // second "+" is sent. For example, "w+a+b" splits into "w", "a" and "b", and
                    // only "a" goes out. Other unknown commands are ignored without a reply.
                    if(data.Contains("w+"))
                    {
                        byte[] writemsg = Encoding.ASCII.GetBytes(data.Split("+")[1]);
                        log.Debug("TCPController: Write Message Received "+Encoding.ASCII.GetString(writemsg));
                        server.GetSatellite().Send(writemsg, false);
                    }
                    msg = null;
                    break;
            }
            return msg;
        }

        private void WorkingMethod()
        {
            while (client.Connected)
            {
                // Reading begins only once bytes are waiting. After that, the inner loop blocks in
                // Read until the peer closes.
                if (client.Available > 0)
                {
                    try
                    {
                        Byte[] bytes = new Byte[256];
                        String? data = null;
                        NetworkStream stream = client.GetStream();
                        int i;
                        // Read returns 0 only when the remote side ends the stream. Each chunk
                        // read is treated as one whole command, so a command split across two
                        // reads is handled as two commands.
                        while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            data = Encoding.ASCII.GetString(bytes, 0, i);
                            log.Debug("TCPController : TCP Message Received "+data);
                            byte[] msg = MessageReceived(data);
                            if(msg!=null) { stream.Write(msg, 0, msg.Length); }
                        }
                        // Closing the client makes Connected false, which ends the outer loop and
                        // the thread.
                        client.Close();
                    }
                    catch (Exception e)
                    {
                        // The error is only logged. If the client is still connected, the outer
                        // loop keeps polling.
                        log.Error("TCPController : Receive Thread Error " + e.Message);
                    }
                }
            }
        }
    }
}
