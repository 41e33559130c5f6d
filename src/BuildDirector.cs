/*
 * Turns a JSON configuration file into a ready-to-start Satellite. BuildSatellite reads and
 * deserializes the file. When its type is "iridium", it builds an IridiumModemQueue from the
 * file's serial settings and, if enabled, attaches GPIO pins opened through a HardwareController.
 * BuildHelpers maps the parity and stop-bit text to enum values and falls back to defaults on
 * unknown text. GetSatellite returns the last built instance, or null when the file named any
 * other type.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.IO;
using Newtonsoft.Json;

namespace SatelliteManager
{
    public static class BuildHelpers
    {
        /// <summary>
        /// Matching is case-sensitive, and any other text, including null, falls to the default. So
        /// "even" in lower case yields Parity.None.
        /// </summary>
        public static Parity SetParityHelper(string par)
        {
            switch (par)
            {
                case "None":
                    return Parity.None;
                case "Even":
                    return Parity.Even;
                case "Odd":
                    return Parity.Odd;
                default:
                    return Parity.None;
            }
        }

        /// <summary>
        /// Unknown or null text yields StopBits.One. Only the exact strings below select another
        /// value.
        /// </summary>
        public static StopBits SetStopBitsHelper(string stop)
        {
            switch (stop)
            {
                case "None":
                    return StopBits.None;
                case "One":
                    return StopBits.One;
                case "Two":
                    return StopBits.Two;
                default:
                    return StopBits.One;
            }
        }

    }

    public class BuildDirector
    {
        private Satellite sat;

        /// <summary>
        /// BuildSatellite clears first, so a failed or unsupported build leaves GetSatellite
        /// returning null rather than a satellite from an earlier call.
        /// </summary>
        private void ResetBuild()
        {
            sat = null;
        }
        public BuildDirector()
        {
        }
        public void BuildSatellite(string conf)
        {
           
            ResetBuild();
            var theFile = System.IO.File.ReadAllText(conf);

            SatelliteConfigFile satConf = JsonConvert.DeserializeObject<SatelliteConfigFile>(theFile);
            
            if(satConf.type == "iridium")
            {
                BuildIridiumSatellite(satConf);
            }
          }

        private void BuildIridiumSatellite(SatelliteConfigFile configFile) 
        {
            HardwareController hw = new HardwareController();
            Dictionary<string, int> hardware = new Dictionary<string, int>();

            bool useHw;
            // bool.TryParse accepts "true" or "false" in any letter case. A missing value or any
            // other text leaves hardware off.
            if (!bool.TryParse(configFile.useHardware, out useHw))
            { useHw = false; }

            if (useHw)
            {
                hardware.Add("Sleep", configFile.sleepGpio);
                hardware.Add("Ring", configFile.ringGpio);
                hardware.Add("NA", configFile.naGpio);
                hw.SetUpPinHardware(hardware);
            }

            IridiumModemQueue modem = new IridiumModemQueue();
            modem.SetSerialPort(configFile.port);
            modem.SetBaudRate(configFile.baud);
            modem.SetParity(BuildHelpers.SetParityHelper(configFile.parity));
            modem.SetDataBits(configFile.dataBits);
            modem.SetStopBits(BuildHelpers.SetStopBitsHelper(configFile.stopBits));
            // The queue's constructor has already recorded power as on without touching GPIO,
            // because hardware is only attached here. Only later SetPower calls drive the Sleep
            // pin.
            modem.SetModemHardware(hw, useHw);

            sat = new Satellite(modem);
        }
        public Satellite GetSatellite() { return sat; }
        }
}
