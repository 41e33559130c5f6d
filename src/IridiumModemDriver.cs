/*
 * Drives an AT-command satellite modem over a SerialPort. The last polled modem state is kept in
 * _status; received messages, pending clear and flush requests, power and device info live in
 * _data. Request methods such as ClearBuffers, Flush and Receive only set flags or take data under
 * _lock. The polling methods CheckBufferActions, ReadSatelliteStatus, ReceiveMessage and
 * SendMessage do the serial exchanges, and IridiumModemQueue runs them from one worker loop. Each
 * exchange writes an IridiumCommands string, reads up to "OK" and reduces the reply with
 * ParseResponse. Start must follow the serial settings.
 */
using System.IO.Ports;
using NLog;
using System.Diagnostics;
using System.Device.Gpio;
using static SatelliteManager.IridiumCommands;

namespace SatelliteManager
{
    /// <summary>
    /// Thrown by SendMessage(byte[]) when the session's MO status reaches
    /// SUCCESSFUL_MO_SENT_THRESHOLD. Other failures throw plain Exception.
    /// </summary>
    public class SatelliteServiceError : Exception
    {
        public SatelliteServiceError() { }
        public SatelliteServiceError(string message) : base(message) { }
        public SatelliteServiceError(string message, Exception inner) : base(message, inner) { }

    }
    public abstract class IridiumModemDriver : ModemDriver
    {
        public const bool DEBUG_PARSEMT = false;
        public const int SLEEP_TIME_MS = 5000;
        public const int WRITE_TIMEOUT_MS = 1000;
        /// <summary>
        /// Every ReadTo and ReadByte on the port throws TimeoutException after 60 s without the
        /// awaited data. A silent modem can therefore stall a polling pass for up to a minute per
        /// read.
        /// </summary>
        public const int READ_TIMEOUT_MS = 60000;
        /// <summary>
        /// This is the session MT status for a received message. ReceiveMessage also passes it as
        /// the selector when it queues the buffer clear that follows.
        /// </summary>
        public const int SUCCESSFUL_MT_RECEIVED = 1;
        /// <summary>
        /// Zero is both the success result of the clear command and the selector queued for
        /// clearing after a send.
        /// </summary>
        public const int SUCCESSFUL_CLEAR = 0;
        /// <summary>
        /// MO status values 0 through 4 pass as sent; 5 and above raise an error.
        /// </summary>
        public const int SUCCESSFUL_MO_SENT_THRESHOLD = 5;
        public const int MINIMUM_NUMBER_OF_REC_MSG_BYTES = 5;
        /// <summary>
        /// This is the payload cap. Send rejects messages of this size or more, PackageMessages
        /// fills at most this many bytes plus a two-byte checksum, and ParseMTMessage's receive
        /// buffer has this size.
        /// </summary>
        public const int MAXIMUM_NUMBER_OF_TRANSMIT_BYTES = 270;
        /// <summary>
        /// This is the terminator for every ReadTo. The returned text stops before it.
        /// </summary>
        public const string READ_TO_QUERY_STRING = "OK";
        public SerialPort _modem;
        public HardwareController _hardware;
        public ModemData _data;
        private bool _hardwareUsed;
        /// <summary>
        /// This is a snapshot from the last ReadSatelliteStatus, so it can be stale between polls.
        /// </summary>
        public IridiumStatusResponse _status;
        /// <summary>
        /// Holds the MT messages the gateway still reported as queued after the last receive
        /// session. A nonzero value forces another session in ReceiveMessage.
        /// </summary>
        public int _gssMessagesWaiting;
        /// <summary>
        /// Guards the received-message list and the request flags in _data.
        /// </summary>
        private readonly object _lock = new object();
        private Logger log = LogManager.GetCurrentClassLogger();

