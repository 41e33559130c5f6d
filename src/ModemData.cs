/*
 * Holds one modem's state as plain fields: power, received messages as byte arrays, identification
 * strings, signal strength, ring and buffer flags, and a pending buffer-clear request naming a
 * buffer.
 */
using System.Collections.Generic;
namespace SatelliteManager
{
    public struct ModemData
    {
        public bool power;
        public List<byte[]> receivedMessageList;
        //device identification
        public string manufacturer;
        public string model;
        public string revision;
        public string imei;
        //signal quality
        public int rssi;
        //ring
        public bool ringActivated;
        //mt buffer
        public bool readyToSendMessage;
        //clear buffers
        public (bool pending, int whichBuffer) clearBuffers;
        //flush
        public bool flushBuffers;
    }
}
