/*
 * Defines the contract Satellite uses to control a modem. Serial settings, Send, Receive and Start
 * must be implemented; the informational and buffer methods have fallback bodies. The fallbacks
 * report nothing: null strings, zero rssi and pending count, and false for power and message
 * availability. Flush, ClearBuffers and SetPower do nothing.
 */
using System.IO.Ports;


namespace SatelliteManager
{
    public abstract class ModemDriver
    {
        public abstract void SetSerialPort(string port);
        public abstract void SetBaudRate(int baud);
        public abstract void SetParity(Parity parity);
        public abstract void SetDataBits(int data);
        public abstract void SetStopBits(StopBits bits);
        public abstract void SetFlowControl(Handshake flow);

        public abstract void Send(byte[] data, bool priority = false);
        public abstract byte[] Receive();

        public abstract void Start();

        public virtual string GetImei()
        {
            return null;
        }

        public virtual string GetManufacturer()
        {
            return null;
        }

        public virtual string GetModel()
        {
            return null;
        }

        public virtual int GetRssi()
        {
            return 0;
        }

        public virtual bool IsMtMessageAvailable()
        {
            return false;
        }

        public virtual void Flush()
        {
            return;
        }


        public virtual void ClearBuffers()
        {
            return;
        }

        public virtual bool IsPowerOn()
        {
            return false;
        }

        public virtual void SetPower(bool power)
        {
            return;
        }

        public virtual string GetRevision()
        {
            return null;
        }

        /// <summary>
        /// Both buffer checks default to true, so a driver that does not override them reports its
        /// buffers as occupied.
        /// </summary>
        public virtual bool IsMoBufferSet()
        {
            return true;
        }

        public virtual bool IsMtBufferSet()
        {
            return true;
        }

        public virtual int GetMtPendingMessages()
        {
            return 0;
        }
    }

}
