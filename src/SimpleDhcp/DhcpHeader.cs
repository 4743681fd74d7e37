/*
 * Models the fixed BOOTP part of a DHCP message as public fields in wire order, with arrays sized
 * to each field's length. The parser and constructor read and write these fields directly in that
 * same order. ToString renders the header for logging with two helpers: one prints bytes as hex
 * with a delimiter, and one reads a zero-terminated UTF-8 string out of a fixed buffer.
 */
using System;
using System.Text;
using System.Net;

namespace SolriTor.SimpleDhcp
{
    class DhcpHeader
    {
        public const int SNAME_LENGTH = 64;
        public const int HEADER_LEN = 252;

        public byte op;  /// Message type BOOTREQUEST(1)/BOOTREPLY(2)
        public byte htype; /// Hardware type: 1-10MB ethernet
        public byte hlen;  /// Hard address length
        public byte hops; /// Clients set to zero

        public byte[] xid = new byte[4]; /// Transaction ID
        public byte[] secs = new byte[2]; /// Seconds elapsed since client started trying to boot
        public byte[] flags = new byte[2]; /// Unicast/Broadcast flag and unused
        public byte[] ciaddr = new byte[4];  /// Client IP address
        public byte[] yiaddr = new byte[4]; /// Your (Client) IP address
        public byte[] siaddr = new byte[4]; /// Server IP address
        public byte[] giaddr = new byte[4]; /// Gateway relay agent IP address
        public byte[] chaddr = new byte[16]; /// Hard address of client
        public byte[] sname = new byte[SNAME_LENGTH]; /// Server host name
        public byte[] file = new byte[128]; /// Boot filename

        public static String Bytes2HexString(byte[] octets, string delimiter)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in octets)
            {
                // Each byte uses {0:x}, so there is no leading zero, and the delimiter follows
                // every byte including the last. For example, {0x0a, 0xff} with ":" gives "a:ff:".
                sb.AppendFormat("{0:x}{1:s}", b, delimiter);
            }

            return sb.ToString();
        }

        public static String Bytes2UTF8String(byte[] octets)
        {
            // Text ends at the first zero byte. A zero at index 0 yields "not given", and a buffer
            // with no zero is decoded whole; e.g. 'a','b',0,'c' decodes to "ab".
            int nullpos = Array.FindIndex(octets, (x) => { return x == 0; });
            if (nullpos == 0)
            {
                return "not given";
            }

            if (nullpos == -1)
            {
                nullpos = octets.Length;
            }

            byte[] realBytes = new byte[nullpos];
            Array.Copy(octets, realBytes, realBytes.Length);

            return Encoding.UTF8.GetString(realBytes);
        }

        public override string ToString()
        {
            try
            {
                StringBuilder hdrStr = new StringBuilder();
                hdrStr.AppendFormat("Message type:{0:d}\r\n", op);
                hdrStr.AppendFormat("Hardward type:{0:d}\r\n", htype);
                hdrStr.AppendFormat("Hardward length:{0:d}\r\n", hlen);
                hdrStr.AppendFormat("Hops:{0:d}\r\n", hops);
                hdrStr.AppendFormat("Transaction ID:{0:d}\r\n", Bytes2HexString(xid, " "));
                hdrStr.AppendFormat("Seconds elapsed:{0:d}\r\n", Bytes2HexString(secs, " "));
                hdrStr.AppendFormat("Bootp flags:{0:d}\r\n", Bytes2HexString(flags, " "));
                // IPAddress(byte[]) with four bytes gives the dotted IPv4 form. An address array
                // that is not 4 or 16 bytes throws, and the catch below turns that into an empty
                // string.
                IPAddress ipAddr = new IPAddress(ciaddr);
                hdrStr.AppendFormat("Client IP address:{0:s}\r\n", ipAddr.ToString());
                ipAddr = new IPAddress(yiaddr);
                hdrStr.AppendFormat("Your(client) IP address:{0:s}\r\n", ipAddr.ToString());
                ipAddr = new IPAddress(siaddr);
                hdrStr.AppendFormat("Next server IP address:{0:s}\r\n", ipAddr.ToString());
                ipAddr = new IPAddress(giaddr);
                hdrStr.AppendFormat("Reply agent IP address:{0:s}\r\n", ipAddr.ToString());
                // All 16 chaddr bytes are printed, not just hlen of them, so trailing zero bytes
                // show up as "0:" groups.
                hdrStr.AppendFormat("Client Mac address: {0:s}\r\n", Bytes2HexString(chaddr, ":"));
                hdrStr.AppendFormat("Server host name:{0:s}\r\n", Bytes2UTF8String(sname));
                hdrStr.AppendFormat("Boot file name:{0:s}\r\n", Bytes2UTF8String(file));

                return hdrStr.ToString();
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error("DhcpHeader ToString Error: " + ex.Message);
                return "";
            }
        }
    }
}
