using System.Net;
using System.Collections.Generic;

namespace SolriTor
{
    public class DhcpConfig
    {
        public string listenon;
        public string router;
        public string subnetMask;
        public List<IPAddress> dnsServer;
        public string range;
        public string logLevel;

        public DhcpConfig()
        {
            listenon = "192.168.137.1";
            router = "192.168.137.1";
            subnetMask = "255.255.255.0";
            dnsServer = new List<IPAddress>();
            dnsServer.Add(IPAddress.Parse("192.168.137.1"));
            dnsServer.Add(IPAddress.Parse("8.8.8.8"));
            // The range is written as a first and a last address joined by a hyphen.
            range = "192.168.137.11-192.168.137.254";
            logLevel = "ALL";
        }
    }
}
