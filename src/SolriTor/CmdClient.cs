using System;
using System.Configuration.Install;
using System.Management;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;
using loggers;
using System.Threading;
using System.Net.NetworkInformation;

using System.IO.Compression;

using System.Net.Sockets;
using System.Net;
using System.ServiceProcess;

using Newtonsoft.Json.Linq;


namespace SolriTor
{
    public class CmdClient
    {
        /// <summary>
        /// ExecuteCmd itself returns only OK, TIMEOUT, ERR or NO_SERVICE. The helpers add INVALID,
        /// FAILED and AP_START_FAILED after reading the reply or catching an exception.
        /// </summary>
        public const int CMD_RESULT_OK = 0;
        public const int CMD_RESULT_TIMEOUT = 1;
        public const int CMD_RESULT_ERR = 2;
        public const int CMD_RESULT_INVALID = 3;
        public const int CMD_RESULT_FAILED = 4;
        public const int CMD_RESULT_NO_SERVICE = 5;
        public const int CMD_RESULT_OPPONENT_RUNNING = 6;
        public const int CMD_RESULT_AP_START_FAILED = 7;
        /// <summary>
        /// ExecuteCmd waits up to 60 seconds for the full round trip, and the no-result path waits
        /// at most 10 seconds.
        /// </summary>
        const int CMD_TIMEOUT = 60 * 1000;
        const int CMD_TIMEOUT_NO_RESULT = 1000 * 10;

        private TcpClient client;
        private IPEndPoint point;
        private static CmdClient instance = null;

        public static CmdClient Instance
        {
            get
            {
                // Locking on the type object serialises callers, so only one of them replaces a
                // dropped instance. A new instance whose Connect failed still reports a
                // disconnected client, so the next access tries again.
                lock (typeof(CmdClient))
                {
                    if (instance == null ||
                        instance.client == null ||
                        !instance.client.Connected)
                    {
                        instance = new CmdClient();
                        instance.CreateConnection();
                    }

                    return instance;
                }
            }
        }

        /// <summary>
        /// Only stores the endpoint; no socket exists until CreateConnection runs.
        /// </summary>
        public CmdClient()
        {
            IPAddress address = IPAddress.Parse("127.0.0.1");

            point = new IPEndPoint(address, CmdServer.SERVICE_PORT);
        }

