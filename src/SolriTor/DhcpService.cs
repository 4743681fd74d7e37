/*
 * Static wrapper around one shared SimpleDhcpService. StartService configures and starts it once,
 * guarded by a running flag, and StopService stops it. ChangeConfig applies the addresses again
 * without restarting the service. The port methods build up or tear down firewall rules through a
 * new FirewallManager on each call.
 */
using SolriTor.SimpleDhcp;

namespace SolriTor
{
    class DhcpService
    {
        static SimpleDhcpService _service = new SimpleDhcpService();
        /// <summary>
        /// Tracks only calls made through this class. StartService sets it to true whether the
        /// service was started by that call or was already running, so a second start ignores its
        /// config.
        /// </summary>
        static bool _bRunning = false;

        public static bool IsRunning()
        {
            return _bRunning;
        }

        public static bool StartService(DhcpConfig config)
        {
            if (!_bRunning)
            {
                // DNS entries are cleared before the configured ones are added in list order.
                _service.CleanDns();
                _service.SetHost(config.listenon);
                _service.SetSubnetMask(config.subnetMask);
                foreach (var dns in config.dnsServer)
                {
                    _service.AddDns(dns.ToString());
                }
                _service.Start();
            }
            _bRunning = true;
            return true;
        }

        public static bool StopService()
        {
            if (_bRunning)
            {
                _service.Stop();
            }
            _bRunning = false;
            return true;
        }

        public static bool OpenDHCPPorts()
        {
            FirewallManager fm = new FirewallManager();
            // Clear runs first, so leftover prefixed rules are removed before the same rule names
            // are added again.
            fm.Clear();
            fm.OpenApp();
            fm.OpenPorts();
            return true;
        }

        public static bool CloseDHCPPorts()
        {
            FirewallManager fm = new FirewallManager();
            fm.CloseApp();
            fm.ClosePorts();
            fm.Clear();
            return true;
        }

        public static bool ChangeConfig(DhcpConfig config)
        {
            _service.CleanDns();
            _service.SetHost(config.listenon);
            _service.SetSubnetMask(config.subnetMask);
            foreach (var dns in config.dnsServer)
            {
                _service.AddDns(dns.ToString());
            }
            return true;
        }
    }
}
