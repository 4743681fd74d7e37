/*
 * Changes the IP settings of one adapter through its WMI Win32_NetworkAdapterConfiguration
 * instance. Create finds that instance by adapter GUID and returns an object only when the adapter
 * is IP-enabled, so every instance method works on a held, non-null configuration. Each setter
 * fills the parameters of one WMI method, invokes it and treats a returnValue of 0 as success.
 * Other codes and any exception are logged and returned as false rather than thrown.
 */
using System;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Management;
using System.Runtime.InteropServices;

namespace SolriTor
{
    class IpManager
    {
        private ManagementObject _mo;

        private IpManager(ManagementObject m)
        {
            _mo = m;
        }

        public static IpManager Create(string guid)
        {
            // Callers must check for null. No IP-enabled configuration with that GUID, or a WMI
            // error, ends here as null.
            ManagementObject mc = SearchEnabled(GuidWrapper.Parse(guid));
            if (mc != null)
            {
                return new IpManager(mc);
            }
            return null;
        }

        protected static ManagementObject SearchEnabled(Guid guid)
        {
            try
            {
                ManagementClass mcAdapter = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection col = mcAdapter.GetInstances();
                foreach (ManagementObject mo in col)
                {
                    string settingId = (string)mo["SettingID"];
                    // SettingID is compared as a parsed Guid, so differences in letter case or
                    // braces do not prevent a match.
                    Guid c = GuidWrapper.Parse(settingId);
                    if (guid.Equals(c))
                    {
                        // The search stops at the first GUID match. If that configuration is not
                        // IP-enabled, the result is null and no further entries are checked.
                        if ((bool)mo["IPEnabled"])
                        {
                            return mo;
                        }
                        return null;
                    }
                }
                return null;
            }
            catch (Exception err)
            {
                loggers.loger.Instance.Error("Search Win32_NetworkAdapterConfiguration error: " + err.Message);
                return null;
            }
        }

        protected bool SetStaticIp(string ipAddress, string subnetMask)
        {
            if (string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(subnetMask))
            {
                return false;
            }

            try
            {
                ManagementBaseObject mParams = _mo.GetMethodParameters("EnableStatic");
                // Both arrays hold one element, so the adapter is given a single address with its
                // mask at the same index.
                mParams["IPAddress"] = new string[] { ipAddress };
                mParams["SubnetMask"] = new string[] { subnetMask };
                ManagementBaseObject outParams = _mo.InvokeMethod("EnableStatic", mParams, null);
                UInt32 ret = (UInt32)outParams["returnValue"];
                if (ret == 0)
                {
                    return true;
                }
                loggers.loger.Instance.Error("SetStaticIp error: " + ret);

                return false;
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error("SetStaticIp ManagementObject error: " + e.Message);

                return false;
            }
        }

        public bool SetGateway(string gateway)
        {
            if (string.IsNullOrEmpty(gateway))
            {
                return false;
            }

            try
            {
                ManagementBaseObject mParams = _mo.GetMethodParameters("SetGateways");
                mParams["DefaultIPGateway"] = new string[] { gateway };
                // The cost array pairs index for index with the gateway array, so the one gateway
                // gets metric 1.
                mParams["GatewayCostMetric"] = new int[] { 1 };

                ManagementBaseObject outParams = _mo.InvokeMethod("SetGateways", mParams, null);
                UInt32 ret = (UInt32)outParams["returnValue"];
                if (ret == 0)
                {
                    return true;
                }
                loggers.loger.Instance.Error("SetGateway error: " + ret);

                return false;
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error("SetStaticIp ManagementObject error: " + e.Message);

                return false;
            }
        }

        public bool SetStaticIP(string ipAddress, string subnetMask = "255.255.255.0", string gateway = null)
        {
            try
            {
                if (!SetStaticIp(ipAddress, subnetMask))
                {
                    return false;
                }

                // Only null skips the gateway. An empty string still calls SetGateway, which
                // returns false, so the whole call reports failure after the address was already
                // applied.
                if (gateway != null)
                {
                    return SetGateway(gateway);
                }
                return true;
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error("SetIP error: " + e.Message);
                return false;
            }
        }

        public bool SetDns(string dnsServers)
        {
            try
            {
                ManagementBaseObject mParams = _mo.GetMethodParameters("SetDNSServerSearchOrder");
                mParams["DNSServerSearchOrder"] = dnsServers.Split(',');
                ManagementBaseObject outParams = _mo.InvokeMethod("SetDNSServerSearchOrder", mParams, null);
                UInt32 ret = (UInt32)outParams["returnValue"];
                if (ret == 0)
                {
                    return true;
                }
                loggers.loger.Instance.Error("SetDns error: " + ret);

                return false;
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error("SetDns error: " + e.Message);

                return false;
            }
        }

        public bool SetDhcp()
        {
            UInt32 ret = 0;
            try
            {

                // This overload passes no arguments and returns the WMI method's return value
                // directly, which is cast to UInt32 rather than read from an out-parameter object.
                ret = (UInt32)_mo.InvokeMethod("EnableDHCP", null);
                if (ret == 0)
                {
                    return true;
                }
                loggers.loger.Instance.Error("EnableDHCP error: " + ret);
                return false;
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error("SetDns error : " + e.Message);
                return false;
            }
        }
    } 
}
