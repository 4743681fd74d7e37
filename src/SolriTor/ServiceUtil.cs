/*
 * Starts and stops the machine's Wi-Fi hotspot and keeps the hotspot adapter configured.
 * StartHostednetwork makes sure WMI is running, enables the virtual Wi-Fi adapter, restarts the
 * hosted network through RalteroSoftAp.WlanController and starts the DHCP service. On Windows 10
 * or later it falls back to a WiFiDirectLegacyAP.exe child process when the hosted network fails.
 * The static hostNetworkInfo holds the SSID, BSSID, adapter name and adapter id, which
 * SetStaticIP, IsVirtualWifi, the timer tick and StopHostednetwork read later. A 500 ms timer
 * re-applies CmdServer.HOTSPOT_IP to the hotspot adapter until the address stays in place. Other
 * helpers run netsh, query and start Windows services, choose an uplink adapter and edit adapter
 * power settings in the registry.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Win32;
using NativeWifi;
using System.Net;
using System.Timers;
using System.ServiceProcess;
using System.Management;

namespace SolriTor
{
    public static class ServiceUtil
    {
        /// <summary>
        /// Created in the static constructor. It stays null if that constructor throws before or
        /// while creating it, which is why SetWlanIntf and IsRealWifiAdapter check it first.
        /// </summary>
        private static WlanClient wlanClient = null;

        /// <summary>
        /// Network adapter class key under HKLM. EnableShutdownPower appends a four-digit device
        /// instance number to it to reach one adapter's settings subkey.
        /// </summary>
        const string REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\";

        /// <summary>
        /// State shared by the whole class. StartHostednetwork fills it, StopHostednetwork clears
        /// Name, Mac and PubNet, and the timer tick looks the adapter up by its Name.
        /// </summary>
        public static HostednetworkInfo hostNetworkInfo = new HostednetworkInfo();

        static System.Timers.Timer checkIpTimer;
        static readonly int interval = 500;
        /// <summary>
        /// Countdown of timer ticks, lowered by one on each tick. At 500 ms per tick, 200 ticks
        /// make the 100 seconds noted beside it, and the counter is set back to 200 whenever the
        /// timer stops.
        /// </summary>
        static int checkTime = 200;//100s  Ip  

        static ServiceUtil()
        {
            try
            {
                // The timer is created enabled with AutoReset, so ticks start as soon as the class
                // is first used, not only after StartHostednetwork calls Start.
                checkIpTimer = new System.Timers.Timer();
                checkIpTimer.Interval = interval;
                checkIpTimer.AutoReset = true;
                checkIpTimer.Enabled = true;
                checkIpTimer.Elapsed += new ElapsedEventHandler((obj, arg) =>
                {
                    checkIpTask();
                });
                wlanClient = new WlanClient();
            }
            catch (System.Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
            }

        }


        /// <summary>
        /// Runs on a thread-pool thread for each tick. When the adapter named in hostNetworkInfo
        /// lacks HOTSPOT_IP, the address is applied again and ticking goes on. Once the address is
        /// present, ticking continues until checkTime has reached zero or below, and then the timer
        /// stops. Example: starting from 200 with the address already set, the counter hits 0 on
        /// the 200th tick, about 100 s later, and the timer stops.
        /// </summary>
        static void checkIpTask()
        {
            // The decrement comes before every other check, so ticks on which no adapter is found
            // still use up the countdown.
            Interlocked.Decrement(ref checkTime);

            if (hostNetworkInfo == null)
            {
                return;
            }
            // The adapter is looked up by friendly name on each tick. If no adapter has that name,
            // ni is null and the tick does nothing else.
            NetworkInterface ni = getNiByName(hostNetworkInfo.Name);
            if (ni != null)
            {
                if (!GetRalteroIpSuccessByHlp(ni, CmdServer.HOTSPOT_IP))
                {
                    SetStaticIP(CmdServer.HOTSPOT_IP, hostNetworkInfo.Name, true);
                }
                else
                {
                    if (checkTime > 0)
                    {
                        checkIpTimer.AutoReset = true;
                    }
                    else
                    {
                        // Turning off AutoReset and calling Stop together end the ticks.
                        // StartHostednetwork calls Start again to resume them.
                        checkIpTimer.AutoReset = false;
                        Interlocked.Exchange(ref checkTime, 200);
                        checkIpTimer.Stop();
                    }
                }
            }
        }

        private static bool IsAvailableVirtualWifi(NetworkInterface face)
        {
            // Matches the interface to a WMI Win32_NetworkAdapter instance by comparing
            // NetworkInterface.Id with the GUID property. Returns true only when that adapter has
            // NetEnabled set, and false when it is disabled or no instance matches.
            ManagementClass networkmc = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection networks = networkmc.GetInstances();
            foreach (ManagementObject network in networks)
            {
                string G = (string)network["GUID"];
                if (face.Id == G)
                {
                    bool isNetEnabled = (bool)network["NetEnabled"];
                    if (isNetEnabled)
                    {
                        return true;
                    }
                    else
                    {
                        loggers.loger.Instance.Info("can not use this virtual wifi");
                    }
                }
            }
            return false;
        }

        /*
         * return 
         * 0 = device is working.
         * 1 = device is disabled
         * 2 = can not found the device
         */
        private static int GetVirtualWifiStatus(out ManagementObject net)
        {
            // Takes the first WMI adapter whose upper-cased PNPDeviceID contains VWIFIMP_SAP, or
            // contains VWIFIMP without VWIFIMP_WFD. Any nonzero ConfigManagerErrorCode counts as
            // disabled. net receives the matching instance, or null when none matches.
            ManagementClass networkmc = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection networks = networkmc.GetInstances();
            foreach (ManagementObject network in networks)
            {
                bool flag = (bool)network["PhysicalAdapter"];
                string id = (string)network["PNPDeviceID"];
                if (id != null) 
                {
                    id = id.ToUpper();
                    loggers.loger.Instance.Debug("pnpId: " + id);
                    if (id.Contains("VWIFIMP_SAP") || (id.Contains("VWIFIMP") && !id.Contains("VWIFIMP_WFD")))
                    {
                        net = network;
                        uint code = (uint)network["ConfigManagerErrorCode"];
                        if (code != 0)
                        {
                            loggers.loger.Instance.Debug("find virtual wifi disabled");
                            return 1;
                        }
                        else
                        {
                            loggers.loger.Instance.Debug("find virtual wifi enabled");
                            return 0;
                        }
                    }
                }
            }
            loggers.loger.Instance.Debug("not found virtual wifi");
            net = null;
            return 2;
        }

        private static void RunCmd(String exec, String arg)
        {
            // The child is resolved in the same directory as the running executable: the module
            // path is cut after its last backslash and exec is appended. Example: ...\svc.exe with
            // exec X.exe gives ...\X.exe. The call waits up to 10 s for the child to exit and
            // returns either way, without killing it.
            string childName = Process.GetCurrentProcess().MainModule.FileName;
            int index = childName.LastIndexOf(@"\");
            childName = childName.Substring(0, index + 1);
            childName += exec;
            loggers.loger.Instance.Debug("run cmd " + childName + " " + arg);
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = childName,
                Arguments = arg,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process process = Process.Start(psi);
            if (process != null)
            {
                process.WaitForExit(10000);
            }
            loggers.loger.Instance.Info("Execute: end");
        }

        private static void EnableWifiDirect(String ssid, String pass)
        {
            // Builds the argument string start, then the quoted SSID, then the quoted key, and
            // hands it to RunCmd. RunCmd works out the executable path again on its own, so the
            // path built here only feeds the log line.
            string exec = "WiFiDirectLegacyAP.exe";
            string childName = Process.GetCurrentProcess().MainModule.FileName;
            int index = childName.LastIndexOf(@"\");
            childName = childName.Substring(0, index + 1);
            childName += exec;
            String arg = "start " + QuoteArgument(ssid) + " " + QuoteArgument(pass);
            loggers.loger.Instance.Debug("run cmd " + childName + " " + arg);
            ServiceUtil.RunCmd(exec, arg);
        }

        /// <summary>
        /// Quotes one value for the Windows command-line parser. A run of backslashes stays as it
        /// is unless a quote follows it. Before a quote the run is doubled and one more backslash
        /// escapes the quote, and a trailing run is doubled before the closing quote. Example: a\"b
        /// gives "a\\\"b", and c\ gives "c\\". Null or empty input returns an empty string without
        /// quotes.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? "";
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public static void DisableWifiDirect()
        {
            String exec = "WiFiDirectLegacyAP";
            // Process names have no .exe suffix, so this finds the helper launched by
            // EnableWifiDirect. Every running copy is killed.
            Process[] pro = Process.GetProcessesByName(exec);
            if (pro.Length >= 1)
            {
                foreach (Process p in pro)
                {
                    p.Kill();
                }
            }
        }
        private static void EnableVirtualWifi()
        {
            // Makes up to five passes with no delay between them. A pass returns as soon as the
            // adapter reports working. When the adapter is disabled, the pass runs devcon enable
            // on devices matching *VWIFIMP* and the next pass checks the result. When no adapter
            // is found, the pass does nothing.
            int retry = 5;
            while (retry > 0)
            {
                retry--;
                loggers.loger.Instance.Debug("try enable virtual wifi " + retry);
                ManagementObject network;
                int rc = ServiceUtil.GetVirtualWifiStatus(out network);
                if (rc == 0)
                {
                    return;
                }
                else if (rc == 1)
                {
                    string output = null;
                    string cmd = " enable \"*VWIFIMP*\"";
                    NetworkDeviceTool.RunDevcon(cmd, out output);
                    loggers.loger.Instance.Debug(output);
                }
                else if (rc != 2)
                {
                    loggers.loger.Instance.Debug("unknown return value");
                }
            }
        }

        public static bool IsServiceRunning(string serviceName)
        {
            // Only the Running state gives true. Any other state, or an exception such as the one
            // raised for an unknown service name when Status is read, gives false.
            try
            {
                ServiceController srv = new ServiceController(serviceName);
                if (srv != null)
                {
                    if (srv.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool StartService(string serviceName)
        {
            try
            {
                // A stopped service is started and a paused one is continued, each followed by a
                // wait of up to 30 s for Running. Any other state, such as already running or
                // pending, returns true without action. A wait that times out throws, and that
                // also ends in false.
                ServiceController sc = new ServiceController(serviceName);
                if (sc == null)
                {
                    return false;
                }
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    loggers.loger.Instance.Error("ServiceControllerStatus.Stopped,start");
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                }
                else if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Paused)
                {
                    loggers.loger.Instance.Error("ServiceControllerStatus.Stopped,continue");
                    sc.Continue();
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                }
                return true;
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error("StartService error: " + e.ToString());
                return false;
            }
        }
        public enum ServiceCustomCommand
        {
            //自定义命令值，只能是128-255范围的数值
            //停止超时的工作线程
            StopWorker = 128,
            //重新开始工作线程
            RestartWorker = 129,
            //检查工作线程是否运行
            CheckWorker = 130
        }
        public static bool StartHostednetwork(string ssid, string pass, out int errCode)
        {
            // errCode stays -1 unless the hosted network call runs, and 0 means started. The steps
            // run in order: make sure WMI (Winmgmt) is running, because the adapter checks below
            // query WMI; enable the virtual adapter; stop any hosted network; start DHCP; start
            // the hosted network. The finally block stops DHCP whenever the call is about to
            // report failure.
            bool isConnectSuccess = false;
            bool isWifiDirect = false;
            errCode = -1;
            // The SSID is stored before any step runs, so it stays recorded even when the start
            // fails.
            hostNetworkInfo.Ssid = ssid;
            try
            {
                if (!ServiceUtil.IsServiceRunning("Winmgmt"))
                {
                    loggers.loger.Instance.Error("start hotspot 0== start wmi service");
                    ServiceUtil.StartService("Winmgmt");
                }
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error("start winmgmt error:" + e.Message);
            }
            try
            {
                /**
                 * enable virtual wifi until the check success.
                 * 
                 * fixing the issue that the virtual wifi disabled after winsocket 
                 * component is repair by third party 360 or tencent manager.
                 */
                loggers.loger.Instance.Error("start hotspot 1==enable virtual wifi");
                ServiceUtil.EnableVirtualWifi();
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error("enable virtual wifi error:" + e.Message);
            }

            loggers.loger.Instance.Error("start hotspot 2==stop ,don't care the result of stop");
            // This call is outside every try block, so an exception from it reaches the caller,
            // and the finally block that stops DHCP does not run.
            RalteroSoftAp.WlanController.Instance().StopHostedNetwork();

            try
            {
                loggers.loger.Instance.Error("start hotspot 3==StartDHCPService");
                StartDHCPService();

                loggers.loger.Instance.Error("start hotspot 4==StartHostedNetwork");
                errCode = RalteroSoftAp.WlanController.Instance().StartHostedNetwork(ssid, pass);

                if (errCode == 0)
                {
                    isConnectSuccess = true;

                    // On success the reported BSSID becomes hostNetworkInfo.Mac, and the adapter
                    // whose Id parses to the reported device GUID supplies Name and hot_spot_id.
                    // Without a BSSID these fields keep their earlier values.
                    RalteroSoftAp.WlanStatus ws = RalteroSoftAp.WlanController.Instance().QueryStatus();
                    loggers.loger.Instance.Info("hotspot bssid=" + ws.BSSID + " : " + ws.deviceGuid);

                    if (ws.BSSID != null && ws.BSSID != "")
                    {
                        hostNetworkInfo.Mac = ws.BSSID;
                        NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
                        foreach (NetworkInterface ni in nis)
                        {
                            // new Guid throws for an Id that is not a GUID. The outer catch then
                            // turns the whole call into failure and DHCP is stopped.
                            if (ws.deviceGuid.Equals(new Guid(ni.Id)))
                            {
                                hostNetworkInfo.Name = ni.Name;
                                hostNetworkInfo.hot_spot_id = ni.Id;
                                loggers.loger.Instance.Debug("HostedInfo.name:" + hostNetworkInfo.Name + " : "+hostNetworkInfo.hot_spot_id);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    /*Windows10 not support Hosted Network
                    * start WifiDerict AP
                    */
                    int majorVersion = Environment.OSVersion.Version.Major;
                    loggers.loger.Instance.Error("majorVersion:" + majorVersion);
                    if (majorVersion >= 10)
                    {
                        try
                        {
                            loggers.loger.Instance.Error("start wifiDirect ap");
                            // Success is set before the helper is launched. Only an exception
                            // thrown while launching clears it; the helper's own exit code is not
                            // examined.
                            isWifiDirect = true;
                            isConnectSuccess = true;

                            /*
                             * use real name when output hosted string
                             */
                            hostNetworkInfo.IsWifiDirectAp = true;
                            loggers.loger.Instance.Error("start wifiDirect ap,hostNetworkInfo.IsWifiDirectAp-co:" + hostNetworkInfo.IsWifiDirectAp);
                            hostNetworkInfo.Name = ssid;
                            EnableWifiDirect(ssid, pass);
                            errCode = 0;
                        }
                        catch (System.Exception e)
                        {
                            isConnectSuccess = false;
                            loggers.loger.Instance.Error("start wifiDirect ap error: " + e.Message);
                        }
                    }
                }
                // The static address and the IP-check timer apply only to the hosted network path.
                // SetStaticIP returns false if Name matches no adapter, and its result does not
                // change the return value.
                if (isConnectSuccess && !isWifiDirect)
                {
                    loggers.loger.Instance.Error("start hotspot 5==SetStaticIP");
                    hostNetworkInfo.IsWifiDirectAp = false;
                    SetStaticIP(CmdServer.HOTSPOT_IP, hostNetworkInfo.Name, true);
                    checkIpTimer.Start();
                }
            }
            catch (System.Exception e)
            {
                isConnectSuccess = false;
                loggers.loger.Instance.Error(e.Message + e.StackTrace);
            }
            finally
            {
                if (!isConnectSuccess)
                {
                    StopDHCPService();
                }
            }
            return isConnectSuccess;
        }

        public static bool StopHostednetwork()
        {
            // The helper is killed only when Wi-Fi Direct mode was recorded. The timer is stopped
            // with its counter reset, the adapter recorded in hot_spot_id is disabled, DHCP stops,
            // and Name, Mac and PubNet are cleared. IsWifiDirectAp, hot_spot_id and Ssid keep
            // their values. The result is always true when no exception propagates.
            bool isCloseSuccess = true;
            if (hostNetworkInfo.IsWifiDirectAp)
            {
                ServiceUtil.DisableWifiDirect();
            }

            if (checkIpTimer != null)
            {
                checkIpTimer.Stop();
                Interlocked.Exchange(ref checkTime, 200);
            }

            /*
             * disable the virtual wifi network adapter
             */
            NetworkDeviceTool.Disable(GuidWrapper.Parse(hostNetworkInfo.hot_spot_id));

            StopDHCPService();
            hostNetworkInfo.Name = "";
            hostNetworkInfo.Mac = "";
            hostNetworkInfo.PubNet = "";
            return isCloseSuccess;
        }

        public static bool OpenDHCPPorts()
        {
            // Turns an exception from DhcpService into a logged false, and returns true only when
            // the call completes.
            bool ret = false;
            try
            {
                DhcpService.OpenDHCPPorts();
                ret = true;
            }
            catch (System.Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
            }
            return ret;
        }

        public static bool CloseDHCPPorts()
        {
            bool ret = false;
            try
            {
                DhcpService.CloseDHCPPorts();
                ret = true;
            }
            catch (System.Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
            }
            return ret;
        }

        public static bool OpenDHCPPortsXP()
        {
            // Calls the same DhcpService method as OpenDHCPPorts and handles errors the same way,
            // as does CloseDHCPPortsXP.
            bool ret = false;
            try
            {
                DhcpService.OpenDHCPPorts();
                ret = true;
            }
            catch (System.Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
            }
            return ret;
        }

        public static bool CloseDHCPPortsXP()
        {
            bool ret = false;
            try
            {
                DhcpService.CloseDHCPPorts();
                ret = true;
            }
            catch (System.Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
            }
            return ret;
        }

        /// <summary>
        /// run netsh with args
        /// </summary>
        /// <param name="args"> n args.it must be netsh args</param>
        /// <param name="output">ouput of netsh shell</param>
        /// <returns></returns>
        public static bool RunNetshWithArgs(string args, out string output)
        {
            output = "";
            bool ret = false;
            loggers.loger.Instance.Info(string.Format("Execute: netsh {0}", args));
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = "netsh",
                Arguments = args,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            Process process = Process.Start(psi);
            if (process != null)
            {
                // Output is read asynchronously while the process runs, so a full pipe cannot
                // stall netsh; it is decoded with Encoding.Default. After 10 s the process is
                // killed, and the second WaitForExit makes sure it has ended before ExitCode is
                // read.
                StreamReader sr = new StreamReader(process.StandardOutput.BaseStream, Encoding.Default);
                Task<string> reading = sr.ReadToEndAsync();
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                }
                process.WaitForExit();

                int exitCode = process.ExitCode;
                output = reading.Result;
                sr.Close();
                process.Close();

                // Success means exit code 0. If Process.Start returns null, the result is false
                // and output stays empty.
                ret = exitCode == 0;
            }
            loggers.loger.Instance.Info("Execute: end");
            return ret;
        }

        /// <summary>
        /// run netsh with args
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static bool RunNetshWithArgs(string args)
        {
            // Same as the public overload, but the netsh output is logged as an error whenever the
            // result is false.
            string output;
            bool ret = RunNetshWithArgs(args, out output);
            if (!ret)
            {
                loggers.loger.Instance.Error(output);
            }
            return ret;
        }

        /*
         * convert 00-DC-EE-86-36-C1 to 00DCEE8636C1
         */
        private static string MacAddrToString(byte[] bytes)
        {
            string mac = BitConverter.ToString(bytes);
            mac = mac.Replace("-", "");
            mac = mac.ToUpper();
            return mac;
        }

        public static bool IsVirtualWifi(NetworkInterface face)
        {
            // True only for a wireless adapter whose dash-free MAC equals the stored hotspot
            // BSSID. An empty Mac, as left by StopHostednetwork, always gives false.
            if (face.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
            {
                return false;
            }

            if (hostNetworkInfo.Mac == "")
            {
                return false;
            }

            byte[] rawMac = face.GetPhysicalAddress().GetAddressBytes();
            string mac = MacAddrToString(rawMac);
            loggers.loger.Instance.Debug("check " + face.Name + ", " + mac);
            if (mac == hostNetworkInfo.Mac)
            {
                // Adapters that the WLAN client enumerates count as real radios, so a MAC match on
                // one of them is rejected.
                if (IsRealWifiAdapter(face))
                {
                    //can not be virtual wifi
                    return false;
                }

                loggers.loger.Instance.Info("find virtual wifi " + face.Name + ", " + face.Description);
                return true;
            }

            return false;
        }

        /*
         * type =    Wireless80211,
         *           Ethernet,
         *           Ethernet3Megabit,
         *           FastEthernetFx,
         *           FastEthernetT,
         *           GigabitEthernet,
         *           Ppp,
         *           Tunnel,
         *           Unknown,
         *           Loopback,
         */
        private static NetworkInterface GetPublicNetwork(NetworkInterfaceType type)
        {
            // Returns the first adapter, in enumeration order, that passes every filter: not the
            // hotspot or a virtual Ethernet device, not loopback or tunnel, up, IPv4-capable, not
            // a TAP-Windows adapter, of the requested type (Unknown accepts any), and with at
            // least one gateway. Returns null when none qualifies. Each adapter costs a WMI query
            // inside isVirtualEthernet.
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface face in nics)
            {
                if (IsVirtualWifi(face))
                {
                    continue;
                }
                if (isVirtualEthernet(face))
                {
                    continue;
                }

                if (face.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || face.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                if (face.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                if (!face.Supports(NetworkInterfaceComponent.IPv4))
                {
                    continue;
                }

                if (face.Description.StartsWith("TAP-Windows Adapter"))
                {
                    continue;
                }

                if (face.NetworkInterfaceType == type
                    || NetworkInterfaceType.Unknown == type)
                {
                    IPInterfaceProperties ip = face.GetIPProperties();
                    GatewayIPAddressInformationCollection ips = ip.GatewayAddresses;
                    if (ips != null && ips.Count > 0)
                    {
                        return face;
                    }
                }
            }
            return null;
        }


        public static int AutoRepair()
        {
            // Resets the environment, forgets the public network, and applies the hotspot address
            // to the adapter named in hostNetworkInfo again. Returns 0 whatever those calls
            // produce.
            DiagnosticTool.ResetEnvironment();
            hostNetworkInfo.PubNet = "";
            SetStaticIP(CmdServer.HOTSPOT_IP, hostNetworkInfo.Name, true);
            return 0;
        }

        public static bool InstallUpdate(String path)
        {
            if (!File.Exists(path))
            {
                loggers.loger.Instance.Error("file not exist. " + path);
                return false;
            }

            // Returns true once the file exists and the thread has started. The thread checks
            // every 500 ms until no process named Raltero has a main module path containing
            // Raltero.exe, then launches the file. Errors inside the thread, such as failing to
            // read another process's MainModule, are only logged. The thread is not marked as
            // background, so it keeps the process alive while it waits.
            Thread th = new Thread(new ThreadStart(() =>
            {
                try
                {
                    bool isExistServicePro = false;
                    do
                    {
                        isExistServicePro = false;
                        Process[] pro = Process.GetProcessesByName("Raltero");
                        foreach (Process p in pro)
                        {
                            if (p.MainModule.FileName.Contains("Raltero.exe"))
                            {
                                isExistServicePro = true;
                                break;
                            }
                        }
                        if (isExistServicePro)
                        {
                            Thread.Sleep(500);
                        }
                    } while (isExistServicePro);
                    Process.Start(path);
                }
                catch (Exception e)
                {
                    loggers.loger.Instance.Error(e.Message);
                }
            }));
            th.Start();
            return true;
        }

        private static bool GetRalteroIpSuccessByHlp(NetworkInterface ni, string ipAddr)
        {
            try
            {
                string ifName = ni.Name;
                loggers.loger.Instance.Debug("GetRalteroIpSuccessByHlp() " + ifName + "," + ipAddr);
                // Uses the IPv4 IP Helper adapter list and picks the adapter whose FriendlyName
                // equals ni.Name. If several match, the last one wins. If none matches, the
                // unicast lookup gets the default-valued struct. Any exception gives false.
                var adapters = IpHlpApi.GetIPAdapters(IpHlpApi.FAMILY.AF_INET);
                IpHlpApi.IP_ADAPTER_ADDRESSES addr = default(IpHlpApi.IP_ADAPTER_ADDRESSES);
                for (int i = 0; i < adapters.Count; i++)
                {
                    if (ifName == adapters[i].FriendlyName)
                    {
                        addr = adapters[i];
                    }
                }
                var results = IpHlpApi.GetUnicastIPAddresses(addr);
                foreach (IPAddress ip in results)
                {
                    string ipStr = ip.ToString();
                    if (ipStr == ipAddr)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Debug(e.Message + e.StackTrace);
                return false;
            }
        }

        private static bool GetRalteroIPSuccess(NetworkInterface ni, string ipAddr)
        {
            // Same check as GetRalteroIpSuccessByHlp, but reads the unicast addresses from the
            // .NET NetworkInterface properties, limited to IPv4.
            foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
            {
               
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        string Addr = ip.Address.ToString();
                        if (Addr == ipAddr)
                        { 
                            return true; 
                        }
                    }
              }
            return false;
        }

        private static NetworkInterface getNiByName(string hostedName)
        {
            // Returns the first adapter whose Name matches hostedName exactly, or null when none
            // does, which includes a null hostedName.
            NetworkInterface[] faces = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface ni = null;
            foreach (NetworkInterface face in faces)
            {
                if (hostedName == face.Name)
                {
                    ni = face;
                    break;
                }
            }
            return ni;
        }
        public static bool SetStaticIP(string ip, string hostedName, bool lite)
        {
            loggers.loger.Instance.Debug("SetStaticIP: " + ip + ", " + hostedName);
            bool ret = false;

            NetworkInterface virtualWifi = getNiByName(hostedName);
            if (virtualWifi == null)
            {
                loggers.loger.Instance.Error("not found the adapter: " + hostedName);
                return false;
            }

            bool isAlreadySet = false;
            // When the IPv4 address is already on the adapter, the method returns true without
            // calling IpManager.
            foreach (UnicastIPAddressInformation ip2 in virtualWifi.GetIPProperties().UnicastAddresses)
            {
               if (ip2.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
               {
                    string Addr = ip2.Address.ToString();
                    if (Addr == ip)
                    {
                        isAlreadySet = true;
                        break;
                    }
                }
            }
            if (isAlreadySet)
            {
                loggers.loger.Instance.Info(ip + " is already in virtual interface.");
                return true;
            }

            IpManager ipMgr = IpManager.Create(virtualWifi.Id);
            if (ipMgr == null)
            {
                return false;
            }
            //basic ip setting, lite = true, dual = false

            if (lite)
            {
                ret = ipMgr.SetStaticIP(ip, "255.255.255.0", null);
            }
            else
            { 
                string str = ip;
                int index = str.LastIndexOf(".");
                str = str.Substring(0, index + 1);
                str += "1";
                ret = ipMgr.SetStaticIP(ip, "255.255.255.0", str);
            }
            // After a successful set, the address is polled up to three times, 1.5 s apart, so at
            // most about 4.5 s. The poll never changes ret, which reflects only the IpManager
            // call.
            if (ret)
            {
                int retryNum = 3;
                while (retryNum > 0)
                {
                    if (GetRalteroIpSuccessByHlp(virtualWifi, ip))
                    {
                        break;
                    }
                    else
                    {
                        retryNum--;
                        System.Threading.Thread.Sleep(1500);
                        loggers.loger.Instance.Error("check result of SetStaticIp(). retrying..." + retryNum);
                    }
                }
            }
            return ret;
        }

        public static bool SetDynamicIP(string name)
        {
            // Finds the adapter by exact name, as getNiByName does, then switches it to DHCP
            // through IpManager. Returns false if the adapter or the manager is missing.
            loggers.loger.Instance.Info("SetDynamicIP: " + name);
            NetworkInterface[] faces = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface ni = null;
            foreach (NetworkInterface face in faces)
            {
                if (name == face.Name)
                {
                    ni = face;
                    break;
                }
            }
            if (ni == null)
            {
                loggers.loger.Instance.Error("not found the adapter: " + name);
                return false;
            }

            IpManager ipMgr = IpManager.Create(ni.Id);
            if (ipMgr == null)
            {
                loggers.loger.Instance.Error("Create IpManager error");
                return false;
            }
            // use ip helper api to set dhcp
            return ipMgr.SetDhcp();
        }

        public static bool SetWlanIntf(string name, int op, int val)
        {
            // Op 1 is the only code handled: it sets Autoconf on the named WLAN interface, on when
            // val is positive. An unknown op, an unknown name or a missing WLAN client gives
            // false.
            if (wlanClient != null)
            {
                foreach (WlanClient.WlanInterface face in wlanClient.Interfaces)
                {
                    if (face.InterfaceName == name)
                    {
                        if (op == 1)
                        {
                            face.Autoconf = val > 0;
                            return true;
                        }
                        loggers.loger.Instance.Debug("unknown op code :" + op);
                        return false;
                    }
                }
            }
            return false;
        }

        public static bool StartDHCPService()
        {
            // Each start passes a new default DhcpConfig.
            return DhcpService.StartService(new DhcpConfig());
        }

        public static bool StopDHCPService()
        {
            return DhcpService.StopService();
        }

        public static bool IsRealWifiAdapter(NetworkInterface face)
        {
            // True when the adapter Id, parsed as a GUID, equals the GUID of some interface the
            // WLAN client lists. False when there is no WLAN client or it lists no interfaces.
            if (wlanClient != null && wlanClient.Interfaces.Length > 0)
            {
                foreach (WlanClient.WlanInterface wface in wlanClient.Interfaces)
                {
                    Guid guid = new Guid(face.Id);
                    if (guid.Equals(wface.InterfaceGuid))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /**
         * return the current time by milliseconds
         */
        public static long CurrentTimeMillis()
        {
            // Counts from the Unix epoch in UTC, and the cast drops any fraction of a millisecond.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        public static bool isVirtualEthernet(NetworkInterface face)
        {
            // True when the WMI adapter with the same GUID is marked physical and its upper-cased
            // PNPDeviceID contains NET, SUN_VBOXNETFLTMP, VWIFIMP_SAP or VWIFIMP. Unmatched
            // adapters give false.
            ManagementClass networkmc = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection networks = networkmc.GetInstances();
            foreach (ManagementObject network in networks)
            {
                string G = (string)network["GUID"];
                string id = (string)network["PNPDeviceID"];

                bool isPhy = (bool)network["PhysicalAdapter"];
                if (isPhy && id != null )
                {
                    id = id.ToUpper();
                    if (face.Id == G)
                    {
                        if (id.Contains("NET") ||
                            id.Contains("SUN_VBOXNETFLTMP") ||
                            id.Contains("VWIFIMP_SAP") ||
                            id.Contains("VWIFIMP"))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static void EnableShutdownPower()
        {
            // Handles every physical adapter whose PNPDeviceID contains neither NET nor
            // SUN_VBOXNETFLTMP. When its PnPCapabilities value exists and is not 16, the value is
            // set to 16 and the adapter is disabled and then enabled again. Adapters whose key
            // cannot be opened are skipped.
            string Id = null;
            ManagementClass networkmc = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection networks = networkmc.GetInstances();
            foreach (ManagementObject network in networks)
            {
                bool isPhy = (bool)network["PhysicalAdapter"];
                if (isPhy)
                {
                    string pnpId = (string)network["PNPDeviceID"];
                    if (pnpId != null)
                    {
                        pnpId = pnpId.ToUpper();
                    }
                    if (pnpId != null && !pnpId.Contains("NET") && !(pnpId.Contains("SUN_VBOXNETFLTMP")))
                    {
                        Id = (string)network["DeviceID"];

                        /*
                         * Modify settings of the PnPCapabilities value.
                         */
                        RegistryKey key = null;
                        // DeviceID is padded to four digits to form the subkey name, so 7 becomes
                        // 0007. When IsShutdownPowerDisabled returns false it closes the key
                        // itself; otherwise SetPnpCapabilityRegistry closes it.
                        bool isKeyOpen = OpenRegistryKeyForManagerNic(Id.PadLeft(4, '0'), out key);
                        if (!isKeyOpen)
                        {
                            loggers.loger.Instance.Debug("OpenRegistryKeyForManagerNic failed or not exsist");
                            continue;
                        }
                        if (IsShutdownPowerDisabled(key))
                        {
                            SetPnpCapabilityRegistry(key);
                            //Disable the network adapter.;
                            try
                            {
                                network.InvokeMethod("Disable", null);
                            }
                            catch (System.Exception e)
                            {
                                loggers.loger.Instance.Error(e.Message + e.StackTrace);
                            }
                            //Re-enable the network adapter.
                            try
                            {
                                network.InvokeMethod("Enable", null);
                            }
                            catch (System.Exception e)
                            {
                                loggers.loger.Instance.Error(e.Message + e.StackTrace);
                            }
                           continue;
                        }
                    }
                }
            }
        }

        private static bool OpenRegistryKeyForManagerNic(string deviceId, out RegistryKey key)
        {
            key = null;
            loggers.loger.Instance.Debug("open subkey:" + REGISTRY_PATH + deviceId);

            try
            {
                // Opens the subkey writable under HKLM. An exception, for example from missing
                // rights, or a missing subkey returns false with key left null.
                key = Registry.LocalMachine.OpenSubKey(REGISTRY_PATH + deviceId, true);
            }
            catch 
            {
                return false;
            }
            if (key == null)
            {
                return false;
            }
            return true;
        }

        private static bool IsShutdownPowerDisabled(RegistryKey key)
        {
            //Check to see if the PnPCapabilities value exist.
            string[] valueNames = key.GetValueNames();
            // The value name is matched exactly, including case. Any stored value whose text is
            // not 16 gives true and leaves the key open for the caller.
            string targetKey = null;
            foreach (string valueName in valueNames)
            {
                if (valueName == "PnPCapabilities")
                {
                    targetKey = valueName;
                    break;
                }
            }
            if (targetKey == null)
            {
                loggers.loger.Instance.Debug("PnPCapabilities key doesnot exsist");
                key.Close();
                return false;
            }

            /*
            *Based on the registry value, determine if the network
            *adapter has the "Allow the computer to turn off this device
            * to save power" box checked.
            */
            string value = key.GetValue(targetKey).ToString();
            if (value != "16")
            {
                //"Allow the computer to turn off this device to save power" box checkd
                return true;
            }
            key.Close();
            //"Allow the computer to turn off this device to save power" not checkd
            return false;
        }

        private static bool SetPnpCapabilityRegistry(RegistryKey key)
        {
            try
            {
                // Passing "16" with RegistryValueKind.DWord stores the number 16. The key is
                // closed on both the success and the failure path.
                key.SetValue("PnPCapabilities", "16", RegistryValueKind.DWord);
                key.Close();
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
                key.Close();
                return false;
            }
            return true;
        }
    }
}
