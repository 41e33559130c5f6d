/*
 * These tests drive the satellite service end to end. Start gives each test a modem on a fresh
 * temp path, a JSON config pointing at that path, and a TcpController on a free loopback port
 * reached through a NetworkStream. Ask sends one short text command and reads one reply. Until
 * polls a condition every 100 ms for up to 30 s. Checks read the modem's Commands and Delivered,
 * which are snapshots of its logs. The service polls the modem on its own schedule, so several
 * tests count AT+SBDSX polls before they assert.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Xunit;
using Modem = IridiumModem.IridiumModem;

namespace SatelliteManager.Tests
{
    // Each test starts the modem stand-in on its own pseudo-terminal and the service as Program.Main joins it.
    public class JobTests
    {
        private const string Imei = "300234010753370";

        [Fact]
        public void StartSetsUpTheModemAndAnswersItsIdentity()
        {
            var (modem, service) = Start(5);
            Assert.Contains("AT+SBDAREG=1", modem.Commands);
            Assert.Equal(Modem.Manufacturer, Ask(service, "manuf"));
            Assert.Equal(Modem.Model, Ask(service, "model"));
            Assert.Equal(Imei, Ask(service, "imei"));
            Assert.Equal(Modem.Revision, Ask(service, "revision"));
            // An unknown command gets no reply, so Ask times out after one second and returns
            // null. The imei that follows shows the connection still answers.
            Assert.Null(Ask(service, "hello"));
            Assert.Equal(Imei, Ask(service, "imei"));

            // After closing the client, the test waits 500 ms. It then fails if the process uses a
            // second or more of CPU time within the next 2 s.
            service.Close();
            Thread.Sleep(500);
            TimeSpan busy = Process.GetCurrentProcess().TotalProcessorTime;
            Thread.Sleep(2000);
            Assert.True(Process.GetCurrentProcess().TotalProcessorTime - busy < TimeSpan.FromSeconds(1), "the receiver spins after its client left");
        }

        [Fact]
        public void LinkStatusAnswersWhatThePollRead()
        {
            var (modem, service) = Start(3, "waiting");
            // Signal 3 and one waiting message were given to the modem. Checks wait until "check"
            // turns True, so a poll has read the modem before rssi and status are asked.
            Until(() => Ask(service, "check") == "True");
            Assert.Equal("3", Ask(service, "rssi"));
            Assert.Equal("True", Ask(service, "power"));
            Assert.Equal("False,False, 1", Ask(service, "status"));
        }

        [Fact]
        public void SendDeliversTheTextInASessionAndRefusesLongMessages()
        {
            var (modem, service) = Start(5);
            Ask(service, "w+hello orbit");
            Until(() => modem.Delivered.Contains("hello orbit"));
            // This waits for an AT+SBDSX logged after the AT+SBDD0, then 500 ms more, so status is
            // read after the service polled the cleared buffer.
            Until(() => modem.Commands.SkipWhile(c => c != "AT+SBDD0").Contains("AT+SBDSX"));
            Thread.Sleep(500);
            Assert.StartsWith("False,", Ask(service, "status"));

            // A second modem and a satellite built through BuildDirector, with no TCP, test the
            // length limit: 270 bytes throws Exception, while 269 bytes and the message after it
            // both reach Delivered.
            string port = Path.Combine(Path.GetTempPath(), "iridium-" + Guid.NewGuid().ToString("N"));
            var second = new Modem(port, Imei, 5);
            var director = new BuildDirector();
            director.BuildSatellite(Config(port));
            director.GetSatellite().Run();
            Assert.Throws<Exception>(() => director.GetSatellite().Send(new byte[270]));
            director.GetSatellite().Send(Encoding.ASCII.GetBytes(new string('x', 269)), true);
            director.GetSatellite().Send(Encoding.ASCII.GetBytes("next"), true);
            Until(() => second.Delivered.Contains(new string('x', 269)) && second.Delivered.Contains("next"));
        }

        [Fact]
        public void ReceiveKeepsEachWaitingMessageOnceInOrder()
        {
            var (modem, service) = Start(5, "first", "second");
            // The modem hands out one MT message per AT+SBDIX. Four polls give the service time to
            // fetch both queued messages before they are read back in order.
            Until(() => modem.Commands.Count(c => c == "AT+SBDSX") >= 4);
            Assert.Equal("first", Ask(service, "message"));
            Assert.Equal("second", Ask(service, "message"));
            Assert.Equal("False", Ask(service, "check"));

            // One fresh poll marks the queue as drained. "third" is then queued before "reply" is
            // sent, so the session that delivers "reply" can fetch it. Two more polls let the
            // service store it.
            int polls = modem.Commands.Count(c => c == "AT+SBDSX");
            Until(() => modem.Commands.Count(c => c == "AT+SBDSX") > polls);
            Thread.Sleep(1000);
            modem.Queue("third");
            Ask(service, "w+reply");
            Until(() => modem.Delivered.Contains("reply"));
            polls = modem.Commands.Count(c => c == "AT+SBDSX");
            Until(() => modem.Commands.Count(c => c == "AT+SBDSX") >= polls + 2);
            Thread.Sleep(500);
            Assert.Equal("third", Ask(service, "message"));
            Assert.Equal("False", Ask(service, "check"));
        }

        [Fact]
        public void ClearAndFlushReachTheModemAtTheNextPoll()
        {
            var (modem, service) = Start(5);
            Ask(service, "clear");
            Until(() => modem.Commands.Contains("AT+SBDD2"));
            Ask(service, "flush");
            Until(() => modem.Commands.Contains("AT*F"));
            // After flush, power reads False. An unchanged AT+SBDSX count over the next 6 seconds
            // shows that polling has stopped.
            Until(() => Ask(service, "power") == "False");
            Thread.Sleep(1000);
            int polls = modem.Commands.Count(c => c == "AT+SBDSX");
            Thread.Sleep(6000);
            Assert.Equal(polls, modem.Commands.Count(c => c == "AT+SBDSX"));
        }

        [Fact]
        public void StartWithAMissingConfigAnUnknownTypeOrNoModemListensNowhere()
        {
            string nowhere = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Three configs are tried: a JSON path with no file, type "orbcomm" on /dev/null, and
            // a port path where nothing exists. Each must leave the TCP port closed, so connecting
            // throws SocketException.
            foreach (string config in new[] { nowhere + ".json", Config("/dev/null", type: "orbcomm"), Config(nowhere) })
            {
                int port = FreePort();
                new TcpController(port, config).StartController();
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            }
        }

        [Fact]
        public void SettingsMapKnownNamesAndDefaultTheRest()
        {
            Assert.Equal(Parity.Even, BuildHelpers.SetParityHelper("Even"));
            Assert.Equal(Parity.Odd, BuildHelpers.SetParityHelper("Odd"));
            // Names that are not mapped fall back: Mark gives Parity.None, and OnePointFive below
            // gives StopBits.One.
            Assert.Equal(Parity.None, BuildHelpers.SetParityHelper("Mark"));
            Assert.Equal(StopBits.None, BuildHelpers.SetStopBitsHelper("None"));
            Assert.Equal(StopBits.Two, BuildHelpers.SetStopBitsHelper("Two"));
            Assert.Equal(StopBits.One, BuildHelpers.SetStopBitsHelper("OnePointFive"));

            var director = new BuildDirector();
            director.BuildSatellite(Config("/dev/null", useHardware: "yes"));    // GPIO would throw here: no chip
            Assert.True(director.GetSatellite().GetPower());
        }

        /// <summary>
        /// Waiting messages are queued before the service starts, so its first poll can already see
        /// them.
        /// </summary>
        private static (Modem, NetworkStream) Start(int signal, params string[] waiting)
        {
            string port = Path.Combine(Path.GetTempPath(), "iridium-" + Guid.NewGuid().ToString("N"));
            var modem = new Modem(port, Imei, signal);
            foreach (string message in waiting)
            {
                modem.Queue(message);
            }
            int tcpPort = FreePort();
            new TcpController(tcpPort, Config(port)).StartController();
            return (modem, new TcpClient("127.0.0.1", tcpPort).GetStream());
        }

        /// <summary>
        /// Every call writes a new temp JSON file. Only type, port and useHardware vary. Baud,
        /// parity, data bits and stop bits are fixed.
        /// </summary>
        private static string Config(string port, string type = "iridium", string useHardware = "false")
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new SatelliteConfigFile
            {
                type = type, port = port, baud = 19200, parity = "None", dataBits = 8, stopBits = "One", useHardware = useHardware
            }));
            return path;
        }

        private static string? Ask(NetworkStream service, string command)
        {
            service.Write(Encoding.ASCII.GetBytes(command));
            // The timeout is set before Read. A NetworkStream timeout raises IOException, which
            // turns a missing answer into null. One Read into 300 bytes takes a single reply, and
            // Trim strips its line ending.
            service.ReadTimeout = 1000;
            var answer = new byte[300];
            try
            {
                return Encoding.ASCII.GetString(answer, 0, service.Read(answer)).Trim();
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static void Until(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free port. The listener is stopped so the service can
            // bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
