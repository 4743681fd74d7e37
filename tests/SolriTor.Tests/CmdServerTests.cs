using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolriTor.Tests
{
    /// <summary>
    /// starts CmdServer as SolriTor.OnStart does, and stops it when the tests are done.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private CmdServer server = new CmdServer();

        /// <summary>
        /// Start may return before the port listens, so this probes every 100 ms for up to 20 s and
        /// rethrows the last SocketException after that.
        /// </summary>
        public ServerFixture()
        {
            loggers.loger.CreateInstance("SolriTor.Tests", Path.Combine(Path.GetTempPath(), "SolriTor.Tests"));
            server.Start();
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    new TcpClient("127.0.0.1", CmdServer.SERVICE_PORT).Close();
                    return;
                }
                catch (SocketException)
                {
                    if (DateTime.Now > deadline)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    /// <summary>
    /// Tests run one at a time, set by the assembly attribute, because they share the server port,
    /// the DHCP service and PATH.
    /// </summary>
    public class CmdServerTests : IClassFixture<ServerFixture>
    {
        private static byte[] Packet(JObject cmd)
        {
            byte[] pkt;
            CmdServer.JObjectToBytes(cmd, out pkt);
            return pkt;
        }

        /// <summary>
        /// sends one packet; returns the reply, or null when the server closes without one.
        /// </summary>
        private static JObject Send(byte[] pkt)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", CmdServer.SERVICE_PORT))
            {
                // A reply slower than 60 s makes Read throw instead of hanging the test.
                client.ReceiveTimeout = 60000;
                NetworkStream stream = client.GetStream();
                // Packets have a fixed size: exactly PKT_LEN bytes go out, and up to PKT_LEN come
                // back.
                stream.Write(pkt, 0, CmdServer.PKT_LEN);
                // The send side is half-closed so the server sees end of stream after the packet,
                // while the socket stays open for the reply.
                client.Client.Shutdown(SocketShutdown.Send);

                byte[] buf = new byte[CmdServer.PKT_LEN];
                int read = 0;
                // Reads until the buffer is full or the server closes. A short reply still goes to
                // BytesToJObject and its assertion.
                while (read < buf.Length)
                {
                    int n = stream.Read(buf, read, buf.Length - read);
                    if (n <= 0)
                    {
                        break;
                    }
                    read += n;
                }
                if (read == 0)
                {
                    return null;
                }
                JObject result;
                Assert.True(CmdServer.BytesToJObject(buf, out result));
                return result;
            }
        }

        private static JObject Send(JObject cmd)
        {
            return Send(Packet(cmd));
        }

        private static void AssertResult(JObject result, int code, string msg)
        {
            Assert.Equal(code, (int)result[CmdServer.RESULT_KEY]);
            Assert.Equal(msg, (string)result[CmdServer.MSG_KEY]);
        }

        [Fact]
        public void ResetNetworkAndProtocolErrors()
        {
            AssertResult(Send(new JObject { { CmdServer.CMD_KEY, CmdServer.CMD_RESET_NETWORK } }), CmdServer.RESULT_OK, "reset network ok");
            // An unknown command is answered with an error, not dropped.
            AssertResult(Send(new JObject { { CmdServer.CMD_KEY, 99 } }), CmdServer.RESULT_ERR, "not implement");
            AssertResult(Send(new JObject { { CmdServer.SSID_KEY, "x" } }), CmdServer.RESULT_ERR, "no CMD");

            byte[] pkt = Packet(new JObject { { CmdServer.CMD_KEY, CmdServer.CMD_RESET_NETWORK } });
            // Overwrites the leading magic with a different value in host byte order, so the
            // packet fails at parse time.
            BitConverter.GetBytes(CmdServer.PRO_MAGIC + 1).CopyTo(pkt, 0);
            AssertResult(Send(pkt), CmdServer.RESULT_ERR, "parse packet error");
        }

        private static void StartDhcp()
        {
            DhcpConfig config = new DhcpConfig();
            config.listenon = "127.0.0.1";
            DhcpService.StartService(config);
        }

        [Fact]
        public void StopHotspotStopsTheDhcpService()
        {
            StartDhcp();
            AssertResult(Send(new JObject { { CmdServer.CMD_KEY, CmdServer.CMD_STOP_HOTSPOT } }), CmdServer.RESULT_OK, "stop hostednetwork ok");
            Assert.False(DhcpService.IsRunning());
            DhcpTests.WaitDhcpStopped();
        }

        [Fact]
        public void StopHotspotWithNoResultFlagGetsNoReply()
        {
            StartDhcp();
            // With CMD_NO_RESULT the server closes without replying, so Send gives null. The
            // command still runs, as the stopped DHCP service shows.
            Assert.Null(Send(new JObject { { CmdServer.CMD_KEY, CmdServer.CMD_STOP_HOTSPOT }, { CmdServer.CMD_NO_RESULT, 1 } }));
            Assert.False(DhcpService.IsRunning());
            DhcpTests.WaitDhcpStopped();
        }

        /// <summary>
        /// writes an executable script that writes the returned marker file.
        /// </summary>
        private static string UpdatePackage(out string path)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "update.sh");
            string marker = Path.Combine(dir, "installed");
            // The package only writes the marker, so the marker's existence proves the package
            // ran.
            File.WriteAllText(path, "#!/bin/sh\necho ok > " + marker + "\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
            return marker;
        }

        private static bool WaitFor(string file, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            // Polls every 100 ms. The final check runs after the loop, so a file that appears at
            // the deadline still counts.
            while (!File.Exists(file) && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            return File.Exists(file);
        }

        [Fact]
        public void InstallUpdateThroughOneCmdClientStartsThePackage()
        {
            string path;
            string marker = UpdatePackage(out path);
            CmdClient client = CmdClient.Instance;
            Assert.True(client.InstallUpdate(path));
            // A second install of the same path is accepted as well, and a path that does not
            // exist is refused.
            Assert.True(client.InstallUpdate(path));
            Assert.False(client.InstallUpdate(path + ".missing"));
            Assert.True(WaitFor(marker, 10));
        }

        [Fact]
        public void InstallUpdateWaitsWhileRalteroRuns()
        {
            string path;
            string marker = UpdatePackage(out path);
            // A copy of /bin/sleep named Raltero.exe stands in for a running Raltero. The package
            // must not run within 2 s while it lives, and must run within 10 s after it is killed.
            string raltero = Path.Combine(Path.GetDirectoryName(path), "Raltero.exe");
            File.Copy("/bin/sleep", raltero);
            Process app = Process.Start(new ProcessStartInfo(raltero, "60") { UseShellExecute = false });
            try
            {
                Assert.True(CmdClient.Instance.InstallUpdate(path));
                Assert.False(WaitFor(marker, 2));
            }
            finally
            {
                app.Kill();
                app.WaitForExit();
            }
            Assert.True(WaitFor(marker, 10));
        }

        [Fact]
        public void SetStaticIp()
        {
            AssertResult(Send(new JObject { { CmdServer.CMD_KEY, CmdServer.CMD_SET_STATIC_IP }, { CmdServer.IP_ADDRESS, "127.0.0.1" }, { CmdServer.INTERFACE_NAME_KEY, "lo" } }),
                CmdServer.RESULT_OK, "SetStaticIP() ok");
            AssertResult(Send(new JObject { { CmdServer.CMD_KEY, CmdServer.CMD_SET_STATIC_IP }, { CmdServer.IP_ADDRESS, "127.0.0.1" }, { CmdServer.INTERFACE_NAME_KEY, "no-such-nic" } }),
                CmdServer.RESULT_ERR, "SetStaticIP() error");
        }

        [Fact]
        public void CmdClientSetStaticIpGivesTheServiceResult()
        {
            // the ServiceController stand-in sees SolriTor running while a command line names mono-service.exe and SolriTor.exe
            Process service = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"read x\" mono-service.exe SolriTor.exe") { UseShellExecute = false, RedirectStandardInput = true });
            try
            {
                // CmdClient passes on the service's result: true for lo, false for an unknown
                // interface.
                Assert.True(CmdClient.Instance.SetStaticIp("127.0.0.1", "lo"));
                Assert.False(CmdClient.Instance.SetStaticIp("127.0.0.1", "no-such-nic"));
            }
            finally
            {
                // Killed in finally so a leftover process cannot make later tests see the service
                // as running.
                service.Kill();
                service.WaitForExit();
            }
        }

        [Fact]
        public void NetshOutputLargerThanThePipeIsRead()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // The fake netsh prints 200000 characters, more than a pipe buffer holds, so
            // RunNetshWithArgs has to drain output while the process runs.
            File.WriteAllText(Path.Combine(dir, "netsh"), "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, "netsh")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending the directory makes this netsh the one found; PATH is restored in
            // finally.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                string output;
                Assert.True(ServiceUtil.RunNetshWithArgs("show", out output));
                Assert.Equal(200000, output.Length);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void SetDynamicIpForAMissingAdapterFails()
        {
            AssertResult(Send(new JObject { { CmdServer.CMD_KEY, CmdServer.CMD_SET_DYNAMIC_IP }, { CmdServer.INTERFACE_NAME_KEY, "no-such-nic" } }),
                CmdServer.RESULT_ERR, "SetDynamicIP() error");
        }

        [Fact]
        public void SetWlanIntfForAMissingInterfaceFails()
        {
            AssertResult(Send(new JObject { { CmdServer.CMD_KEY, CmdServer.CMD_SET_WLAN_INTF }, { CmdServer.INTERFACE_NAME_KEY, "no-such-nic" }, { CmdServer.OP_CODE, 1 }, { CmdServer.OP_DATA, 1 } }),
                CmdServer.RESULT_ERR, "SetWlanIntf() error");
        }

        [Fact]
        public void AutoRepair()
        {
            AssertResult(Send(new JObject { { CmdServer.CMD_KEY, CmdServer.CMD_AUTO_REPAIR } }), CmdServer.RESULT_OK, "ResetEnvironment() end");
        }
    }
}
