/*
 * Adds a background worker and two outgoing queues to IridiumModemDriver. Send puts messages into
 * a high-priority list that keeps every entry or a low-priority list that keeps only the newest;
 * _sendLock guards both. Start opens and configures the modem, then launches RunProcess, which
 * repeats every SLEEP_TIME_MS. Each pass handles pending buffer actions, polls status, receives
 * when the ring or MT flag is set and sends when anything is queued. Sending packs queued messages
 * into one checksummed payload. On a failed write, that payload goes back to the front of the
 * high-priority list.
 */
using System.IO.Ports;
using System.Diagnostics;
using NLog;

namespace SatelliteManager
{
    public class IridiumModemQueue : IridiumModemDriver
    {
        private Thread _driverThread;
        /// <summary>
        /// Nothing in this class changes it, so each new low-priority message replaces the previous
        /// one.
        /// </summary>
        private bool _singleLowPriority = true;
        private List<byte[]> _highPriorityMessages = new();
        private List<byte[]> _lowPriorityMessages = new();
        private readonly object _sendLock = new object();
        /// <summary>
        /// This is a separate field from the base class's private logger, so entries carry this
        /// class's name.
        /// </summary>
        private Logger log = LogManager.GetCurrentClassLogger();

        public IridiumModemQueue() : base() { }
        public IridiumModemQueue(SerialPort port) : base(port) { }

        public override void Send(byte[] data, bool priority = false)
        {
            // A message of 270 bytes or more could never fit in a package, so it is rejected; the
            // largest accepted size is 269.
            if(data.Length >= IridiumModemDriver.MAXIMUM_NUMBER_OF_TRANSMIT_BYTES)
            {
                throw new Exception("Message Lenght Higher Than Allowed Transmition Size " + data.Length);        
            }
            lock (_sendLock)
            {
                if (priority)
                {
                    _highPriorityMessages.Add(data);
                }
                else
                {
                    if(_singleLowPriority)
                    {
                        _lowPriorityMessages.Clear();
                    }
                    _lowPriorityMessages.Add(data);
                }
            }
        }
        public override void Start()
        {
            try
            {
                base.Start();

                _driverThread = new Thread(RunProcess);
                _driverThread.Start();
            }
            catch (Exception e)
            {
                throw new Exception("ModemDriver: Unable To Start ModemDriver " + e.Message);
            }
        }

