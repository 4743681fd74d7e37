/*
 * Runs a local command service that accepts TCP connections on the loopback address and carries
 * out hotspot, update and network commands through ServiceUtil. Start sets the working directory
 * and launches Run on its own thread. Run opens the DHCP ports, binds the listener and hands each
 * accepted client to a thread-pool worker in HandleCmdFromClient. That worker reads fixed-size
 * packets; DataReceived decodes each one with BytesToJObject, dispatches on the CMD value and
 * encodes the reply with JObjectToBytes. Stop clears isRunning and closes the listener socket, so
 * the blocked accept fails and Run winds down.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace SolriTor
{
    /// <summary>
    /// Static members define the packet layout and the JSON keys that both sides use; instance
    /// fields hold the listener and the accept thread, which Stop tears down.
    /// </summary>
    public class CmdServer
    {
        public static string SERVICE_NAME = "SolriTor";
        public static int SERVICE_PORT = 7980;
        public static string HOTSPOT_IP = "192.168.137.1";
        /// <summary>
        /// Every packet begins with this value as a 4-byte integer, and BytesToJObject rejects any
        /// buffer whose first four bytes differ.
        /// </summary>
        public static int PRO_MAGIC = 10795;
        /// <summary>
        /// Each packet, request or reply, is exactly this many bytes: 4 bytes of magic, 4 bytes of
        /// length, then UTF-16 JSON, with unused bytes left zero. The JSON must fit in PKT_LEN
        /// minus 8, which is 4088 bytes or 2044 UTF-16 code units.
        /// </summary>
        public static int PKT_LEN = 4096;
        public static string CMD_KEY = "CMD";
        /// <summary>
        /// Only the presence of this key in a request matters: if it is present, DataReceived sends
        /// no reply, whatever its value.
        /// </summary>
        public static string CMD_NO_RESULT = "NO_RESULT_FLAG";
        /// <summary>
        /// Command codes carried under CMD_KEY; DataReceived answers any other value with
        /// RESULT_ERR and "not implement".
        /// </summary>
        public static int CMD_START_HOTSPOT = 1;
        public static int CMD_STOP_HOTSPOT = 2;
        public static int CMD_INSTALL_UPDATE = 5;
        public static int CMD_SET_STATIC_IP = 6;
        public static int CMD_SET_DYNAMIC_IP = 7;
        public static int CMD_SET_WLAN_INTF = 8;
        public static int CMD_RESET_NETWORK = 9;
        public static int CMD_AUTO_REPAIR = 12;
        /// <summary>
        /// Result codes placed under RESULT_KEY in every reply; RESULT_ERR_FAILED_TO_START is
        /// produced only when the driver reports an AP start failure.
        /// </summary>
        public static string RESULT_KEY = "RESULT";
        public static int RESULT_OK = 0;
        public static int RESULT_ERR = 1;
        public static int RESULT_ERR_FAILED_TO_START = 2;
        public static string IS_WFD_KEY = "IS_WIFIDIRECT";
        public static string MSG_KEY = "MSG";
        public static string SUB_CODE = "CODE";
        public static string SSID_KEY = "SSID";
        public static string PASS_KEY = "PASS";
        public static string MAC_KEY = "MAC";
        public static string INTERFACE_NAME_KEY = "INTERFACE";
        public static string UPDATE_PKG_PATH = "UPDATE_PATH";
        public static string IP_ADDRESS = "IP_ADDR";
        /// <summary>
        /// Keys read as integers for CMD_SET_WLAN_INTF and passed unchanged to
        /// ServiceUtil.SetWlanIntf.
        /// </summary>
        public static string OP_CODE = "op";
        public static string OP_DATA = "data";
        /// <summary>
        /// Set by Run on each bind attempt and closed by Stop; closing its socket is what unblocks
        /// AcceptTcpClient.
        /// </summary>
        private TcpListener server;
        private Thread thread;

        /// <summary>
        /// Makes the executable's folder the current directory, so relative paths resolve there
        /// however the process was launched, then starts Run on a new foreground thread.
        /// </summary>
        public void Start()
        {
            loggers.loger.Instance.Info("CmdServer.Start()");

            String cPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            int nPos = cPath.LastIndexOf(Path.DirectorySeparatorChar);
            String directory = cPath.Substring(0, nPos);
            Directory.SetCurrentDirectory(directory);

            loggers.loger.Instance.Info(Directory.GetCurrentDirectory());
            // Reset here so that a Start after a Stop lets the loops in Run run again.
            this.isRunning = true;

            this.thread = new Thread(new ThreadStart(Run));
            this.thread.Start();
        }

        /// <summary>
        /// Signals shutdown and waits up to about three seconds (three checks, one second apart)
        /// for the Run thread to end; if no listener is bound at that moment, it returns without
        /// waiting.
        /// </summary>
        public void Stop()
        {
            loggers.loger.Instance.Info("CmdServer.Stop()");

            isRunning = false;
            if (server != null)
            {
                try
                {
                    // Closing the underlying socket makes the blocking AcceptTcpClient in Run
                    // throw; the catch in Run then sees isRunning false and leaves its loop.
                    // Errors from the close itself are ignored.
                    server.Server.Close();
                }
                catch { }
                finally
                { server = null; }

                int nRetryCount = 3;
                while (nRetryCount > 0)
                {
                    if (this.thread.IsAlive)
                    { Thread.Sleep(1000); }
                    else
                    { break; }
                    nRetryCount--;
                }
            }
        }

        /// <summary>
        /// Reads the magic at offset 0 and the JSON byte count at offset 4, then decodes that many
        /// bytes from offset 8 as UTF-16. Returns false only for a wrong magic. A length running
        /// past the buffer, or invalid JSON, throws instead, and HandleCmdFromClient then closes
        /// that connection.
        /// </summary>
        public static bool BytesToJObject(byte[] buf, out JObject json)
        {
            int magic = BitConverter.ToInt32(buf, 0);
            if (magic != PRO_MAGIC)
            {
                json = null;
                return false;
            }

            int json_length = BitConverter.ToInt32(buf, 4);
            string ret_str = Encoding.Unicode.GetString(buf, 8, json_length);
            json = JObject.Parse(ret_str);
            return true;
        }

        /// <summary>
        /// Encodes obj into a new PKT_LEN buffer in the layout BytesToJObject reads. For example,
        /// an empty JObject serializes as {}: its 2 characters become 4 UTF-16 bytes, so the buffer
        /// holds the magic, the length 4, those 4 bytes, and zeros to the end. It returns true
        /// whenever it returns; a longer JSON makes the write throw, because a MemoryStream over a
        /// fixed array cannot grow.
        /// </summary>
        public static bool JObjectToBytes(JObject obj, out byte[] buf)
        {
            buf = new byte[PKT_LEN];
            Stream sWriter = new MemoryStream(buf);
            byte[] temp;

            // write magic
            temp = BitConverter.GetBytes(PRO_MAGIC);
            sWriter.Write(temp, 0, temp.Length);

            // write length
            string jsonStr = obj.ToString();
            byte[] jsonBytes = Encoding.Unicode.GetBytes(jsonStr);
            byte[] jsonLenBytes = BitConverter.GetBytes(jsonBytes.Length);
            sWriter.Write(jsonLenBytes, 0, jsonLenBytes.Length);

            // write json str
            sWriter.Write(jsonBytes, 0, jsonBytes.Length);
            return true;
        }

        /// <summary>
        /// Handles one request packet and writes at most one PKT_LEN reply to stream. Early
        /// failures (bad magic, no CMD) reply from jsonRet, which already holds RESULT_ERR. Once a
        /// command is dispatched, the reply is built fresh in jsonRetArgs, and each branch fills in
        /// its own RESULT and MSG.
        /// </summary>
        private void DataReceived(byte[] buf, NetworkStream stream)
        {
            JObject packetArg = null;
            byte[] retBytes;
            JObject jsonRet = new JObject();
            jsonRet.Add(RESULT_KEY, RESULT_ERR);

            bool success = BytesToJObject(buf, out packetArg);
            if (!success)
            {
                jsonRet.Add(MSG_KEY, "parse packet error");
                JObjectToBytes(jsonRet, out retBytes);
                stream.Write(retBytes, 0, PKT_LEN);
                return;
            }

            // parse command
            JToken cmdToken;
            if (!packetArg.TryGetValue(CMD_KEY, out cmdToken))
            {
                jsonRet.Add(MSG_KEY, "no CMD");
                JObjectToBytes(jsonRet, out retBytes);
                stream.Write(retBytes, 0, PKT_LEN);
                return;
            }

            success = false;
            JObject jsonRetArgs = new JObject();

            // Casting the token to int throws if CMD is not numeric; the exception reaches
            // HandleCmdFromClient and closes the connection.
            int cmd = (int)(cmdToken);
            loggers.loger.Instance.Info("DATA RECEIVED====>"+ cmd);

            if (cmd == CMD_START_HOTSPOT)
            {
                // start the hotspot
                string ssid = (string)(packetArg[SSID_KEY]);
                string pass = (string)(packetArg[PASS_KEY]);
                int err = 0;
                loggers.loger.Instance.Info("cmd: start hostspot");
                // err is examined only when the start fails, to tell a driver AP start failure
                // apart from other errors.
                success = ServiceUtil.StartHostednetwork(ssid, pass, out err);

                if (success)
                {
                    jsonRetArgs.Add(RESULT_KEY, CmdServer.RESULT_OK);
                    // The MAC, interface name and Wi-Fi Direct flag come from
                    // ServiceUtil.hostNetworkInfo, read after StartHostednetwork returns.
                    jsonRetArgs.Add(MAC_KEY, ServiceUtil.hostNetworkInfo.Mac);
                    jsonRetArgs.Add(INTERFACE_NAME_KEY, ServiceUtil.hostNetworkInfo.Name);
                    jsonRetArgs.Add(MSG_KEY, "start hostednetwork ok");
                    jsonRetArgs.Add(IS_WFD_KEY, ServiceUtil.hostNetworkInfo.IsWifiDirectAp);
                    loggers.loger.Instance.Error("start hostspot success, IsWifiDirectAp-co:" + ServiceUtil.hostNetworkInfo.IsWifiDirectAp);
                }
                else
                {
                    if (err == (int)RalteroSoftAp.WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_ap_start_failed)
                    {
                        jsonRetArgs.Add(RESULT_KEY, CmdServer.RESULT_ERR_FAILED_TO_START);
                        jsonRetArgs.Add(MSG_KEY, "driver failed to start hostednetwork. see /log/SolriTor.run");
                    }
                    else
                    {
                        jsonRetArgs.Add(RESULT_KEY, CmdServer.RESULT_ERR);
                        jsonRetArgs.Add(MSG_KEY, "start hostednetwork failed. see /log/SolriTor.run");
                    }
                    loggers.loger.Instance.Error("start hostspot failed");
                }
            }
            else if (cmd == CMD_STOP_HOTSPOT)
            {
                loggers.loger.Instance.Info("cmd: stop hostspot");
                success = ServiceUtil.StopHostednetwork();
                jsonRetArgs.Add(RESULT_KEY, success ? RESULT_OK : RESULT_ERR);
                if (success)
                {
                    jsonRetArgs.Add(MSG_KEY, "stop hostednetwork ok");
                    loggers.loger.Instance.Info("stop hostspot success");
                }
                else
                {
                    jsonRetArgs.Add(MSG_KEY, "stop hostednetwork error");
                    loggers.loger.Instance.Error("stop hostspot failed");
                }
            }
            else if (cmd == CMD_RESET_NETWORK)
            {
                success = true;
                jsonRetArgs.Add(RESULT_KEY, success ? RESULT_OK : RESULT_ERR);
                if (success)
                {
                    jsonRetArgs.Add(MSG_KEY, "reset network ok");
                }
                else
                {
                    jsonRetArgs.Add(MSG_KEY, "reset network error");
                }
            }
            else if (cmd == CMD_INSTALL_UPDATE)
            {
                string updatePath = (string)(packetArg[UPDATE_PKG_PATH]);
                success = ServiceUtil.InstallUpdate(updatePath);
                if (success)
                {
                    jsonRetArgs.Add(RESULT_KEY, RESULT_OK);
                    jsonRetArgs.Add(MSG_KEY, "will install update package");
                }
                else
                {
                    jsonRetArgs.Add(RESULT_KEY, RESULT_ERR);
                    jsonRetArgs.Add(MSG_KEY, "install update package error");
                }
            }
            else if (cmd == CMD_SET_STATIC_IP)
            {
                string ipaddr = (string)(packetArg[IP_ADDRESS]);
                string niName = (string)(packetArg[INTERFACE_NAME_KEY]);
                success = ServiceUtil.SetStaticIP(ipaddr, niName, false);
                if (success)
                {
                    jsonRetArgs.Add(RESULT_KEY, RESULT_OK);
                    jsonRetArgs.Add(MSG_KEY, "SetStaticIP() ok");
                }
                else
                {
                    jsonRetArgs.Add(RESULT_KEY, RESULT_ERR);
                    jsonRetArgs.Add(MSG_KEY, "SetStaticIP() error");
                }
            }
            else if (cmd == CMD_SET_DYNAMIC_IP)
            {
                string niName = (string)(packetArg[INTERFACE_NAME_KEY]);
                success = ServiceUtil.SetDynamicIP(niName);
                if (success)
                {
                    jsonRetArgs.Add(RESULT_KEY, RESULT_OK);
                    jsonRetArgs.Add(MSG_KEY, "SetDynamicIP() ok");
                }
                else
                {
                    jsonRetArgs.Add(RESULT_KEY, RESULT_ERR);
                    jsonRetArgs.Add(MSG_KEY, "SetDynamicIP() error");
                }
            }
            else if (cmd == CMD_SET_WLAN_INTF)
            {
                string niName = (string)(packetArg[INTERFACE_NAME_KEY]);
                // op and data must be present and numeric; a missing or non-numeric value throws
                // during the cast and ends the connection.
                int op = (int)(packetArg[OP_CODE]);
                int data = (int)(packetArg[OP_DATA]);
                success = ServiceUtil.SetWlanIntf(niName, op, data);
                if (success)
                {
                    jsonRetArgs.Add(RESULT_KEY, RESULT_OK);
                    jsonRetArgs.Add(MSG_KEY, "SetWlanIntf() ok");
                }
                else
                {
                    jsonRetArgs.Add(RESULT_KEY, RESULT_ERR);
                    jsonRetArgs.Add(MSG_KEY, "SetWlanIntf() error");
                }
            }
            else if (cmd == CMD_AUTO_REPAIR)
            {
                // The outcome of AutoRepair is not checked, so this reply always reports
                // RESULT_OK.
                ServiceUtil.AutoRepair();
                jsonRetArgs.Add(RESULT_KEY, RESULT_OK);
                jsonRetArgs.Add(MSG_KEY, "ResetEnvironment() end");
            }
            else
            {
                jsonRetArgs.Add(RESULT_KEY, RESULT_ERR);
                jsonRetArgs.Add(MSG_KEY, "not implement");
            }

            // cmdToken is reused only as a throwaway out target here; the presence of the key
            // alone suppresses the reply, and Flush runs either way.
            if (!packetArg.TryGetValue(CMD_NO_RESULT, out cmdToken))
            {
                JObjectToBytes(jsonRetArgs, out retBytes);
                stream.Write(retBytes, 0, PKT_LEN);
            }
            stream.Flush();
        }

        private bool isRunning = true;
        /// <summary>
        /// Serves one client on a thread-pool thread. It reads exactly PKT_LEN bytes at a time and
        /// passes each packet to DataReceived until the peer closes or any exception occurs. Once
        /// the stream has been obtained, every exit path closes the client.
        /// </summary>
        private void HandleCmdFromClient(object arg)
        {
            loggers.loger.Instance.Debug("HandleCmdFromClient() Enter");

            TcpClient client = (TcpClient)arg;
            NetworkStream stream = null;
            try
            {
                stream = client.GetStream();
            }
            catch
            { }

            // GetStream throws if the client is not connected; that exception is swallowed and the
            // handler returns here.
            if (stream == null)
            { loggers.loger.Instance.Error("stream is null"); return; }
                
            while (true)
            {
                try
                {
                    byte[] buf = new byte[PKT_LEN];
                    int readBytes = 0;
                    int n;
                    // Read can return fewer bytes than asked, so the loop keeps reading until
                    // PKT_LEN bytes have arrived or Read returns 0 at end of stream. If the peer
                    // closes mid-packet, the partial packet is still passed on with a zero tail,
                    // and the next pass reads 0 and closes.
                    while (readBytes < PKT_LEN && (n = stream.Read(buf, readBytes, PKT_LEN - readBytes)) > 0)
                    {
                        readBytes += n;
                    }
                    // Zero bytes means the peer closed before sending any part of a new packet.
                    if (readBytes <= 0)
                    {
                        client.Close();
                        return;
                    }
                    DataReceived(buf, stream);
                }
                catch (SocketException se)
                {
                    loggers.loger.Instance.Debug(se.ErrorCode+","+se.Message);
                    break;
                }
                catch (System.Exception e)
                {
                    loggers.loger.Instance.Debug(e.Message);
                    break;
                }
            }
            client.Close();

            loggers.loger.Instance.Debug("HandleCmdFromClient() Exit");
        }

        /// <summary>
        /// Thread body started by Start. It opens the DHCP ports with the variant chosen by OS
        /// major version, enables shutdown power, then binds to the loopback address only, so only
        /// local processes can connect. While isRunning holds, any exception in the bind or accept
        /// loop closes the socket, is logged and is retried after 500 ms; a taken port, for
        /// instance, is retried twice a second. After Stop, the DHCP ports are closed with the
        /// matching variant.
        /// </summary>
        private void Run()
        {
            try
            {
                loggers.loger.Instance.Info("CmdServer.Run() Start");

                int osVersion = Environment.OSVersion.Version.Major;  // win8=6,win7=6,winxp=5
                if (osVersion >=6)
                {
                    ServiceUtil.OpenDHCPPorts();
                }
                else
                {
                    ServiceUtil.OpenDHCPPortsXP();
                }

                ServiceUtil.EnableShutdownPower();

                while (isRunning)
                {
                    try
                    {
                        IPAddress ip = IPAddress.Parse("127.0.0.1");
                        loggers.loger.Instance.Error("Start to bind");

                        server = new TcpListener(ip, SERVICE_PORT);
                        server.Start();

                        loggers.loger.Instance.Info("Start to receive");
                        while (isRunning)
                        {
                            TcpClient client = server.AcceptTcpClient();
                            loggers.loger.Instance.Debug("accept connection ");
                            // Each connection gets its own pool worker, so several clients can
                            // have commands running at once, and the accept loop never waits on a
                            // handler.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(HandleCmdFromClient), client);
                        }

                    }
                    catch (System.Exception ex)
                    {
                        if (server != null)
                        {
                            try
                            {
                                server.Server.Close();
                            }
                            catch
                            { }
                        }
                        loggers.loger.Instance.Error(ex.ToString() + ex.StackTrace);
                        Thread.Sleep(500);
                    }
                }
                if (osVersion >= 6)
                {
                    ServiceUtil.CloseDHCPPorts();
                }
                else
                {
                    ServiceUtil.CloseDHCPPortsXP();
                }
                loggers.loger.Instance.Info("CmdServer.Run() Stop");
            }
            catch (System.Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message + ex.StackTrace);
            }
        }
    }
}
