/*
 * Runs the server side of DHCP address assignment. Process parses a datagram, accepts only
 * BOOTREQUEST messages and dispatches on the message-type option to DISCOVER, REQUEST, DECLINE or
 * RELEASE handling. Addresses are tracked in an AddressCache keyed by the client's
 * hardware-address string. Each pool index becomes the last octet of an address whose first three
 * octets come from Config.Host. DISCOVER offers an index, REQUEST turns a matching one into an
 * allocation and answers ACK or NAK, and DECLINE and RELEASE change the cache without a reply.
 * Process and Recycle lock the same instance.
 */
using loggers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;

namespace SolriTor.SimpleDhcp
{
    class DhcpProtocol
    {
        public DhcpConfigure Config {get; private set;}
        private AddressCache _cache = new AddressCache();
        private Timer _recycleTimer = new Timer();

        public DhcpProtocol() {
            
            this.Config = new DhcpConfigure();
            // Only the interval is set here. This class neither starts the timer nor gives it a
            // handler; it is exposed through RecycleTimer.
            _recycleTimer.Interval = DhcpConfigure.DEFAULT_RECYCLE_INTERVAL;
        }

        public Timer RecycleTimer { get { return _recycleTimer; } }

        public void Recycle(DateTime now)
        {
            lock (this)
            {
                try
                {
                    // Exceptions are logged, not rethrown, so a failing recycle doesn't escape to
                    // its caller.
                    _cache.Recycle(now);
                }
                catch (Exception ex)
                {
                    loger.Instance.Error("ElapsedEventHandler error: " + ex.Message);
                }
            }
        }


        DhcpPacket Discover(DhcpPacket packet)
        {
            String key = packet.HardwareAddress();
            int idx = 0;
            // Candidates come from option 50 first, then ciaddr, each only if it is on the
            // server's subnet.
            List<byte[]> ips = GetValidRequestedIp(packet);
            /// 没有请求地址先分配
            if (ips.Count < 1)
            {
                /// 已经有地址跳过
                if (!_cache.Exist(key, out idx))
                {
                    // A client already in the cache is offered its current index again.
                    idx = _cache.GetFree();
                }
            }
            else
            {
                idx = AddressPool.INVALID_INDEX;
                foreach (byte[] ip in ips)
                {
                    // Only the last octet is checked, and the first candidate free for this key
                    // wins. Octets 0, 1 and 255 are never accepted.
                    if (_cache.IsFree(ip[3], key))
                    {
                        idx = ip[3];
                        break;
                    }
                }

                // If no requested address fits, fall back to the client's cached index, or else to
                // any free one.
                if (idx == AddressPool.INVALID_INDEX && !_cache.Exist(key, out idx))
                {
                    idx = _cache.GetFree();
                }
            }

            if (idx == AddressPool.INVALID_INDEX)
            {
                loger.Instance.Error("can't offer ip.");
                return null;
            }

            // Marks the index OFFERING for this key with a fresh timestamp, replacing any earlier
            // entry for the key.
            _cache.Offer(key, idx);

            return Offer(packet, GenAddress(idx));
        }

        Boolean IsUnknownAddress(byte[]ip)
        {
            // An address whose first or last octet is zero is treated as not supplied.
            return ip[0] == 0 || ip[3] == 0;
        }

        byte[] GenAddress(int idx)
        {
            byte[] ip = new byte[4];
            Config.Host.CopyTo(ip, 0);
            // Example: Host a.b.c.1 and idx 5 give a.b.c.5.
            ip[3] = (byte)idx;

            return ip;
        }

        Boolean IsSameSubnet(byte[]ip)
        {
            byte[] host = Config.Host;
            byte[] subnet = Config.SubnetMask;

            for (int i = 0; i < ip.Length; ++i)
            {
                byte b1 = (byte)(ip[i] & subnet[i]);
                byte b2 = (byte)(host[i] & subnet[i]);
                if (b1 != b2)
                {
                    return false;
                }
            }

            return true;
        }

