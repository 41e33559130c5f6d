/*
 * Builds a Satellite from a configuration through BuildDirector and wraps it in a Server on the
 * given port. StartController runs the satellite, then starts the server. Failures are logged
 * rather than thrown, so a failed constructor can leave fields null. StartController's catch then
 * logs the resulting exception.
 */
using NLog;
using System.Net.Sockets;

namespace SatelliteManager
{
    internal class TcpController
    {
        private Server server;
        private Satellite satellite;
        Logger log = LogManager.GetCurrentClassLogger();

        TcpController() { }
        public TcpController(int port,string satConf)
        {
            try
            {
                BuildDirector builder = new BuildDirector();
                builder.BuildSatellite(satConf);
                satellite = builder.GetSatellite();
                server=new Server(port,satellite);
            }
            catch(Exception e)
            {
                log.Error(e.ToString());
            }
        }
        public void StartController()
        {
            try
            {
                satellite.Run();
                server.Start();
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
        }
    }
}