        public IridiumModemDriver()
        {
            _modem = new SerialPort();
            _modem.ReadTimeout = READ_TIMEOUT_MS;
            _modem.WriteTimeout = WRITE_TIMEOUT_MS;
            _data.receivedMessageList = new List<byte[]>();
            // _hardwareUsed is still false here, so this only records power as on. The Sleep pin
            // can only be driven after SetModemHardware.
            SetPower(true);
        }
        public IridiumModemDriver(SerialPort port)
        {
            _modem = port;
            _modem.ReadTimeout = READ_TIMEOUT_MS;
            _modem.WriteTimeout = WRITE_TIMEOUT_MS;
            _data.receivedMessageList = new List<byte[]>();
            SetPower(true);
        }

        public override void SetSerialPort(string port)
        {
            _modem.PortName = port;
        }
        public override void SetBaudRate(int baud)
        {
            _modem.BaudRate = baud;
        }
        public override void SetParity(Parity parity)
        {
            _modem.Parity = parity;
        }
        public override void SetDataBits(int data)
        {
            _modem.DataBits = data;
        }
        public override void SetStopBits(StopBits bits)
        {
            _modem.StopBits = bits;
        }
        public override void SetFlowControl(Handshake flow)
        {
            _modem.Handshake = flow;
        }

        /// <summary>
        /// Returns the oldest parsed MT payload and removes it, or returns null when nothing is
        /// waiting.
        /// </summary>
        public override byte[] Receive()
        {
            byte[] returnValue = null;
            lock (_lock)
            {
                if (_data.receivedMessageList.Count > 0)
                {
                    returnValue = _data.receivedMessageList[0];
                    _data.receivedMessageList.Remove(returnValue);
                }
            }
            return returnValue;
        }