        List<byte[]> GetValidRequestedIp(DhcpPacket packet)
        {
            List<byte[]> addresses = new List<byte[]>();

            byte[] requestIp = packet.RequestedIp();

            if (requestIp != null && IsSameSubnet(requestIp))
            {
                addresses.Add(requestIp);
            }

            if (!IsUnknownAddress(packet.header.ciaddr) && IsSameSubnet(packet.header.ciaddr))
            {
                addresses.Add(packet.header.ciaddr);
            }

            return addresses;
        }

        public static Boolean BytesEqual(byte[] x, byte[] y)
        {
            // A null on either side counts as unequal, even when both are null.
            if (x == null || y == null)
            {
                return false;
            }

            if (x.Length != y.Length)
            {
                return false;
            }

            for (int i = 0; i < x.Length; ++i)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }

            return true;
        }

        DhcpPacket Request(DhcpPacket packet)
        {
            String key = packet.HardwareAddress();
            int idx = AddressPool.INVALID_INDEX;

            byte[] serverId = packet.ServerId();
            // A REQUEST naming another server identifier means the client picked a different
            // server's offer. Its entry here is released and no reply is sent.
            if (serverId != null && !BytesEqual(serverId, Config.Host))
            {
                loger.Instance.Info("packet not request to local server.");
                Release(packet);
                return null;
            }

            List<byte[]> ips = GetValidRequestedIp(packet);
            // A request with no same-subnet address in option 50 or ciaddr gets a NAK.
            if (ips.Count < 1)
            {
                loger.Instance.Info("packet has no valid(same subnet) requested ip.");
                return Nak(packet);
            }

            Boolean cacheFound = false;
            if (_cache.Exist(key, out idx))
            {
                // The client's cached index must equal the last octet of one of its requested
                // addresses; otherwise the entry is dropped and the request refused.
                byte[] ip = ips.Find((i)=>{ return i[3] == idx; });
                if (ip == null)
                {
                    Release(packet);
                    loger.Instance.Info("packet requested ip not equal to cached ip.");
                    return Nak(packet);
                }
                cacheFound = true;
            }

            // Without a cache entry, the first requested address free for this key is taken.
            // Unlike Discover, there is no fallback to GetFree.
            if (!cacheFound)
            {
                idx = AddressPool.INVALID_INDEX;
                /// 按照指定的地址分配
                foreach (byte[] ip in ips)
                {
                    /// 指定的地址可能不是匹配的地址，必须要求匹配mac
                    if (_cache.IsFree(ip[3], key))
                    {
                        idx = ip[3];
                        break;
                    }
                }
            }

            /// 没有可用IP
            if (idx == AddressPool.INVALID_INDEX)
            {
                loger.Instance.Info("can't allocated requested ip.");
                return Nak(packet);
            }

            // Allocate stamps a new start time, so each accepted renewal restarts the expiry clock
            // that Recycle checks.
            _cache.Allocate(key, idx);

            return Ack(packet, GenAddress(idx));
        }

        void Decline(DhcpPacket packet)
        {
            String key = packet.HardwareAddress();
            int idx;
            if (_cache.Exist(key, out idx))
            {
                /// the address is in use on the network: hold it until Recycle finds it expired
                _cache.Release(key);
                // The "declined:" key contains characters that never appear in HardwareAddress's
                // hex output, so it cannot match a client key.
                _cache.Allocate("declined:" + idx, idx);
            }
        }

        void Release(DhcpPacket packet)
        {
            String key = packet.HardwareAddress();
            // Releasing a key the cache doesn't hold does nothing.
            _cache.Release(key);
        }

        int GetAddressIndex(byte[] octets)
        {
            return octets[3];
        }

        DhcpPacket Offer(DhcpPacket packet, byte[] yiaddr)
        {
            DhcpPacket reply = new DhcpPacket();
            // Each option is added once; ConstructOptions appends the END byte when the reply is
            // serialized.
            CreateHeader(reply.header, packet.header, yiaddr);
            reply.AddMessageType(DhcpMessageType.OFFER);
            AddLeaseTimeOption(reply, packet);
            reply.AddServerIdentifier(Config.Host);
            AddDnsOption(reply);
            reply.AddSubnetMask(Config.SubnetMask);
            reply.AddRouter(Config.Host);

            return reply;
        }

