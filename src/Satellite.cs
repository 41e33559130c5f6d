/*
 * A thin facade that forwards its calls to the ModemDriver given at construction. Callers get one
 * object for power, identity, buffer status and message traffic. Run starts the driver, which for
 * IridiumModemQueue also launches its polling thread; that driver also queues the messages passed
 * to Send and dequeues those returned by ReceiveMessage.
 */
using System.Text.Json;
using System.IO.Ports;
namespace SatelliteManager
{
    public class Satellite
    {
        private ModemDriver _modem;
        /// <summary>
        /// Private, so a Satellite cannot exist without a driver.
        /// </summary>
        private Satellite() { }
        public Satellite(ModemDriver mod)
        {
            _modem = mod;
        }

        public void Flush()
        {
            _modem.Flush();
        }
        public void Run()
        {
            try
            {
                _modem.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine("Unhandled Exception in Run(). " + e.Message);
                throw;
            }
        }
        public void SetPower(bool state)
        {
             _modem.SetPower(state);
        }
        public bool GetPower()
        {
            return _modem.IsPowerOn();
        }
        /// <summary>
        /// Judges connection by rssi alone, unlike the driver's IsConnected, which also requires
        /// power.
        /// </summary>
        public bool IsConnected()
        {
            return (GetRssi() > 0);
        }
        public string GetManufacturer()
        {
            return _modem.GetManufacturer();
        }
        public string GetModel()
        {
            return _modem.GetModel();
        }
        public string GetImei()
        {
            return _modem.GetImei();
        }
        public string GetRevision()
        {
            return _modem.GetRevision();
        }
        public int GetRssi()
        {
            return _modem.GetRssi();
        }

        public bool GetMoBufferStatus()
        {
            return _modem.IsMoBufferSet();
        }

        public bool GetMtBufferStatus()
        {
            return _modem.IsMtBufferSet();
        }

        public int GetMtPendingNumber()
        {
            return _modem.GetMtPendingMessages();
        }

        public void ClearModemBuffers()
        {
            _modem.ClearBuffers();
            return;
        }

 
        public bool IsMessageReady()
        {
            return _modem.IsMtMessageAvailable();
        }

        /// <summary>
        /// With the Iridium driver, this returns null when no message is waiting.
        /// </summary>
        public byte[] ReceiveMessage()
        {
            return _modem.Receive();
        }

        public void Send(byte[] data, bool priority = false)
        {
            _modem.Send(data, priority);
        }
    }
}
