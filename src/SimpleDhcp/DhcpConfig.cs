/*
 * Holds the server settings used to fill replies: its own IPv4 address, subnet mask, host name
 * bytes and a list of DNS servers. SetHost, SetSubnetMask and the DNS methods lock the instance.
 * DnsCollection hands out a copy of the list, so callers can iterate it while it is being changed.
 * The two constants give the default lease in seconds and the recycle interval in milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace SolriTor.SimpleDhcp
{
    class DhcpConfigure
    {
        public byte[] SubnetMask { get; private set; }
        public byte[] Host { get; private set; }
        public byte[] HostName { get; private set; }
        public List<byte[]> DnsCollection()
        {
            List<byte[]> dnsSet;
            lock (this)
            {
                // Copies the list under the lock; the byte arrays inside are shared, not copied.
                dnsSet = new List<byte[]>(_dnsSet);
            }

            return dnsSet;
        }
        private List<byte[]> _dnsSet = new List<byte[]>();

        public const uint DEFAULT_LEASE_TIME = 3600;
        public const uint DEFAULT_RECYCLE_INTERVAL = 3660000;

        public DhcpConfigure()
        {
            InitHostName();
            Host = new byte[4];
            // Host and SubnetMask start as four zero bytes until SetHost and SetSubnetMask are
            // called.
            SubnetMask = new byte[4];
        }

        void InitHostName()
        {
            // Fixed at 64 bytes to match DhcpHeader.SNAME_LENGTH. A longer name is truncated to
            // fit, and a shorter one leaves the remaining bytes zero.
            HostName = new byte[64];
            try
            {
                String hostName = Dns.GetHostName();
                if (String.IsNullOrEmpty(hostName))
                {
                    return;
                }

                byte[] hostNameBytes = Encoding.UTF8.GetBytes(hostName);

                if (hostNameBytes.Length > HostName.Length)
                {
                    Array.Copy(hostNameBytes, HostName, HostName.Length);
                }
                else
                {
                    Array.Copy(hostNameBytes, HostName, hostNameBytes.Length);
                }
            }
            catch (Exception ex)
            {
                // A lookup failure is only logged; HostName stays the zero-filled 64-byte buffer.
                loggers.loger.Instance.Error("Dns.GetHostName Error: " + ex.Message);
            }
        }

        public void SetHost(String ip)
        {
            lock (this)
            {
                Host = IPAddress.Parse(ip).GetAddressBytes();
            }
        }

        public void SetSubnetMask(String ip)
        {
            lock (this)
            {
                SubnetMask = IPAddress.Parse(ip).GetAddressBytes();
            }
        }

        public void AddDns(String ip)
        {
            lock (this)
            {
                byte[] bytes = IPAddress.Parse(ip).GetAddressBytes();
                // Addresses are compared byte by byte, so adding the same server twice keeps one
                // entry.
                int idx = _dnsSet.FindIndex((x) => { return DhcpProtocol.BytesEqual(x, bytes); });
                if (idx < 0)
                {
                    _dnsSet.Add(bytes);
                }

            }
        }

        public void CleanDns()
        {
            lock (this)
            {
                _dnsSet.Clear();
            }
        }
    }
}
