/*
 * Manages Windows Firewall rules through the HNetCfg COM objects. Every rule it creates has one
 * shared name prefix, which lets Clear sweep them all. OpenApp adds TCP and UDP allow rules for an
 * executable beside the running process. OpenPorts adds an inbound and an outbound allow rule for
 * each listed port. The Close methods remove those rules by exact name. The policy object is
 * created once per instance; if that fails it stays null, and each public method either returns
 * early or logs the resulting exception.
 */
using System;
using NetFwTypeLib;
using System.Net.Sockets;
using loggers;

namespace SolriTor
{
    class FirewallManager
    {
        /// <summary>
        /// TCP ports opened by OpenPorts and closed by ClosePorts. Both loops read the same arrays,
        /// so a port changed here is added and removed consistently.
        /// </summary>
        private static readonly int[] _allowedPorts = new[] { 31637, 9876, 21735 };
        /// <summary>
        /// UDP ports. 67 and 68 are the standard DHCP server and client ports.
        /// </summary>
        private static readonly int[] _allowedUdpPorts = new[] { 67, 68, 21346, 8878, 8879 };
        //init firewall policy
        private INetFwPolicy2 firewallPolicy = null;
        //constructor
       public FirewallManager() {
            try
            {
                // FwPolicy2 is the firewall policy object. On any failure the field is left null.
                // OpenPorts and ClosePorts test for null; the other methods get a null reference
                // inside their own try blocks and log it.
                firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            }
            catch (Exception err)
            {
                loger.Instance.Error("FireWallManager() constructor error: " + err.Message);
                firewallPolicy = null;
            }
        }

        protected bool InitGlobalOpenPorts()
        {
            try
            {
                return true;
            }
            catch (Exception err)
            {
                loger.Instance.Error("FireWallManager() constructor error: " + err.Message);
                return false;
            }
        }