        public bool Connected
        {
            get
            {
                if (client != null && client.Connected)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// A failed Connect is logged, not thrown, which leaves a client whose Connected is false.
        /// The send methods retry Connect on it.
        /// </summary>
        public void CreateConnection()
        {
            try
            {
                client = new TcpClient();
                client.ReceiveBufferSize = CmdServer.PKT_LEN;
                client.Connect(point);
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }

        public void CloseConnection()
        {
            if(client.Client != null)
            {
                client.Client.Close();
                client = null;
            }
        }

        public void ExecuteCmdNoResult(JObject cmd)
        {
            try
            {
                using (ServiceController service = new ServiceController("SolriTor"))
                {
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        loger.Instance.Debug("SolriTor not running");
                        return;
                    }
                }
            }
            catch
            {
                return;
            }

            // The worker clears timeouted only after SendCmdNoResult returns, so a send still
            // blocked after 10 seconds is logged as a timeout. The wait's own return value is not
            // used.
            ManualResetEvent ev = new ManualResetEvent(false);
            ev.Reset();
            bool timeouted = true;
            ThreadPool.QueueUserWorkItem((obj) =>
            {
                SendCmdNoResult(cmd);
                timeouted = false;
                ev.Set();
            });

            ev.WaitOne(CMD_TIMEOUT_NO_RESULT, false);
            if (timeouted)
            {
                loger.Instance.Error("ExecuteCmdNoResult() timeout");
            }
        }

        public int ExecuteCmd(JObject cmd, out JObject result)
        {
            result = null;
            try
            {
                using (ServiceController service = new ServiceController("SolriTor"))
                {
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        loger.Instance.Debug("SolriTor not running");
                        return CMD_RESULT_NO_SERVICE;
                    }
                }
            }
            catch
            {
                return CMD_RESULT_NO_SERVICE;
            }
            int result_idx = CMD_RESULT_OK;
            
            ManualResetEvent ev = new ManualResetEvent(false);
            ev.Reset();
            JObject output = null;
            bool cmdResult = false;
            ThreadPool.QueueUserWorkItem((obj) => {
                cmdResult = SendCmd(cmd, out output);
                ev.Set();
            });

            // WaitOne returns false when 60 seconds pass without the worker calling Set. Output
            // and cmdResult are read only after a successful wait, once the worker has assigned
            // them.
            bool timeouted = !ev.WaitOne(CMD_TIMEOUT, false);
            if (timeouted)
            {
                // the worker may still read from this connection: close it, so that it can't take the next command's reply
                CloseConnection();
                return CMD_RESULT_TIMEOUT;
            }
            // A false from SendCmd covers a failed connect, write or read, and a reply that
            // BytesToJObject could not convert. In the exception case output is null.
            if (!cmdResult)
            {
                result_idx = CMD_RESULT_ERR;
            }

            result = output;
            return result_idx;
        }

        /// <summary>
        /// 发送指令，不关心返回结果
        /// </summary>
        /// <param name="cmd"></param>
        private void SendCmdNoResult(JObject cmd)
        {
            try
            {
                // Reuses the singleton's connection while it is open; otherwise it connects again
                // to the local endpoint.
                if (!client.Connected)
                {
                    client.Connect(point);
                }

                // Added to the caller's own JObject, so the same object cannot be passed here
                // twice: a second Add of the same key throws, and the catch below only logs it.
                cmd.Add(CmdServer.CMD_NO_RESULT, 1); // 不返回结果的标记

                byte[] pkt = null;
                CmdServer.JObjectToBytes(cmd, out pkt);
                NetworkStream stream = client.GetStream();
                // Always writes the full PKT_LEN bytes, so each command fills exactly one
                // fixed-size frame.
                stream.Write(pkt, 0, CmdServer.PKT_LEN);

                stream.Flush();
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
            finally
            {
                // Closes the connection after every no-result command, so the next Instance access
                // sees Connected as false and builds a new client.
                client.Close();
            }
            return;
        }

        private bool SendCmd(JObject cmd, out JObject result)
        {
            try
            {
                if (!client.Connected)
                {
                    client.Connect(point);
                }

                byte[] pkt = null;
                CmdServer.JObjectToBytes(cmd, out pkt);
                NetworkStream stream = client.GetStream();
                stream.Write(pkt, 0, CmdServer.PKT_LEN);

                stream.Flush();

                pkt = new byte[CmdServer.PKT_LEN];
                int read = 0;
                int n;
                // Reads continue until PKT_LEN bytes have arrived or the stream ends. For example,
                // if the first Read returns 100 bytes, the next one fills from offset 100 and asks
                // for PKT_LEN - 100 more. If the server closes early, the rest of pkt stays zero,
                // and BytesToJObject decides whether it parses.
                while (read < CmdServer.PKT_LEN && (n = stream.Read(pkt, read, CmdServer.PKT_LEN - read)) > 0)
                {
                    read += n;
                }

                bool ret = CmdServer.BytesToJObject(pkt, out result);
                if (!ret)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                result = null;
                return false;
            }

            return true;
        }

        public int StopHotspot()
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_STOP_HOTSPOT);

            JObject result = null;
            int ret = ExecuteCmd(cmd, out result);
            if(ret != CMD_RESULT_OK)
            {
                return ret;
            }

            JToken token = null;
            // A reply without the result field is reported as CMD_RESULT_INVALID.
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out token))
            {
                return CMD_RESULT_INVALID;
            }

            // Only RESULT_ERR counts as failure here; any other integer value is reported as
            // success.
            int value = int.Parse(token.ToString());
            if (value == CmdServer.RESULT_ERR)
            {
                return CMD_RESULT_FAILED;
            }