        /// <summary>
        /// Opens a session only when the modem holds no MT message yet or the gateway still has
        /// messages queued. It then reads the modem buffer if the session delivered a message or
        /// one was already there.
        /// </summary>
        public void ReceiveMessage()
        {
            try
            {
                SyncModem();

                IridiumSessionResponse response = new IridiumSessionResponse();

                if (!_status.IsMtMessageInBuffer || (_gssMessagesWaiting > 0))
                {
                    response = OpenIridiumSession(); 
                    _gssMessagesWaiting = response.MtQueued;
                }

                // When no session was opened, response keeps its default MtStatus of 0, so only
                // the buffered flag can trigger the read.
                if ((response.MtStatus == SUCCESSFUL_MT_RECEIVED) || _status.IsMtMessageInBuffer)
                {
                    log.Debug("ModemDriver : Receive Message Session Successful {0}", _status.MtNumberOfMessages);
                    byte[] message = System.Text.Encoding.ASCII.GetBytes(IridiumCommands.GetCommand("read_binary"));
                    // Stale input is dropped so that ParseMTMessage sees only the reply to the
                    // read command.
                    _modem.DiscardInBuffer();
                    _modem.Write(message, 0, message.Length);

                    ParseMTMessage();
                    // The clear is not done here: it is queued with selector 1 for the next
                    // CheckBufferActions pass.
                    _data.clearBuffers = new ValueTuple<bool, int>(true, SUCCESSFUL_MT_RECEIVED);
                }

                SyncModem();
            }
            catch (Exception ex)
            {
                log.Error("Re-throwing {0} in ReceiveMessage(). {1}", ex.GetType(), ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Expects messages to end with a two-byte checksum, because the announced length excludes
        /// those bytes. For example, a 12-byte array announces 10.
        /// </summary>
        public void SendMessage(byte[] messages)  // get packaged message
        {
            SyncModem();
            _modem.DiscardOutBuffer();

            if (!_status.IsMoMessageInBuffer)   //  if mo message is writen dont overwrite it
            {                                                                     
                int length = messages.Length - 2;
                var message = System.Text.Encoding.ASCII.GetBytes(IridiumCommands.GetCommand("write") + length.ToString() + "\r");

                try
                {
                    _modem.Write(message, 0, message.Length);
                    // The modem must answer READY before the payload bytes are written.
                    _modem.ReadTo("READY");
                    
                    _modem.Write(messages, 0, messages.Length);
                    // The modem replies to the write with a status number, and anything other than
                    // 0 is treated as a failure.
                    int writeResult = int.Parse(ParseResponse(_modem.ReadTo(READ_TO_QUERY_STRING)));
                    switch (writeResult)
                    {
                        case 0:
                            log.Debug("ModemDriver : Successful Write " + writeResult.ToString() + " Length: " + length.ToString());
                            break;
                        default:
                            throw new Exception("ModemDriver : Error Write Failed " + writeResult.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // ReadExisting drains whatever the modem sent, so the log shows it.
                    log.Error("Re-throwing {0} in SendMessage(). Error with writing new message. {1} Buffer: {2}", ex.GetType(), ex.Message, _modem.ReadExisting());
                    throw;
                }
            }
            else
            {
                log.Warn("SendMessage IsMoMessageInBuffer true, discarding message that was passed in.");
            }
            // This runs whether or not a new message was written, so an MO message already in the
            // buffer is transmitted as well.
            try
            {
                var response = OpenIridiumSession();

                if (response.MoStatus >= SUCCESSFUL_MO_SENT_THRESHOLD)
                {
                    throw new SatelliteServiceError("ModemDriver : Write Message Session Error " + response.MoStatus.ToString());
                }
                log.Debug("SendMessage : Successful Write Message Session " + response.MoStatus.ToString());
                // A successful session queues a clear with selector 0.
                _data.clearBuffers = new ValueTuple<bool, int>(true, SUCCESSFUL_CLEAR);
                SyncModem();
            }
            catch (Exception ex)
            {
                log.Error("Re-throwing {0} in SendMessage(). {1}", ex.GetType(), ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Sends the session command and splits the reply on colons and commas. For a reply such as
        /// "+SBDIX: 0, 3, 1, 4, 20, 2", the fields after the prefix give MoStatus 0,
        /// MoSequenceNumber 3, MtStatus 1, MtSequenceNumber 4, MtLength 20 and MtQueued 2.
        /// </summary>
        protected IridiumSessionResponse OpenIridiumSession()
        {
            SyncModem();
            _modem.WriteLine(IridiumCommands.GetCommand("session"));
            string response = ParseResponse(_modem.ReadTo(READ_TO_QUERY_STRING));
            log.Debug("ModemDriver : Session Opened and Response : " + response);
            string[] responseResult = response.Split(new[] { ':', ',' });
            IridiumSessionResponse sessionResponse;
            // int.Parse accepts the spaces around each field. A reply with fewer than seven fields
            // throws IndexOutOfRangeException.
            sessionResponse.MoStatus = int.Parse(responseResult[1]);
            sessionResponse.MoSequenceNumber = int.Parse(responseResult[2]);
            sessionResponse.MtStatus = int.Parse(responseResult[3]);
            sessionResponse.MtSequenceNumber = int.Parse(responseResult[4]);
            sessionResponse.MtLength = int.Parse(responseResult[5]);
            sessionResponse.MtQueued = int.Parse(responseResult[6]);
            return sessionResponse;
        }

        /// <summary>
        /// Appends the numeric selector to the clear command, for example "AT+SBDD2\r" for the
        /// default. It returns the modem's numeric result, which callers compare with
        /// SUCCESSFUL_CLEAR.
        /// </summary>
        protected int ClearModemBuffers(int whichBuffer = 2)
        {

            string message = IridiumCommands.GetCommand("clear") + whichBuffer.ToString() + "\r";

            _modem.WriteLine(message);

            var response = _modem.ReadTo(READ_TO_QUERY_STRING);

            return int.Parse(ParseResponse(response));
        }



        /// <summary>
        /// Carries out requests queued by ClearBuffers, Flush and the send and receive paths.
        /// </summary>
        public void CheckBufferActions()
        {
            if (_data.clearBuffers.Item1)
            {
                // If the clear returns anything other than 0, the request stays set and is retried
                // on the next pass.
                if (ClearModemBuffers(_data.clearBuffers.Item2) == SUCCESSFUL_CLEAR)
                {
                    lock (_lock)
                    {
                        // Marks the request as done and restores the default selector 2.
                        _data.clearBuffers = new ValueTuple<bool, int>(false, 2);
                    }
                }
                SyncModem();
            }

            if (_data.flushBuffers)
            {
                try
                {
                    _modem.WriteLine(IridiumCommands.GetCommand("flush"));
                    // If the flush fails, the flag stays set and power stays on, so the next pass
                    // tries again.
                    CheckOkAcknowledge();
                }
                catch (Exception ex)
                {
                    log.Error("ModemDriver({0}): Failed To Flush Buffers. {1}", ex.GetType(), ex.Message);
                    return;
                }

                lock (_lock)
                {
                    _data.flushBuffers = false;
                    // A successful flush powers the modem down. After that, the polling loop skips
                    // all modem work until power is turned on again.
                    SetPower(false);
                }
            }
        }

        
        /// <summary>
        /// Reads the binary reply in this order: two big-endian length bytes, the data bytes, a
        /// two-byte checksum and one further byte. For example, with length bytes 0x00 0x03 and
        /// data 1, 2, 3, it reads 6 more bytes. It takes the checksum 0x00 0x06 from buffer[3] and
        /// buffer[4] and accepts the data because 1+2+3 = 6.
        /// </summary>
        private void ParseMTMessage()
        {
            IridiumMessage message = new IridiumMessage();
            var buffer = new byte[MAXIMUM_NUMBER_OF_TRANSMIT_BYTES];
            var length_byte = new byte[2];
            int count = 0;

            try
            {
                // Read may return fewer bytes than requested, so the pause lets both length bytes
                // arrive. Any count other than 2 is treated as a failure.
                Thread.Sleep(50);
                count = _modem.Read(length_byte, 0, 2);
                if (count != 2)
                {
                    throw new Exception("ModemDriver : Read Message failure, Low Byte Count For Length " + count.ToString());
                }
                message.length = ((length_byte[0] << 8) | length_byte[1]);
                // The +3 covers the checksum and the trailing byte, so the largest accepted length
                // is 267.
                if (message.length + 3 > buffer.Length)
                {
                    throw new Exception("ModemDriver : Read Message failure, Length Exceeds Buffer " + message.length.ToString());
                }
                for (var i = 0; i <= message.length + 2; i++)
                {
                    buffer[i] = (byte)_modem.ReadByte();
                }

                message.checksum = ((buffer[message.length] << 8) + buffer[message.length + 1]);
                message.data = new byte[message.length];
                int calculatedChecksum = 0;
                for (var i = 0; i < message.length; i++)
                {
                    message.data[i] = buffer[i];
                    calculatedChecksum += buffer[i];
                }

                if (message.checksum != calculatedChecksum)
                {
                    log.Warn("ModemDriver : Receive Message Checksum Error " + message.checksum.ToString());
                    throw new Exception("ModemDriver : Receive Message Checksum Error " + message.checksum.ToString());
                }
                lock (_lock)
                {
                    // Only payloads that pass the checksum are queued for Receive.
                    _data.receivedMessageList.Add(message.data);
                }
            }
            catch (Exception ex)
            {
                log.Error("Re-throwing {0} in ParseMTMessage(). {1}", ex.GetType(), ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Splits the reply on CRLF and joins the non-empty pieces, each followed by a space. For
        /// example, "\r\n+CSQF:4\r\n\r\n" becomes "+CSQF:4 ". A reply with no content throws
        /// instead of returning null.
        /// </summary>
        protected string ParseResponse(string response)
        {
            string result = null;
            string[] lines = response.Split("\r\n");
            for (var i = 0; i < lines.Length; i++)
            {
                if (!lines[i].Contains("\n") && lines[i] != "")
                    result += lines[i] + " ";
            }
            if (result is null)
            {
                log.Error("ModemDriver : No data identified in response...");
                throw new Exception("ModemDriver : No data identified in response...");
            }
            return result;
        }
        /// <summary>
        /// Waits for "OK" and wraps any failure, including a read timeout, in a new exception that
        /// carries the original's text.
        /// </summary>
        private void CheckOkAcknowledge()
        {
            try
            {
                if (_modem.ReadTo(READ_TO_QUERY_STRING) == null)
                {
                    throw new Exception("ModemDriver : Check Ok Null Response");
                }
            }
            catch (Exception ex)
            {
                log.Error("Re-throwing {0} in CheckOkAcknowledge(). {1}", ex.GetType(), ex.Message);
                throw new Exception("ModemDriver : Never Received OK Acknowledge " + ex.ToString());
            }
        }

        /// <summary>
        /// Polls signal, ring and buffer status into _data and _status. If the status reply's text
        /// after the colon is " 1, 5, 0, -1, 0, 0", field 0 sets the MO flag, field 2 clears the MT
        /// flag and field 5 gives MtNumberOfMessages 0. int.Parse tolerates the line breaks left in
        /// it, because this reply skips ParseResponse.
        /// </summary>
        public void ReadSatelliteStatus()
        {
            SyncModem();
            lock (_lock)
            { 
                _modem.WriteLine(IridiumCommands.GetCommand("rssi"));
                // A reply like "+CSQF:4" yields rssi 4. The two IsConnected methods treat 0 as no
                // signal.
                _data.rssi = int.Parse(ParseResponse(_modem.ReadTo(READ_TO_QUERY_STRING)).Split(":")[1]);
                _modem.WriteLine(IridiumCommands.GetCommand("ring"));
                // Only the second comma-separated field is read, and any nonzero value marks ring
                // as activated.
                int ringStatus = int.Parse(ParseResponse(_modem.ReadTo(READ_TO_QUERY_STRING)).Split(",")[1]);
                _data.ringActivated = (ringStatus == 0) ? false : true;

                _modem.WriteLine(IridiumCommands.GetCommand("status"));
                var statusResponse = _modem.ReadTo(READ_TO_QUERY_STRING).Split(":")[1];

                _status.IsMoMessageInBuffer = int.Parse(statusResponse.Split(',')[0]) == 1 ? true : false;
                _status.IsMtMessageInBuffer = int.Parse(statusResponse.Split(',')[2]) == 1 ? true : false;
                _status.MtNumberOfMessages = int.Parse(statusResponse.Split(',')[5]);

                SyncModem();
            }
        }

        /// <summary>
        /// Sends the bare attention command and throws if OK does not arrive within the read
        /// timeout.
        /// </summary>
        protected void SyncModem()
        {
            _modem.WriteLine(IridiumCommands.GetCommand("sync"));
            CheckOkAcknowledge();
        }

        /// <summary>
        /// This must be called before SetPower can drive GPIO. With useHw false, the pin is never
        /// touched.
        /// </summary>
        public void SetModemHardware(HardwareController hardware, bool useHw = true)
        {
            _hardware = hardware;
            _hardwareUsed = useHw;
        }
            
         public override bool IsMtMessageAvailable()
        {
            return _data.receivedMessageList.Count > 0;
        }

        public override bool IsPowerOn()
        {
            return _data.power;
        }


        /// <summary>
        /// When hardware is in use, drives the Sleep pin high for on and low for off, then records
        /// the state. If the pin write throws, a warning is logged and the recorded state keeps its
        /// old value.
        /// </summary>
        public override void SetPower(bool power)
        {
            try
            {
                if(_hardwareUsed && _hardware.IsPinSupported("Sleep"))
                {
                    _hardware.SetPin("Sleep", power ? PinValue.High : PinValue.Low);
                }
                _data.power = power;
            }
            catch(Exception ex)
            {
                log.Warn("Ignoring {0} in SetPower. {1}", ex.GetType(), ex.Message);
            }
        }
        
        /// <summary>
        /// The order matters: the port must be open before the modem is configured, and the
        /// identity queries run last. GetDeviceInfo swallows its own failures, so missing identity
        /// strings do not stop startup.
        /// </summary>
        public override void Start()
        {
            try
            {
                _modem.Open();
                SetModemParameters();
                GetDeviceInfo();
            }
            catch (Exception e)
            {
                throw new Exception("ModemDriver: Unable To Start ModemDriver " + e.Message);
            }
        }

        public override string GetManufacturer()
        {
            return _data.manufacturer;
        }
        public override string GetModel()
        {
            return _data.model;
        }
        public override string GetRevision()
        {
            return _data.revision;
        }
        public override string GetImei()
        {
            return _data.imei;
        }
        public override int GetRssi()
        {
            return _data.rssi;
        }

      
        /// <summary>
        /// The modem counts as disconnected when power is off or the last polled rssi is 0.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                if (!_data.power || GetRssi() == 0)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        public void SetModemParameters()
        {
            try
            {
                // Each setting must be acknowledged before the next is sent, so the first missing
                // OK aborts the rest of the sequence.
                SyncModem();

                _modem.WriteLine(IridiumCommands.GetCommand("disable_echo"));
                CheckOkAcknowledge();
                _modem.WriteLine(IridiumCommands.GetCommand("disable_rts"));
                CheckOkAcknowledge();
                _modem.WriteLine(IridiumCommands.GetCommand("disable_dtr"));
                CheckOkAcknowledge();
                _modem.WriteLine(IridiumCommands.GetCommand("enable_ring"));
                CheckOkAcknowledge();
                _modem.WriteLine(IridiumCommands.GetCommand("enable_radio"));
                CheckOkAcknowledge();
                _modem.WriteLine(IridiumCommands.GetCommand("disable_alerts"));
                CheckOkAcknowledge();
                _modem.WriteLine(IridiumCommands.GetCommand("enable_reg"));
                CheckOkAcknowledge();

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unhandled Exception in SetModemParameters. " + ex.Message);
                throw;
            }
        }

        public void GetDeviceInfo()
        {
            try
            {
                _modem.WriteLine(IridiumCommands.GetCommand("manufacturer"));
                _data.manufacturer = ParseResponse(_modem.ReadTo(READ_TO_QUERY_STRING));
                _modem.WriteLine(IridiumCommands.GetCommand("model"));
                _data.model = ParseResponse(_modem.ReadTo(READ_TO_QUERY_STRING));
                _modem.WriteLine(IridiumCommands.GetCommand("revision"));
                _data.revision = ParseResponse(_modem.ReadTo(READ_TO_QUERY_STRING));
                _modem.WriteLine(IridiumCommands.GetCommand("imei"));
                _data.imei = ParseResponse(_modem.ReadTo(READ_TO_QUERY_STRING));
            }
            catch (Exception ex)
            {
                // Errors are only printed. Fields read before the failure keep their new values,
                // and later fields keep their old ones.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Only queues the request. CheckBufferActions sends the clear with selector 2 on its next
        /// pass.
        /// </summary>
        public override void ClearBuffers()
        {
            lock (_lock)
            {
                _data.clearBuffers = new ValueTuple<bool, int>(true, 2);
                _data.readyToSendMessage = false;
            }
        }


        /// <summary>
        /// Only sets the flag. The flush and the power-off that follows happen in
        /// CheckBufferActions.
        /// </summary>
        public override void Flush()
        {
            lock (_lock)
            {
                _data.flushBuffers = true;
            }
        }

        public override bool IsMoBufferSet()
        {
            return _status.IsMoMessageInBuffer;
        }

        public override bool IsMtBufferSet()
        {
            return _status.IsMtMessageInBuffer;
        }

        public override int GetMtPendingMessages()
        {
            return _status.MtNumberOfMessages;
        }
    }
}