        void CreateHeader(DhcpHeader dest, DhcpHeader src, byte[] yiaddr)
        {
            // Fields not set here keep the zeroed values of a new DhcpHeader, so hops, secs,
            // flags, ciaddr, siaddr, giaddr and file go out as zeros.
            dest.htype = src.htype;
            dest.hlen = src.hlen;
            dest.op = (byte)BootOpType.REPLY;
            dest.xid = src.xid;
            dest.yiaddr = yiaddr;
            dest.chaddr = src.chaddr;
            // sname refers to the same 64-byte array as Config.HostName; no copy is made.
            dest.sname = Config.HostName;
        }

        void AddDnsOption(DhcpPacket packet)
        {
            List<byte[]> dnsSet = Config.DnsCollection();
            // Four bytes per server; e.g. two servers give an 8-byte DNS option, and an empty list
            // gives a DNS option with length 0.
            byte[] dnsBytes = new byte[dnsSet.Count * 4];
            for(int i = 0; i < dnsSet.Count; ++i)
            {
                dnsSet[i].CopyTo(dnsBytes, 4 * i);
            }

            packet.AddDns(dnsBytes);
        }

        void AddLeaseTimeOption(DhcpPacket dest, DhcpPacket src)
        {
            // A four-byte lease time in the client's request is echoed back unchanged.
            byte[] interval = src.LeaseTime();
            if (interval != null)
            {
                dest.AddLeaseTime(interval);
            }
            else
            {
                // HostToNetworkOrder followed by GetBytes yields big-endian bytes on any host:
                // 3600 = 0x0E10 becomes 00 00 0E 10.
                int period = System.Net.IPAddress.HostToNetworkOrder((int)DhcpConfigure.DEFAULT_LEASE_TIME);
                dest.AddLeaseTime(BitConverter.GetBytes(period));
            }
        }

        DhcpPacket Ack(DhcpPacket packet, byte[] yiaddr)
        {
            DhcpPacket reply = new DhcpPacket();
            CreateHeader(reply.header, packet.header, yiaddr);
            reply.AddMessageType(DhcpMessageType.ACK);
            AddLeaseTimeOption(reply, packet);
            AddDnsOption(reply);
            reply.AddSubnetMask(Config.SubnetMask);
            reply.AddRouter(Config.Host);
            reply.AddServerIdentifier(Config.Host);

            return reply;
        }

        DhcpPacket Nak(DhcpPacket packet)
        {
            DhcpPacket reply = new DhcpPacket();
            // A NAK carries a zero yiaddr and only the message-type option.
            CreateHeader(reply.header, packet.header, new byte[]{0, 0, 0, 0});
            reply.AddMessageType(DhcpMessageType.NAK);
            return reply;
        }

        DhcpPacket Reply(DhcpPacket packet)
        {
            byte msgType = packet.MessageType();
            if (msgType == (byte)DhcpMessageType.DISCOVER)
            {
                return Discover(packet);
            }
            else if (msgType == (byte)DhcpMessageType.REQUEST)
            {
                return Request(packet);
            }
            else if (msgType == (byte)DhcpMessageType.DECLINE)
            {
                // DECLINE and RELEASE only update the cache. As for any other message type, null
                // means nothing is sent back.
                Decline(packet);
            }
            else if (msgType == (byte)DhcpMessageType.RELEASE)
            {
                Release(packet);
            }

            return null;
        }

        public DhcpPacket Process(byte[] data)
        {
            DhcpPacket packet = DhcpPacket.Parse(data);
            if (packet == null)
            {
                loger.Instance.Error("packet parse error");
                return null;
            }

            // BOOTREPLY messages are dropped before any cache work.
            if (packet.header.op != (byte)BootOpType.REQUEST)
            {
                loger.Instance.Error("wrong request type");
                return null;
            }

            loger.Instance.Info("receive dhcp packet: \n" + packet.ToString());

            // This is the same lock Recycle takes, so recycling can't run in the middle of
            // Discover or Request.
            lock (this)
            {
                try
                {
                    return Reply(packet);
                }
                catch (Exception ex)
                {
                    loger.Instance.Error("DhcpProtocol Process Error: " + ex.Message);
                    return null;
                }
            }
        }
    }
}
