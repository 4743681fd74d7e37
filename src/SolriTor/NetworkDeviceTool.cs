/*
 * Finds and switches network adapters on and off. Win32_NetworkAdapter instances from WMI are
 * scanned by match predicates that take an adapter and one untyped key, and return either the
 * first match or all matches. Enabling and disabling run a bundled devcon executable chosen by
 * processor address width, then pause one second and query again to confirm the new state. A
 * device counts as enabled when its ConfigManagerErrorCode is 0. ScriptTool runs external programs
 * and collects their standard output and exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using NativeWifi;
using System.IO;
using System.Net.NetworkInformation;
using loggers;

namespace SolriTor
{
    public class GuidWrapper
    {
        /// <summary>
        /// Never throws. Null or malformed text becomes Guid.Empty, so callers must treat Empty as
        /// not found.
        /// </summary>
        public static Guid Parse(string s)
        {
            if (s == null)
            {
                return Guid.Empty;
            }
            try
            {
                return new Guid(s);
            }
            catch
            {
                return Guid.Empty;
            }
        }
    }

    public class NetworkDeviceTool
    {
        /// <summary>
        /// Predicate shape shared by the lookups below. x carries a key, such as a PNP ID substring
        /// or a GUID string, or is null when the predicate needs none.
        /// </summary>
        delegate bool MatchDelegate(ManagementObject o, object x);

        private static string Distinguish64or32System()
        {
            try
            {
                String addressWidth = string.Empty;
                ConnectionOptions mConnOption = new ConnectionOptions();
                ManagementScope mMs = new ManagementScope(@"\\localhost", mConnOption);
                ObjectQuery mQuery = new ObjectQuery("select AddressWidth from Win32_Processor");     //针对处理器的管理对象  
                ManagementObjectSearcher mSearcher = new ManagementObjectSearcher(mMs, mQuery);
                ManagementObjectCollection mObjectCollection = mSearcher.Get();
                // When several processors are listed, the value from the last one is kept. An
                // empty string means the query failed or found none.
                foreach (ManagementObject mObject in mObjectCollection)
                {
                    addressWidth = mObject["AddressWidth"].ToString();                         //取得本机为32位系统\64位系统  
                }
                return addressWidth;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return String.Empty;
            }
        }

        public static bool RunDevcon(string arg, out string output)
        {
            output = "";
            int ret = 0;

            String execBin = "devcon_win7_x64_r.exe";
            String addressWidth = Distinguish64or32System();
            // Only an exact "32" selects the x86 build. "64", an empty result from a failed query,
            // or anything else keeps the x64 one.
            if (addressWidth == "32")
            {
                execBin = "devcon_win7_x86_r.exe";
            }

            string path = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            int p = path.LastIndexOf("\\");
            // p + 1 keeps the trailing backslash, so the binary name is appended straight after
            // it. For example, C:\app\host.exe becomes C:\app\ followed by the devcon file name.
            path = path.Substring(0, p + 1);
            path += execBin;
            loger.Instance.Debug("run cmd " + path + " " + arg);

            // Only exit code 0 counts as success; the output is handed back to the caller either
            // way.
            ret = ScriptTool.RunExe(path, arg, out output);
            if (ret == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private static ManagementObject GetDeviceManagementObject(MatchDelegate match, object x)
        {
            try
            {
                ManagementClass networkAdapter = 
                    new ManagementClass("Win32_NetworkAdapter");
                ManagementObjectCollection col = networkAdapter.GetInstances();
                foreach (ManagementObject mo in col)
                {
                    if (match(mo, x))
                    {
                        // Returns at the first match in WMI enumeration order. When several
                        // adapters match, which one comes back is not controlled here.
                        return mo;
                    }
                }
            }
            catch (Exception e)
            {
                loger.Instance.Error("GetDeviceManagementObject(MatchDelegate,object): " + e.ToString());
                return null;
            }
            return null;
        }

        private static List<ManagementObject> GetDeviceManagementObjects(
            MatchDelegate match, object x)
        {
            List<ManagementObject> ret = new List<ManagementObject>();
            try
            {
                ManagementClass networkAdapter = new ManagementClass("Win32_NetworkAdapter");
                ManagementObjectCollection col = networkAdapter.GetInstances();
                foreach (ManagementObject mo in col)
                {
                    if (match(mo, x))
                    {
                        ret.Add(mo);
                    }
                }
            }
            catch (Exception e)
            {
                loger.Instance.Error("GetDeviceManagementObjects(MatchDelegate,object): " + e.ToString());
                // Partial results are cleared, so a failed scan yields an empty list rather than
                // some of the matches.
                ret.Clear();
            }

            ret.TrimExcess();

            return ret;
        }
        private static bool MatchPNPDeviceID(ManagementObject mo, object x)
        {
            String pnpId = PNPDeviceID(mo);
            String key = (String)x;
            if (pnpId == null)
            {
                return false;
            }
            // Case-sensitive substring test, so one key can match several IDs. Enable and Disable
            // call it with a full PNP ID.
            return pnpId.Contains(key);
        }

        private static bool MatchGuid(ManagementObject mo, object x)
        {
            string moGuid = (string)mo["GUID"];
            string key = (string)x;
            if (moGuid == null)
            {
                return false;
            }
            try
            {
                // Both sides are parsed, so braces or letter case do not matter. If either fails
                // to parse, the result is no match.
                Guid moG = new Guid(moGuid);
                Guid key1 = new Guid(key);
                return moG.Equals(key1);
            }
            catch
            {
                return false;
            }
        }

        private static bool MatchDisabledPhysicalWifi(ManagementObject mo, object x)
        {
            try
            {
                // Matches any physical adapter that is not enabled; wireless is not checked here.
                // A missing or non-boolean PhysicalAdapter value throws on the cast and counts as
                // no match.
                bool isPhysical = (bool)mo["PhysicalAdapter"];
                if (DeviceEnabled(mo))
                    return false;
                if (!isPhysical)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool MatchPhysicalAdapter(ManagementObject mo, object x)
        {
            try
            {
                bool isPhysical = (bool)mo["PhysicalAdapter"];
                if (!isPhysical)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool DeviceEnabled(ManagementObject mo)
        {
            // Any nonzero Configuration Manager code is treated as disabled, whatever the specific
            // problem code.
            uint err = (uint)mo["ConfigManagerErrorCode"];
            if (err != 0)
            {
                return false;
            }
            return true;
        }

        private static string PNPDeviceID(ManagementObject mo)
        {
            return (string)mo["PNPDeviceID"];
        }

        private static string GUID(ManagementObject mo)
        {
            return (string)mo["GUID"];
        }

        private static void EnableDevice(string pnpId)
        {
            string output = "";
            // The @ prefix makes devcon treat the argument as a device instance ID. The ID is
            // quoted because such IDs contain characters like & and backslashes. The exit code is
            // ignored; Enable judges success by querying again.
            RunDevcon(" enable @\"" + pnpId + "\"", out output);
            loger.Instance.Info(output);
            // The pause gives the device time to change state before Enable reads it again.
            Thread.Sleep(1000);
        }

        private static void DisableDevice(string pnpId)
        {
            string output = "";
            RunDevcon(" disable @\"" + pnpId + "\"", out output);
            loger.Instance.Info(output);

            Thread.Sleep(1000);
        }

        private static bool Enable(ManagementObject mo)
        {
            if (mo == null)
            {
                return false;
            }
            // An adapter that is already enabled is reported as success without running devcon.
            if (DeviceEnabled(mo))
            {
                return true;
            }
            String pnpDeviceId = PNPDeviceID(mo);
            EnableDevice(pnpDeviceId);

            //reload mo.
            mo = GetDeviceManagementObject(MatchPNPDeviceID, PNPDeviceID(mo));
            if (mo == null)
            {
                return false;
            }
            return DeviceEnabled(mo);
        }

        private static bool Disable(ManagementObject mo)
        {
            if (mo == null)
            {
                return false;
            }
            if (!DeviceEnabled(mo))
            {
                return true;
            }
            String pnpDeviceId = PNPDeviceID(mo);
            DisableDevice(pnpDeviceId);
            //reload mo.
            mo = GetDeviceManagementObject(MatchPNPDeviceID, PNPDeviceID(mo));
            if (mo == null)
            {
                return false;
            }
            // Success means the adapter, fetched again, now has a nonzero error code.
            return !DeviceEnabled(mo);
        }

        public static bool Enable(Guid id)
        {
            // The GUID is passed as text and parsed again by MatchGuid. No adapter with that GUID
            // gives null, and so false.
            ManagementObject mo = GetDeviceManagementObject(MatchGuid, id.ToString());
            return Enable(mo);
        }

        public static bool Disable(Guid id)
        {
            ManagementObject mo = GetDeviceManagementObject(MatchGuid, id.ToString());
            return Disable(mo);
        }

        private static bool MatchVirtualWifi(ManagementObject mo, object x)
        {
            String pnpId = PNPDeviceID(mo);

            // The second key already covers any ID that contains the first. IDs containing
            // VWIFIMP_WFD are rejected for either key.
            String[] keys = { "VWIFIMP_SAP", "VWIFIMP" };
            if (pnpId == null)
            {
                return false;
            }
            foreach (String k in keys)
            {
                if (pnpId.Contains(k)&&!pnpId.Contains("VWIFIMP_WFD"))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool EnableVirtualWifi()
        {
            ManagementObject mo = GetDeviceManagementObject(MatchVirtualWifi, null);
            // Acts on the first matching adapter only. When none is found the result is false and
            // Enable is not called.
            return mo != null && Enable(mo);
        }

        public static bool DisableVirtualWifi()
        {
            ManagementObject mo = GetDeviceManagementObject(MatchVirtualWifi, null);
            return mo != null && Disable(mo);
        }

        public static bool EnablePhysicalWifi()
        {
            List<ManagementObject> disabled =
                GetDeviceManagementObjects(MatchDisabledPhysicalWifi, null);

            // Individual Enable results are ignored. Success is judged afterwards only by whether
            // the native Wi-Fi client reports at least one interface.
            foreach (ManagementObject o in disabled)
            {
                Enable(o);
            }
            WlanClient wlanClient = new WlanClient();
            return wlanClient.Interfaces.Length > 0;
        }

        public static bool DisablePhysicalWifi()
        {
            WlanClient wlanClient = new WlanClient();
            // Each wireless interface is disabled by its GUID through the Win32_NetworkAdapter
            // lookup.
            foreach (WlanClient.WlanInterface wlanInterface in wlanClient.Interfaces)
            {
                Disable(wlanInterface.InterfaceGuid);
            }
            // Interfaces is read again after the loop, and success means none are reported.
            return wlanClient.Interfaces.Length < 1;
        }

        public static ManagementObject GetVirtualWifiMo()
        {
            return GetDeviceManagementObject(MatchVirtualWifi, null);
        }

        public static Guid GetVirtualWifiAdapterId()
        {
            ManagementObject mo = GetDeviceManagementObject(MatchVirtualWifi, null);
            if (mo != null)
            {
                String g = (String)mo["GUID"];
                return GuidWrapper.Parse(g);
            }
            // Equal to Guid.Empty and returned when no virtual adapter is found. A malformed GUID
            // also gives Empty through GuidWrapper.
            return new Guid();
        }

        /*
     * when user use hot spot, default gateway will be the virtual one.
     * it cannot link with Internet, need Internet connected adapter id.
     * 
     * this function return all physical hard wire, even them are not connected, or pluged off.
     */
        public static List<Guid> GetPhysicalAdapterIds()
        {
            List<ManagementObject> physicalAdapters = GetDeviceManagementObjects(
                MatchPhysicalAdapter, null);
            List<Guid> ret = new List<Guid>();
            string g = "";
            foreach (ManagementObject o in physicalAdapters)
            {
                g = (string)o["GUID"];
                // An adapter with a missing or malformed GUID adds Guid.Empty instead of being
                // skipped. The list therefore has one entry per physical adapter found.
                ret.Add(GuidWrapper.Parse(g));
            }
            ret.TrimExcess();
            return ret;
        }
    }

    class ScriptTool
    {

        /// <summary>
        /// Timeout in milliseconds for the first wait in RunExe. With 0, that call returns at once
        /// without blocking.
        /// </summary>
        public const int WAIT_FOR_EXIT = 0;
        /// <summary>
        /// 65535, returned when the process cannot be started or any step throws. RunCmd treats it,
        /// like any nonzero code, as failure.
        /// </summary>
        public const int CRASH_EXIT_CODE = 0xffff;

        /// <summary>
        /// 获得来自cmd命令行的sys代码页执行结果
        /// </summary>
        /// <param name="exeFileName">cmd exe app名称</param>
        /// <param name="args">参数列表,不需要包括cmd</param>
        /// <param name="output">输出结果, output 是通过cmd 的stdout获得的</param>
        /// <returns>返回进程的exit code</returns>
        public static int RunExe(string exeFileName, string args, out string output)
        {
            output = "";
            int retCode = CRASH_EXIT_CODE;
            loggers.loger.Instance.Info(String.Format("Execute {0} : {1}", exeFileName, args));
            var psi = new ProcessStartInfo
            {
                #region 参数设定

                FileName = exeFileName,
                Arguments = args,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                UseShellExecute = false,

                #endregion
            };

            try
            {
                var p = Process.Start(psi);
                var sout = new StreamReader(p.StandardOutput.BaseStream,
                    System.Text.Encoding.Default);
                if (p != null)
                {
                    p.WaitForExit(WAIT_FOR_EXIT);
                    // Stdout is read to the end before the blocking wait. A child that fills the
                    // pipe buffer therefore cannot stall while this side waits for it to exit.
                    output = sout.ReadToEnd();
                    // Blocks until the process has exited, so ExitCode can be read.
                    p.WaitForExit();
                    retCode = p.ExitCode;
                    sout.Close();
                    p.Close();
                }
            }
            catch (Exception err)
            {
                loger.Instance.Info(String.Format("Execute {0} : {1}", exeFileName, args));
                loger.Instance.Error("Execute Failed;" + err.ToString());
                retCode = CRASH_EXIT_CODE;
            }
            return retCode;
        }

        public static int RunExe(string exeFileName, string args)
        {
            String output = "";
            // Discards the captured output and returns only the exit code.
            return RunExe(exeFileName, args, out output);
        }

        public static bool RunCmd(string exeFileName, string args)
        {
            // True only for exit code 0; the sentinel and any real error code give false.
            return RunExe(exeFileName, args) == 0;
        }
    }
}
