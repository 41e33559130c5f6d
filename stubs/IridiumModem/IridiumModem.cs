// Stand-in for the Iridium 9602/9603 SBD modem, a device these machines lack; it is not the modem.
// It answers the AT commands of src/IridiumCommands.cs in verbose mode, with no echo, over a
// pseudo-terminal whose far side is linked at the path it is given, so that the service opens it
// through System.IO.Ports as it opens the real serial port. Each line on its standard input waits
// at the gateway as one MT message; a session delivers the MO buffer and fetches the first of them.
using System.Runtime.InteropServices;
using System.Text;

namespace IridiumModem
{
    public class IridiumModem
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, EINTR = 4;
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);

        public const string Manufacturer = "Iridium";
        public const string Model = "IRIDIUM 9600 Family";
        public const string Revision = "Stand-in 1.0";
        private readonly int _master;
        private readonly int _farSide;
        private readonly string _imei;
        private readonly int _signal;
        private readonly object _lock = new object();
        private readonly Queue<byte[]> _gateway = new Queue<byte[]>();
        private readonly List<string> _commands = new List<string>();
        private readonly List<string> _delivered = new List<string>();
        private byte[]? _moBuffer;
        private byte[]? _mtBuffer;
        private int _momsn;
        private int _mtmsn;
        private readonly byte[] _input = new byte[4096];
        private int _inputStart;
        private int _inputEnd;

        public IridiumModem(string path, string imei, int signal)
        {
            _imei = imei;
            _signal = signal;
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("No pseudo-terminal, errno " + Marshal.GetLastPInvokeError());
            }
            string farSide = Marshal.PtrToStringAnsi(ptsname(_master))!;
            _farSide = open(farSide, O_RDWR | O_NOCTTY);    // kept open: the line outlives the service closing it
            File.Delete(path);
            File.CreateSymbolicLink(path, farSide);
            new Thread(Run) { IsBackground = true }.Start();
        }

        public string[] Commands { get { lock (_lock) { return _commands.ToArray(); } } }
        public string[] Delivered { get { lock (_lock) { return _delivered.ToArray(); } } }

        public void Queue(string message)
        {
            lock (_lock)
            {
                _gateway.Enqueue(Encoding.ASCII.GetBytes(message));
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: IridiumModem <port path> [imei] [signal 0-5]");
                Environment.Exit(2);
            }
            var modem = new IridiumModem(args[0], args.Length > 1 ? args[1] : "300234010000000", args.Length > 2 ? int.Parse(args[2]) : 5);
            Console.WriteLine("Iridium modem stand-in on " + args[0] + ": each line typed here waits at the gateway as an MT message");
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                modem.Queue(line);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private void Run()
        {
            var command = new StringBuilder();
            int b;
            while ((b = ReadByte()) >= 0)
            {
                if (b == '\n' && command.Length == 0)
                {
                    continue;
                }
                if (b != '\r')
                {
                    command.Append((char)b);
                    continue;
                }
                Console.WriteLine("modem < " + command);
                Answer(command.ToString().ToUpperInvariant());
                command.Clear();
            }
        }

        private void Answer(string command)
        {
            lock (_lock)
            {
                _commands.Add(command);
            }
            // A real 9602/9603 answers AT+SBDWB with a length outside 1 to 340 by result 3 and no
            // READY. It also gives result 1 if the bytes stop for 60 seconds. Here any length that
            // parses gets READY, and ReadByte waits with no limit.
            if (command.StartsWith("AT+SBDWB=") && int.TryParse(command.Substring(9), out int length))
            {
                WriteBinary(length);
                return;
            }
            lock (_lock)
            {
                switch (command)
                {
                    case "AT": case "ATE0": case "AT&D0": case "AT&K0": case "AT+SBDMTA=1": case "AT*R1":
                    case "AT+CIER=0,0,0,0,0": case "AT+SBDAREG=1": case "AT*F":
                        Send("\r\nOK\r\n");
                        break;
                    case "AT+CGMI": Info(Manufacturer); break;
                    case "AT+CGMM": Info(Model); break;
                    case "AT+CGMR": Info(Revision); break;
                    case "AT+GSN": Info(_imei); break;
                    case "AT+CSQF": Info("+CSQF:" + _signal); break;
                    case "AT+CRIS": Info("+CRIS:000," + (_gateway.Count > 0 ? "001" : "000")); break;
                    case "AT+SBDSX":
                        Info($"+SBDSX: {Flag(_moBuffer)}, {_momsn}, {Flag(_mtBuffer)}, {_mtmsn}, {(_gateway.Count > 0 ? 1 : 0)}, {_gateway.Count}");
                        break;
                    case "AT+SBDIX": Session(); break;
                    case "AT+SBDRB": ReadBinary(); break;
                    case "AT+SBDD0": _moBuffer = null; Info("0"); break;
                    case "AT+SBDD1": _mtBuffer = null; Info("0"); break;
                    case "AT+SBDD2": _moBuffer = null; _mtBuffer = null; Info("0"); break;
                    default: Send("\r\nERROR\r\n"); break;
                }
            }
        }

        private void WriteBinary(int length)
        {
            Send("READY\r\n");
            var message = new byte[length];
            for (int i = 0; i < length; i++)
            {
                message[i] = (byte)ReadByte();
            }
            int checksum = (ReadByte() << 8) | ReadByte();
            lock (_lock)
            {
                if (checksum != Checksum(message))
                {
                    Info("2");
                    return;
                }
                _moBuffer = message;
                Info("0");
            }
        }

        private void Session()
        {
            if (_moBuffer != null)
            {
                _momsn++;
                _delivered.Add(Encoding.ASCII.GetString(_moBuffer));
                Console.WriteLine("modem > delivered MO message " + _momsn + ": " + Encoding.ASCII.GetString(_moBuffer));
            }
            int mtStatus = 0;
            if (_gateway.Count > 0)
            {
                _mtBuffer = _gateway.Dequeue();
                _mtmsn++;
                mtStatus = 1;
            }
            // The MO status is always 0 here, so a session never fails. A real modem reports
            // non-zero codes, for example when it has no network.
            Info($"+SBDIX: 0, {_momsn}, {mtStatus}, {_mtmsn}, {(mtStatus == 1 ? _mtBuffer!.Length : 0)}, {_gateway.Count}");
        }

        private void ReadBinary()
        {
            byte[] message = _mtBuffer ?? new byte[0];
            int checksum = Checksum(message);
            var answer = new List<byte> { (byte)(message.Length >> 8), (byte)message.Length };
            answer.AddRange(message);
            answer.Add((byte)(checksum >> 8));
            answer.Add((byte)checksum);
            answer.AddRange(Encoding.ASCII.GetBytes("\r\nOK\r\n"));
            Write(answer.ToArray());
        }

        private static int Checksum(byte[] message)
        {
            return message.Sum(b => b) & 0xFFFF;
        }

        private static int Flag(byte[]? buffer)
        {
            return buffer == null ? 0 : 1;
        }

        private void Info(string text)
        {
            Send("\r\n" + text + "\r\n\r\nOK\r\n");
        }

        private void Send(string text)
        {
            Write(Encoding.ASCII.GetBytes(text));
        }

        private void Write(byte[] data)
        {
            write(_master, data, data.Length);
        }

        private int ReadByte()
        {
            if (_inputStart == _inputEnd)
            {
                nint count;
                do
                {
                    count = read(_master, _input, _input.Length);
                }
                while (count < 0 && Marshal.GetLastPInvokeError() == EINTR);
                if (count <= 0)
                {
                    return -1;
                }
                _inputStart = 0;
                _inputEnd = (int)count;
            }
            return _input[_inputStart++];
        }
    }
}
