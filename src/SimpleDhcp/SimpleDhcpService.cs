/*
 * Runs a DHCP server loop on a background worker. SetHost fixes the local address the UDP socket
 * binds to. Start launches the worker, and Listener passes each received datagram to
 * DhcpProtocol.Process and sends back whatever reply DhcpConstructor serializes. The DNS, subnet
 * mask and host setters only forward to the protocol's configuration. A recycle timer owned by the
 * protocol runs alongside the loop. Stop halts the timer, requests cancellation and closes the
 * socket, which is what unblocks a pending Receive.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.ComponentModel;
using System.Threading;
using loggers;
using System.Timers;

namespace SolriTor.SimpleDhcp
{
    class SimpleDhcpService
    {
        /// <summary>
        /// Static, so every instance of the service shares one worker, and IsBusy in Start and Stop
        /// reflects whichever loop is running.
        /// </summary>
        private static BackgroundWorker _service = new BackgroundWorker();

        /// <summary>
        /// Set only by SetHost, and CreateListener binds to it, so SetHost must run before Start.
        /// </summary>
        protected IPAddress _localIp;
        private UdpClient _udpListener = null;

        private DhcpProtocol _protocol = new DhcpProtocol();

        public SimpleDhcpService()
        {
            _service.DoWork += new DoWorkEventHandler(Listener);
            _service.WorkerSupportsCancellation = true;
            // Elapsed is raised on a thread-pool thread, not on the worker, so Recycle can run
            // while Process is handling a packet.
            _protocol.RecycleTimer.Elapsed += ElapsedEventHandler;
        }

        public void ElapsedEventHandler(object sender, ElapsedEventArgs e)
        {
            loger.Instance.Info("Recycle timer elapsed.");
            _protocol.Recycle(e.SignalTime);
        }

        public void Start()
        {
            try
            {
                _protocol.RecycleTimer.Start();
                // A second Start while the loop runs only restarts the timer, because
                // RunWorkerAsync would throw on a busy worker.
                if (!_service.IsBusy)
                {
                    _service.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                loger.Instance.Error("SimpleDhcpService service Start Error: " + ex.Message);
            }
        }

        public void Stop()
        {
            try
            {
                _protocol.RecycleTimer.Stop();
                if (_service.IsBusy)
                {
                    _service.CancelAsync();
                    // Cancellation alone is not enough while Receive is blocked. Closing the
                    // socket makes Receive throw, and the catch blocks in Listener then leave the
                    // loop.
                    CloseListener();
                }
            }
            catch (Exception ex)
            {
                loger.Instance.Error("SimpleDhcpService Stop Error: " + ex.Message);
            }

            loger.Instance.Info("SimpleDhcpService Stopped. ");
        }

        public void CleanDns()
        {
            _protocol.Config.CleanDns();
        }

        public void AddDns(string ip)
        {
            _protocol.Config.AddDns(ip);
        }

        public void SetSubnetMask(string ip)
        {
            _protocol.Config.SetSubnetMask(ip);
        }

        public void SetHost(string ip)
        {
            _localIp = IPAddress.Parse(ip);
            _protocol.Config.SetHost(ip);
        }

        /// <summary>
        /// Sometimes the listenning fails. To recover from internet connection
        /// inavailability, the strategy must be adopted to retry binding to the 
        /// port instead of message loop.
        /// </summary>
        protected bool CreateListener()
        {
            // The body runs 20 times (retry values 20 down to 1 pass the test) and sleeps 2
            // seconds after each failure, so a bind that keeps failing gives up after about 40
            // seconds. The logged count is the already-decremented value, 19 down to 0.
            int retry = 20;

            while (retry-- > 0)
            {
                try
                {
                    _udpListener = new UdpClient(new IPEndPoint(_localIp, Constants.DHCP_SERVER_PORT));
                    loger.Instance.Info("udpListener created. ");
                    return true;
                }
                catch (Exception ex)
                {
                    loger.Instance.Error(string.Format("UdpClient create error{0}, {1} times left, try again.", ex.Message, retry));
                    Thread.Sleep(2000);

                    _udpListener = null;
                    continue;
                }
            }

            return false;
        }

        protected void Listener(object sender, DoWorkEventArgs e)
        {
            // Placeholder only: Receive overwrites it with the sender's address and port.
            IPEndPoint dhcpEndPoint = new IPEndPoint(0, 0);
            byte[] receiveData = null;

            if (!CreateListener())
            {
                loger.Instance.Info("SimpleDhcpService Start Failed. ");
                return;
            }

            loger.Instance.Info("SimpleDhcpService Started. ");
            while (true)
            {
                // Checked only between datagrams, since Receive blocks until one arrives or the
                // socket is closed.
                if (_service.CancellationPending)
                {
                    loger.Instance.Info("SimpleDhcpService main loop exited. ");
                    break;
                }

                try
                {
                    receiveData = _udpListener.Receive(ref dhcpEndPoint);
                    DhcpPacket dhcpMessage = _protocol.Process(receiveData);
                    // A null result sends nothing, and the loop waits for the next datagram.
                    if (dhcpMessage != null)
                    {
                        loger.Instance.Info("send dhcp packet: " + dhcpMessage.ToString());

                        DhcpConstructor constructor = new DhcpConstructor(dhcpMessage);
                        byte[] sendData = constructor.Construct();
                        if (sendData == null)
                            continue;

                        // When the sender's address equals Constants.IP_NONE, the reply goes to
                        // the broadcast address on the sender's port instead of back to the
                        // sender.
                        if (dhcpEndPoint.Address.Equals(Constants.IP_NONE))
                        {
                            _udpListener.Send(sendData, sendData.Length, new IPEndPoint(IPAddress.Broadcast, dhcpEndPoint.Port));
                        }
                        else
                        {
                            _udpListener.Send(sendData, sendData.Length, dhcpEndPoint);
                        }
                    }
                }
                catch (SocketException ex)
                {
                    // A connection reset leaves the socket usable, so it is the only socket error
                    // that continues the loop. Every other socket error ends the loop, including
                    // the one raised when Stop closes the socket.
                    if (ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        loger.Instance.Error("SimpleDhcp main loop SocketException: " + ex.Message);
                        continue;
                    }
                    loger.Instance.Debug("SimpleDhcp main loop exit, SocketException: " + ex.Message);
                    break;
                }
                catch (ObjectDisposedException ex)
                {
                    loger.Instance.Error("SimpleDhcp main loop exit, ObjectDisposedException: " + ex.Message);
                    break;
                }
                catch (Exception ex)
                {
                    loger.Instance.Error("SimpleDhcp main loop unknown error: " + ex.Message);
                    continue;
                }
            }

            // Runs whenever the loop ends. If Stop already closed the socket, the null check in
            // CloseListener makes this do nothing.
            CloseListener();
        }

        private void CloseListener()
        {
            try
            {
                if (_udpListener != null)
                {
                    _udpListener.Close();
                    _udpListener = null;
                    loger.Instance.Info("udpListener closed. ");
                }
            }
            catch (Exception ex)
            {
                loger.Instance.Error("udpListener close error: " + ex.Message);
            }
        }
    }
}