        private void RunProcess()
        {
            while (true)
            {
                // Leftover input is dropped each pass, so the next command's reply is read
                // cleanly.
                _modem.DiscardInBuffer();
                if (_data.power)        //  if power off dont do any modem operations
                {
                    try
                    {
                        CheckBufferActions();
                        ReadSatelliteStatus();

                        if (_data.ringActivated || _status.IsMtMessageInBuffer)        // Receive Message If We Can
                        {
                            ReceiveMessage();
                        }

                        if (CheckIfTransmitMessageReady())
                        {
                            SendMessage();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors inside a pass are logged, and the loop goes on to the next pass.
                        log.Error("ModemDriver : " + ex.ToString());
                        Console.Error.WriteLine("ModemDriver : " + ex.ToString());
                    }
                }
                Thread.Sleep(SLEEP_TIME_MS);        // Loop Processing
            }
        }

        /// <summary>
        /// Concatenates high-priority messages in order until the next one would reach 270 bytes.
        /// It then adds the first low-priority message if it still fits, and appends a two-byte
        /// big-endian sum of all bytes. For example, queued messages of 100 and 150 bytes pack to
        /// 250, and a further 30-byte message stays queued because 280 ≥ 270. A payload of 0x10,
        /// 0x20 gets checksum bytes 0x00 0x30.
        /// </summary>
        private int PackageMessages(out byte[] package)
        {
            int size = 0;       // total size of _message
            package = new byte[MAXIMUM_NUMBER_OF_TRANSMIT_BYTES + 2];
            lock (_sendLock)
            {
                if (_highPriorityMessages.Count > 0)
                {
                    // Iterating over a copy allows entries to be removed from the real list inside
                    // the loop.
                    foreach (byte[] message in new List<byte[]>(_highPriorityMessages))
                    {
                        if ((size + message.Length) >= IridiumModemDriver.MAXIMUM_NUMBER_OF_TRANSMIT_BYTES)
                        {
                            break;      // Next package should be able to contain it
                        }
                        Array.Copy(message, 0, package, size, message.Length);
                        size += message.Length;
                        _highPriorityMessages.Remove(message);
                    }
                }
                if (_lowPriorityMessages.Count > 0)
                {
                    if ((size + _lowPriorityMessages[0].Length) < IridiumModemDriver.MAXIMUM_NUMBER_OF_TRANSMIT_BYTES)
                    {
                        Array.Copy(_lowPriorityMessages[0], 0, package, size, _lowPriorityMessages[0].Length);
                        size += _lowPriorityMessages[0].Length;
                        if (_singleLowPriority)
                        {    // remove all messages if only supposed to send 1               
                            _lowPriorityMessages.Clear();
                        }
                    }
                }
            }
            int checkSum = 0;
            // Unused bytes of the array are zero, so summing the whole array gives the same result
            // as summing the payload.
            foreach (byte item in package)
            {
                checkSum = checkSum + item;
            }

            package[size] = (byte)((checkSum >> 8) & 0xFF);
            package[size + 1] = (byte)(checkSum & 0xFF);

            // The returned size does not include the two checksum bytes.
            return size;
        }
        /// <summary>
        /// Works like the base SendMessage(byte[]), but takes its payload from the queues instead
        /// of from a caller.
        /// </summary>
        private void SendMessage() // get packaged message
        {
            SyncModem();
            _modem.DiscardOutBuffer();

            if (!_status.IsMoMessageInBuffer)   //  if mo message is writen dont overwrite it        
            {                                                             
                int size;
                byte[] packagedMessage;                                                 
                size = PackageMessages(out packagedMessage);
                // Only the payload size is announced, but the modem then receives size + 2 bytes,
                // including the checksum.
                var message = System.Text.Encoding.ASCII.GetBytes(IridiumCommands.GetCommand("write") + size.ToString() + "\r");

                try
                {
                    _modem.Write(message, 0, message.Length);
                    _modem.ReadTo("READY");
                    _modem.Write(packagedMessage, 0, size + 2);

                    int writeResult = int.Parse(ParseResponse(_modem.ReadTo(READ_TO_QUERY_STRING)));
                    switch (writeResult)
                    {
                        case 0:
                            log.Debug("ModemDriver : Successful Write " + writeResult.ToString() + " Length: " + size.ToString());
                            break;
                        default:
                            throw new Exception("ModemDriver : Error Write Failed " + writeResult.ToString());
                    }

                }
                catch (Exception ex)
                {
                    // The payload, without its checksum, goes back to the front of the
                    // high-priority list. A failed low-priority message is therefore retried as
                    // high priority and repacked with a fresh checksum.
                    byte[] retryMessage = new byte[size];
                    Array.Copy(packagedMessage, retryMessage, size);
                    lock (_sendLock)
                    {
                        _highPriorityMessages.Insert(0, retryMessage);
                    }
                    log.Error("Re-throwing {0} in SendMessage(). Error with writing new message. {1}", ex.GetType(), ex.Message);
                    throw;

                }
             }

             try
             {
                 var response = OpenIridiumSession();

                 if (response.MoStatus >= IridiumModemDriver.SUCCESSFUL_MO_SENT_THRESHOLD)
                 {
                    throw new Exception("ModemDriver : Write Message Session Error " + response.MoStatus.ToString());
                 }

                 log.Debug("SendMessage : Successful Write Message Session " + response.MoStatus.ToString());
                 // Queues a buffer clear. The selector is 2 when a clear was already pending and
                 // no MT message arrived in this session; otherwise it is 0. For example, a
                 // pending clear with MtStatus 0 gives 2, and MtStatus 1 gives 0.
                 _data.clearBuffers = new ValueTuple<bool, int>(true, (_data.clearBuffers.Item1 && response.MtStatus != IridiumModemDriver.SUCCESSFUL_MT_RECEIVED) ? 2 : IridiumModemDriver.SUCCESSFUL_CLEAR);
             }
             catch (Exception ex)
             {
                 log.Error("Re-throwing {0} in SendMessage(). {1}", ex.GetType(), ex.Message);
                 throw;
             }
        }

        /// <summary>
        /// This is also true when the modem's MO buffer is already filled, so SendMessage runs just
        /// to open a session for that content.
        /// </summary>
        private bool CheckIfTransmitMessageReady()
        {
            if(_lowPriorityMessages.Count > 0 ||_highPriorityMessages.Count > 0 || _status.IsMoMessageInBuffer) {
                return true;
            }
            return false;
        }
    }
}
