using System.IO;
using System.Net;
using System.Net.Sockets;
using VAgent.Installer.Stubs;

namespace VAgent.Installer.Tests
{
    /// <summary>
    /// Starts the stand-in back end on a free loopback port
    /// </summary>
    public static class StandIn
    {
        public const string SECRET_KEY = "organization-key";
        public static readonly byte[] PACKAGE = { 0x4D, 0x53, 0x49, 0x01, 0x02 };

        /// <summary>
        /// Start the stand-in back end; o_Hostname is its base URL
        /// </summary>
        public static ApiServer StartServer(out string o_Hostname, int i_TokenLifetimeSeconds = 3600)
        {
            string package = Path.GetTempFileName();
            File.WriteAllBytes(package, PACKAGE);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            o_Hostname = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ApiServer server = new ApiServer(o_Hostname + "/", SECRET_KEY, package, i_TokenLifetimeSeconds);
            server.Start();
            return server;
        }

        /// <summary>
        /// An HttpManager made from arguments as Program makes it
        /// </summary>
        public static HttpManager Manager(string i_Hostname, string i_AgentType, string i_SecretKey = SECRET_KEY, string i_ProxyAddress = "")
        {
            return new HttpManager(new CustomParameters(new Arguments(new[] { "SecretKey=" + i_SecretKey, "Hostname=" + i_Hostname, "AgentType=" + i_AgentType, "ProxyAddress=" + i_ProxyAddress })));
        }
    }
}
