/*
 * Represents one DHCP message as a header, a magic-cookie field and options keyed by option code.
 * Typed getters pull the client's hardware key, requested address, server identifier, message type
 * and lease time out of the options, returning null or 0 when an option is missing or malformed.
 * Add* methods build reply options. The static Parse and Construct wrap DhcpParser and
 * DhcpConstructor and turn any exception into null. ToString prints the header and options for
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolriTor.SimpleDhcp
{
    class DhcpPacket
    {
        public DhcpHeader header;
        /// <summary>
        /// Filled by the parser; Construct writes MAGIC_COOKIE instead of this field.
        /// </summary>
        public byte[] magic;
        public static byte[] MAGIC_COOKIE = { 99, 130, 83, 99 };
        /// <summary>
        /// Keyed by option code, so a packet holds at most one option per code.
        /// </summary>
        public Dictionary<byte, DhcpOption> options;
        public DhcpPacket()
        {
            header = new DhcpHeader();
            options = new Dictionary<byte, DhcpOption>();
            magic = new byte[4];
        }

        public String HardwareAddress()
        {
            String address = "";
            // Only the first hlen bytes, capped at 16, are used, written as two-digit lowercase
            // hex with no separators. For example, hlen 6 with bytes 00 1A 2B 3C 4D 5E gives
            // "001a2b3c4d5e", the key AddressCache uses for this client.
            for (int i = 0; i < header.hlen && i < header.chaddr.Length; ++i)
            {
                address += String.Format("{0:x2}", header.chaddr[i]);
            }

            return address;
        }

        public byte[] RequestedIp()
        {
            if (options.ContainsKey((byte)OptionType.REQUEST_IP_ADDRESS))
            {
                DhcpOption dhcpOption = options[(byte)OptionType.REQUEST_IP_ADDRESS];
                // Only a four-byte value counts. A parsed option whose len ran past the buffer has
                // a null value and is treated as absent.
                if (dhcpOption.value != null && dhcpOption.value.Length == 4)
                {
                    return dhcpOption.value;
                }
            }

            return null;
        }

        public byte[] ServerId()
        {
            if (options.ContainsKey((byte)OptionType.SERVER_IDENTIFIER))
            {
                DhcpOption dhcpOption = options[(byte)OptionType.SERVER_IDENTIFIER];
                if (dhcpOption.value != null && dhcpOption.value.Length == 4)
                {
                    return dhcpOption.value;
                }
            }

            return null;
        }

        public byte MessageType()
        {
            if (options.ContainsKey((byte)OptionType.DHCP_MESSAGE_TYPE))
            {
                DhcpOption dhcpOption = options[(byte)OptionType.DHCP_MESSAGE_TYPE];
                if (dhcpOption.value != null && dhcpOption.value.Length > 0)
                {
                    // Returns the first value byte; 0 means there is no usable message-type
                    // option.
                    return dhcpOption.value[0];
                }
            }

            return 0;
        }

        public byte[] LeaseTime()
        {
            if( options.ContainsKey((byte)OptionType.IP_ADDRESS_LEASE_TIME))
            {
                DhcpOption dhcpOption = options[(byte)OptionType.IP_ADDRESS_LEASE_TIME];
                if(dhcpOption.value != null && dhcpOption.value.Length == 4)
                {
                    return dhcpOption.value;
                }
            }

            return null;
        }

        private void AddOption(DhcpOption o)
        {
            if (options == null)
            {
                options = new Dictionary<byte, DhcpOption>();
            }

            // Dictionary.Add throws on a repeated code, so each Add* method may be used at most
            // once per packet.
            options.Add(o.code, o);
        }

        public void AddEndOption()
        {
            DhcpOption o = new DhcpOption();
            o.code = (byte)OptionType.END;
            AddOption(o);
        }

        public void AddMessageType(DhcpMessageType type)
        {
            DhcpOption o = new DhcpOption();
            o.code = (byte)OptionType.DHCP_MESSAGE_TYPE;
            o.len = 1;
            o.value = new byte[] { (byte)type };
            AddOption(o);
        }

        public void AddSubnetMask(byte[] ip)
        {
            DhcpOption o = new DhcpOption();
            o.code = (byte)OptionType.SUBNET_MASK;
            // len is the array length cast to byte, so only its low eight bits are kept.
            o.len = (byte)ip.Length;
            o.value = ip;

            AddOption(o);
        }

        public void AddDns(byte[] ip)
        {
            DhcpOption o = new DhcpOption();
            o.code = (byte)OptionType.DNS;
            o.len = (byte)ip.Length;
            o.value = ip;

            AddOption(o);      
        }

        public void AddServerIdentifier(byte[] ip)
        {
            DhcpOption o = new DhcpOption();
            o.code = (byte)OptionType.SERVER_IDENTIFIER;
            o.len = (byte)ip.Length;
            o.value = ip;

            AddOption(o);
        }

        public void AddLeaseTime(byte[] octets)
        {
            DhcpOption o = new DhcpOption();
            o.code = (byte)OptionType.IP_ADDRESS_LEASE_TIME;
            o.len = (byte)octets.Length;
            o.value = octets;

            AddOption(o);
        }

        public void AddRouter(byte[] octets)
        {
            DhcpOption o = new DhcpOption();
            o.code = (byte)OptionType.ROUTER;
            o.len = (byte)octets.Length;
            o.value = octets;

            AddOption(o);
        }

        public static DhcpPacket Parse(byte[] buf)
        {
            try
            {
                // The parser's constructor throws on null input; that exception and any other
                // become a null return here.
                DhcpParser parser = new DhcpParser(buf);
                return parser.Parse();
            }
            catch
            {
                return null;
            }
        }

        public static byte[] Construct(DhcpPacket d)
        {
            try
            {
                // A null packet makes the constructor throw ArgumentNullException, which is caught
                // here and returned as null.
                DhcpConstructor cons = new DhcpConstructor(d);
                return cons.Construct();
            }
            catch
            {
                return null;
            }
        }

        public override string ToString()
        {
            try
            {
                StringBuilder dhcpPacketStr = new StringBuilder("Dhcp Packet:\r\n");

                if (header != null)
                {
                    dhcpPacketStr.Append(header.ToString());
                }

                dhcpPacketStr.Append("DHCP magic\r\n");

                if (options == null)
                {
                    return dhcpPacketStr.ToString();
                }

                // Options print in the dictionary's enumeration order.
                foreach (DhcpOption op in options.Values)
                {
                    dhcpPacketStr.Append(op.ToString());
                }

                return dhcpPacketStr.ToString();
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error("DhcpPacket ToString Error: " + ex.Message);
                return "";
            }
        }
    }
}
