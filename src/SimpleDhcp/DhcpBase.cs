using System.Net;

namespace SolriTor.SimpleDhcp
{
    /// <summary>
    /// Standard DHCP ports: 67 for the server, 68 for the client.
    /// </summary>
    class Constants
    {
        public readonly static IPAddress IP_NONE = IPAddress.Parse("0.0.0.0");
        public const int DHCP_SERVER_PORT = 67;
        public const int DHCP_CLIENT_PORT = 68;
    }
}
