/*
 * Entry point that picks a configuration file path for the current operating system. It creates a
 * TcpController with port 31415 and that path, then starts it.
 */
using System;
namespace SatelliteManager
{
    class Program
    {
        static void Main(string[] args)
        {
            NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
            log.Debug("Good Morning Vietnam!");

            TcpController controller = null;

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                controller = new TcpController(31415, "C:\\Users\\jdoe\\Documents\\Workspace\\mav.net\\SatelliteManager\\satellite.json");
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                controller = new TcpController(31415, "/usr/local/share/SatelliteManager/satellite.json");
            }
            else
            {
                log.Error("Main Error : OS Is Not Supported");
                // Any OS other than Windows or Linux logs an error and exits with code 0 before
                // controller is used.
                Environment.Exit(0);
            }

            controller.StartController();
        }
    }
}
