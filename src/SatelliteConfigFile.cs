/*
 * Data holder that JsonConvert fills from the configuration file. Its field names match the JSON
 * keys, and BuildDirector converts its text fields.
 */
using System.Text.Json;

namespace SatelliteManager
{
    public class SatelliteConfigFile
    {
        public string type;

        // Serial Port Stuf
        public string port;
        public int baud;
        public string parity;
        public int dataBits;
        public string stopBits;

        //hardware
        public string useHardware;

 
        public int sleepGpio;

        public int ringGpio;

        public int naGpio;
    }
}
