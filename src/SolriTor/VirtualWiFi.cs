/*
 * Helpers for the virtual Wi-Fi adapter. They report its state and cache its GUID. They assign it
 * a static address through IpManager and check, with retries, that the address appears among the
 * IPv4 unicast addresses read from the IP Helper API.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using System.Management;
using System.Collections.Generic;

namespace SolriTor
{
    public static class VirtualWiFi
    {
        /// <summary>
        /// Cached adapter GUID. While it is Empty, GetVirtualAdapterId queries again on every call;
        /// once a real GUID is stored, it is never refreshed.
        /// </summary>
        public static Guid hot_spot_id = Guid.Empty;

        private static DEVICE_STATUS GetVirtualWifiStatus(out string guid)
        {
            ManagementObject mo = NetworkDeviceTool.GetVirtualWifiMo();
            guid = "";
            if (mo == null)
            {

                loggers.loger.Instance.Debug("not found virtual wifi");
                return DEVICE_STATUS.UNKNOWN;
            }
            // guid is filled before the state check, so a disabled adapter still reports its GUID.
            // It stays empty only when no adapter is found.
            guid = (string)mo["GUID"];
            uint err = (uint)mo["ConfigManagerErrorCode"];
            if (err != 0)
            {
                loggers.loger.Instance.Debug("find virtual wifi disabled");
                return DEVICE_STATUS.DISABLED;
            }
            loggers.loger.Instance.Debug("find virtual wifi enabled");
            return DEVICE_STATUS.ENABLED;
        }

        public static Guid GetVirtualAdapterId()
        {
            if (hot_spot_id == Guid.Empty)
            {
                hot_spot_id = NetworkDeviceTool.GetVirtualWifiAdapterId();
            }
            return hot_spot_id;
        }

        private static bool GetRalteroIpSuccessByHlp(NetworkInterface ni, string ipAddr)
        {
            try
            {
                string interfaceName = ni.Name;

                System.Collections.Generic.IList<IpHlpApi.IP_ADAPTER_ADDRESSES> rAdapterAddresses =
                    IpHlpApi.GetIPAdapters(IpHlpApi.FAMILY.AF_INET);
                IpHlpApi.IP_ADAPTER_ADDRESSES rAdapterAddress = new IpHlpApi.IP_ADAPTER_ADDRESSES();
                for (int i = 0; i < rAdapterAddresses.Count; i++)
                {
                    // Matches by friendly name equal to NetworkInterface.Name. If several match,
                    // the last one wins; if none match, the empty default entry is passed on.
                    if (interfaceName == rAdapterAddresses[i].FriendlyName)
                    {
                        rAdapterAddress = rAdapterAddresses[i];
                    }
                }
                IList<IPAddress> aip = IpHlpApi.GetUnicastIPAddresses(rAdapterAddress);

                foreach (IPAddress unicast in aip)
                {
                    string addr = unicast.ToString();
                    if (addr == ipAddr)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception err)
            {
                loggers.loger.Instance.Error("GetRalteroIpSuccessByHlp error: " + err.Message + " " + err.StackTrace);
                return false;
            }
        }

        public static bool GetRalteroIpSuccessByHlpEx(NetworkInterface nwFace, string ipAddr)
        {
            // Up to three checks, with a 1.5-second sleep after each failure including the last. A
            // complete miss therefore spends about 4.5 seconds sleeping.
            int retry = 3;
            bool bSuccess = false;
            while (retry > 0)
            {
                if (GetRalteroIpSuccessByHlp(nwFace, ipAddr))
                {

                    bSuccess = true;
                    break;
                }
                retry--;
                Thread.Sleep(1500);
                loggers.loger.Instance.Error("check result of GetRalteroIpSuccessByHlp(). retrying..." + retry);
            }
            return bSuccess;
        }

        public static bool SetStaticIP(NetworkInterface nwFace, string ip)
        {
            // On Windows, NetworkInterface.Id is the adapter GUID string, which IpManager.Create
            // parses to find the WMI configuration.
            IpManager im = IpManager.Create(nwFace.Id);
            if (im == null)
            {
                return false;
            }
            //使用静态IP
            return im.SetStaticIP(ip);
        }
    }
}