        //programe enable
        public bool OpenApp()
        {
            // Takes the directory of the running process's main module and adds a fixed file name.
            // Substring up to the last backslash drops the separator, so it is added back in front
            // of the name.
            string path = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            int p = path.LastIndexOf(@"\");
            path = path.Substring(0, p);
            string resultStr = path + @"\Zapya.exe";
            try
            {
                INetFwRule ruletcp = (INetFwRule)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FWRule"));
                // The two app rule names are fixed, and CloseApp removes exactly these names.
                ruletcp.Name = "Raltero_tcp";
                ruletcp.Description = "Raltero.exe allow";
                ruletcp.ApplicationName = resultStr;
                ruletcp.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                ruletcp.Protocol = (int)ProtocolType.Tcp;
                ruletcp.Enabled = true;
                ruletcp.InterfaceTypes = "All";
                ruletcp.Profiles = (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;
                // AddRule logs and swallows its own errors. The true result below therefore only
                // means the rule objects were built, not that they were added.
                AddRule(ruletcp);
                INetFwRule ruleudp = (INetFwRule)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FWRule"));
                ruleudp.Name = "Raltero_udp";
                ruleudp.Description = "Raltero.exe allow";
                ruleudp.ApplicationName = resultStr;
                ruleudp.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                ruleudp.Protocol = (int)ProtocolType.Udp;
                ruleudp.Enabled = true;
                ruleudp.InterfaceTypes = "All";
                ruleudp.Profiles = (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;

                AddRule(ruleudp);
                
                return true;
            }
            catch (Exception err)
            {
                loger.Instance.Error("control ports error: " + err.Message);

                return false;
            }
        }

        public void CloseApp()
        {
            try
            {
                // Removes by name. If the first removal throws, the second is skipped and the
                // error is only logged; the Clear call in CloseDHCPPorts sweeps whatever remains.
                firewallPolicy.Rules.Remove("Raltero_tcp");
                firewallPolicy.Rules.Remove("Raltero_udp");
            }
            catch (Exception err)
            {
                loger.Instance.Error("control ports error: " + err.Message);
            }
        }


        //construct rule name by port and protocol
        private string GetRuleName(int port, NET_FW_IP_PROTOCOL_ protocol)
        {
            // Joins the lowercase prefix, the protocol enum member name and the port with
            // underscores; for example, port 67 over UDP ends in _NET_FW_IP_PROTOCOL_UDP_67.
            // OpenPort and ClosePort both append _in or _out to this, so their names match only
            // while both use this method.
            return "raltero_" + protocol.ToString() + "_" + port;
        }

        private void AddRule(INetFwRule r)
        {
            try
            {
               firewallPolicy.Rules.Add(r);
            }
            catch (Exception err)
            {
                loger.Instance.Error("FirewallManager:AddRule error: " + err.Message);
            }
        }

        protected bool OpenPort(int port, NET_FW_IP_PROTOCOL_ protocol)
        {
            try
            {
                INetFwRule inboundRule = (INetFwRule)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FWRule"));
                // A rule has a single Direction, so each port needs two rules, and the suffixes
                // keep their names distinct.
                inboundRule.Name = GetRuleName(port, protocol) + "_in";
                inboundRule.Description = "Raltero allow " + port;
                inboundRule.Protocol = (int)protocol;
                // LocalPorts applies to this machine's side of the traffic in both the inbound and
                // the outbound rule.
                inboundRule.LocalPorts = port.ToString();
                inboundRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                inboundRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                inboundRule.Enabled = true;
                inboundRule.InterfaceTypes = "All";
                inboundRule.Profiles = (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;
                AddRule(inboundRule);

                INetFwRule outRule = (INetFwRule)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FWRule"));
                outRule.Name = GetRuleName(port, protocol) + "_out";
                outRule.Description = "Raltero allow " + port;
                outRule.Protocol = (int)protocol;
                outRule.LocalPorts = port.ToString();
                outRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                outRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
                outRule.Enabled = true;
                outRule.InterfaceTypes = "All";
                outRule.Profiles = (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;

                AddRule(outRule);
                return true;
            }
            catch (Exception err)
            {
                loger.Instance.Error("control ports error: " + err.Message);

                return false;
            }
        }
        
        protected void ClosePort(int port, NET_FW_IP_PROTOCOL_ protocol)
        {
            try
            {
                firewallPolicy.Rules.Remove(GetRuleName(port, protocol) + "_in");
                firewallPolicy.Rules.Remove(GetRuleName(port, protocol) + "_out");
            }
            catch (Exception err)
            {
                loger.Instance.Error("control ports error: " + err.Message);
            }
        }
        //public methods
        public void OpenPorts()
        {
            try
            {
                if (firewallPolicy == null)
                {
                    return;
                }
                // A failure on one port does not stop the loop. OpenPort catches its own errors
                // and returns false, and that result is ignored here.
                for (int i = 0; i < _allowedPorts.Length; i++)
                {
                    OpenPort(_allowedPorts[i], NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
                }

                for (int i = 0; i < _allowedUdpPorts.Length; i++)
                {
                    OpenPort(_allowedUdpPorts[i], NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
                }
            }
            catch (Exception err)
            {
                loger.Instance.Error("OpenDhcpPorts error: " + err.Message);
            }
        }

        public void ClosePorts()
        {
            try
            {
                if (firewallPolicy == null)
                {
                    return;
                }
                for (int i = 0; i < _allowedPorts.Length; i++)
                {
                    ClosePort(_allowedPorts[i], NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
                }
                for (int i = 0; i < _allowedUdpPorts.Length; i++)
                {
                    ClosePort(_allowedUdpPorts[i], NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
                }
            }
            catch (Exception err)
            {
                loger.Instance.Error("CloseDhcpPorts error: " + err.Message);
            }
        }

        public void Clear()
        {
            try
            {
                System.Collections.Generic.List<INetFwRule> rulesToBeRemoved = new System.Collections.Generic.List<INetFwRule>();
                // The prefix is matched case-insensitively. This catches the capitalised app
                // rules, the lowercase port rules, and any other rule whose name starts the same
                // way.
                foreach (INetFwRule rule in firewallPolicy.Rules)
                {
                    if (rule.Name.StartsWith("raltero", StringComparison.OrdinalIgnoreCase))
                    {
                        rulesToBeRemoved.Add(rule);
                    }
                }

                // Rules are collected first and removed in a second pass, so nothing is removed
                // from Rules while it is being enumerated.
                foreach (INetFwRule rule in rulesToBeRemoved)
                {
                    firewallPolicy.Rules.Remove(rule.Name);
                }
            }
            catch (Exception err)
            {
                loger.Instance.Error("FirewallManager:Clear error:" +err.Message);
            }
        }
    }
}
