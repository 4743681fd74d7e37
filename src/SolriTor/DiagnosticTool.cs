/*
 * Puts the Wi-Fi hardware into a usable state. InitializeEnvironment enables the physical and then
 * the virtual adapters. ResetEnvironment disables physical Wi-Fi and stops DHCP, then runs that
 * initialization again. IsAdministratorGroup looks for a name in the output of the local
 * administrators listing.
 */
using System;
using System.Net.Sockets;
using System.Management;

namespace SolriTor
{
    public class DiagnosticTool
    {
        static public bool InitializeEnvironment()
        {
            bool ret = true;

            if (!NetworkDeviceTool.EnablePhysicalWifi())
            {
                loggers.loger.Instance.Error("PHYSICAL WIFI ENABLE FAILED");
                ret = false;
            }

            // Runs even when the physical step failed, so both adapters are attempted and each
            // failure is logged.
            if (!NetworkDeviceTool.EnableVirtualWifi())
            {
                loggers.loger.Instance.Error("VIRTUAL WIFI ENABLE FAILED");
                ret = false;
            }
            return ret;
        }

        static public bool ResetEnvironment()
        {
            loggers.loger.Instance.Error("ResetEnvironment.");
            NetworkDeviceTool.DisablePhysicalWifi();
            DhcpService.StopService();
            return InitializeEnvironment();
        }

        //检测用户是否在管理员组里
        static public bool IsAdministratorGroup(String name)
        {
            string output = "";
            int ret = 0;
            ret = ScriptTool.RunExe("net", "localgroup administrators", out output);
            // Any nonzero exit code, including the sentinel ScriptTool returns for a failed
            // launch, reads as not a member.
            if (ret != 0)
            {
                return false;
            }

            try
            {

                // Keeps the text from the last hyphen onward, which drops the header above the
                // dashed separator. If no hyphen appears after index 0, the whole output is
                // searched.
                int lastPos = output.LastIndexOf('-');
                if (lastPos > 0)
                {
                    output = output.Substring(lastPos);
                }

                string[] names = output.Split(new char[] { '\r', '\n' });
                foreach (string n in names)
                {
                    // Only a whole line equal to the name, ignoring case, counts. For example, the
                    // line "Administrator" matches "administrator".
                    if (n.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error(e.ToString());
            }

            return false;
        }
    }
}