            return CMD_RESULT_OK;
        }

        public void StopHotspotNoResult()
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_STOP_HOTSPOT);
            ExecuteCmdNoResult(cmd);
            return;
        }

        public int StartHotspot(string ssid, string key, ref HostednetworkInfo info)
        {
            try
            {
                // Ssid is written into the caller's info before sending, so it holds the new name
                // even when the start fails.
                info.Ssid = ssid;

                JObject cmd = new JObject();
                cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_START_HOTSPOT);
                cmd.Add(CmdServer.SSID_KEY, ssid);
                cmd.Add(CmdServer.PASS_KEY, key);

                JObject result = null;
                int ret = ExecuteCmd(cmd, out result);
                if(ret != CMD_RESULT_OK)
                {
                    return ret;
                }
                JToken token = null;
                if (!result.TryGetValue(CmdServer.RESULT_KEY, out token))
                {
                    return CMD_RESULT_INVALID;
                }

                // The token is cast directly, so a non-integer value throws and the catch below
                // returns CMD_RESULT_INVALID.
                int value = (int)token;
                if (value == CmdServer.RESULT_ERR)
                {
                    return CMD_RESULT_FAILED;
                }
                else if(value == CmdServer.RESULT_ERR_FAILED_TO_START)
                {
                    return CMD_RESULT_AP_START_FAILED;
                }

                // 获取HostednetworkInfo信息
                info.Mac = (string)result[CmdServer.MAC_KEY];
                // Mac and Name use nullable string casts, so a missing key leaves them null. The
                // bool cast on the next line throws if IS_WFD_KEY is absent, and the catch then
                // returns CMD_RESULT_INVALID after Mac and Name were already written.
                info.Name = (string)result[CmdServer.INTERFACE_NAME_KEY];
                info.IsWifiDirectAp = (bool)result[CmdServer.IS_WFD_KEY];
                loger.Instance.Error("ref HostednetworkInfo info.IsWifiDirectAp-co:" + info.IsWifiDirectAp);
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
                return CMD_RESULT_INVALID;
            }

            return CMD_RESULT_OK;
        }

        public bool InstallUpdate(string path)
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_INSTALL_UPDATE);
            cmd.Add(CmdServer.UPDATE_PKG_PATH, path);

            bool ret = false; 
            JObject result = null;
            // Calls SendCmd directly on the caller's thread, so unlike the other helpers there is
            // no service-status check and no 60-second limit.
            ret = SendCmd(cmd, out result);
            if (!ret)
            {
                return false;
            }

            JToken token = null;
            if (!result.TryGetValue(CmdServer.RESULT_KEY, out token))
            {
                return false;
            }

            int value = int.Parse(token.ToString());
            if (value == CmdServer.RESULT_ERR)
            {
                return false;
            }

            return true;
        }

        public bool SetStaticIp(string ip, string adapterName)
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_SET_STATIC_IP);
            cmd.Add(CmdServer.INTERFACE_NAME_KEY, adapterName);
            cmd.Add(CmdServer.IP_ADDRESS, ip);

            JObject result;
            int ret = ExecuteCmd(cmd, out result);
            // Short-circuiting keeps result from being indexed when ExecuteCmd failed and left it
            // null. A missing result field casts to null and so yields false.
            if (ret == CMD_RESULT_OK && (int?)result[CmdServer.RESULT_KEY] == CmdServer.RESULT_OK)
            {
                return true;
            }

            return false;
        }

        public void SetDynamicIpNoResult(string adapterName)
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_SET_DYNAMIC_IP);
            cmd.Add(CmdServer.INTERFACE_NAME_KEY, adapterName);

            ExecuteCmdNoResult(cmd);
            return;
        }

        /// <summary>
        /// op and value are forwarded unchanged as OP_CODE and OP_DATA, and no reply is awaited.
        /// </summary>
        public void SetWlanIntf(string adapterName, int op, int value)
        {
            JObject cmd = new JObject();
            cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_SET_WLAN_INTF);
            cmd.Add(CmdServer.INTERFACE_NAME_KEY, adapterName);
            cmd.Add(CmdServer.OP_CODE, op);
            cmd.Add(CmdServer.OP_DATA, value);
            ExecuteCmdNoResult(cmd);
        }

        public int AutoRepair()
        {
            try
            {
                JObject cmd = new JObject();
                cmd.Add(CmdServer.CMD_KEY, CmdServer.CMD_AUTO_REPAIR);

                JObject result = null;
                int ret = ExecuteCmd(cmd, out result);
                if(ret != CMD_RESULT_OK)
                {
                    return ret;
                }

                JToken token = null;
                if (!result.TryGetValue(CmdServer.RESULT_KEY, out token))
                {
                    return CMD_RESULT_INVALID;
                }

                // Only RESULT_ERR maps to CMD_RESULT_FAILED. A non-integer token throws, and the
                // catch reports it as CMD_RESULT_INVALID.
                int value = (int)token;
                if (value == CmdServer.RESULT_ERR)
                {
                    return CMD_RESULT_FAILED;
                }
            }
            catch (Exception)
            {
                return CMD_RESULT_INVALID;
            }

            return CMD_RESULT_OK;
        }
    }
}
