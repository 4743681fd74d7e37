/*
 * Serializes a DhcpPacket by appending the fixed BOOTP header fields, the magic cookie and then
 * the options, in that wire order, to one growing list. Construct runs the three steps and returns
 * the list as an array. On an exception it writes the message to the console and returns null. The
 * list is never reset, so each instance serves a single Construct call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolriTor.SimpleDhcp
{
    class DhcpConstructor
    {
        private DhcpPacket packet = null;
        private List<byte> data = null;

        public DhcpConstructor(DhcpPacket p)
        {
            if (p == null)
            {
                throw new ArgumentNullException("input parameter is null.");
            }

            packet = p;
            data = new List<byte>();
        }

        protected void Forward(byte[] x, int count)
        {
            // Appends the whole array; count neither trims nor pads, so each field's length comes
            // from its array alone.
            data.AddRange(x);
        }

        protected void ConstructHeader(DhcpHeader hdr)
        {
            if (hdr == null)
            {
                return;
            }

            // Default-sized arrays give 1+1+1+1+4+2+2+4·4+16+64+128 = 236 header bytes. After the
            // four-byte cookie, the options start at offset 240.
            Forward(new byte[] { hdr.op }, 1);
            Forward(new byte[] { hdr.htype }, 1);
            Forward(new byte[] { hdr.hlen }, 1);
            Forward(new byte[] { hdr.hops }, 1);
            Forward(hdr.xid, 4);
            Forward(hdr.secs, 2);
            Forward(hdr.flags, 2);
            Forward(hdr.ciaddr, 4);
            Forward(hdr.yiaddr, 4);
            Forward(hdr.siaddr, 4);
            Forward(hdr.giaddr, 4);
            Forward(hdr.chaddr, 16);
            Forward(hdr.sname, DhcpHeader.SNAME_LENGTH);
            Forward(hdr.file, 128);
        }

        protected void ConstructMagic()
        {
            Forward(DhcpPacket.MAGIC_COOKIE, DhcpPacket.MAGIC_COOKIE.Length);
        }

        protected void ConstructOptions(Dictionary<byte, DhcpOption> options)
        {
            // A null or empty option set still produces a lone END byte, so the packet is
            // terminated.
            if (options == null || options.Count < 1)
            {
                Forward(new byte[] { (byte)OptionType.END }, 1);

                return;
            }

            Boolean endFlag = false;
            // Options are written in the dictionary's enumeration order. PAD writes only its code,
            // and END writes its code and stops. Every other option writes code, len and value,
            // e.g. 53, 1, type for the message type.
            foreach (DhcpOption op in options.Values)
            {
                Forward(new byte[] { op.code }, 1);
                if (op.code == (byte)OptionType.PAD)
                {
                    continue;
                }
                if (op.code == (byte)OptionType.END)
                {
                    endFlag = true;
                    break;
                }

                Forward(new byte[] { op.len }, 1);
                Forward(op.value, op.len);
            }

            // Replies built by DhcpProtocol add no END option, so END is appended here.
            if (!endFlag)
            {
                Forward(new byte[] { (byte)OptionType.END }, 1);
            }
        }

        public byte[] Construct()
        {
            try
            {
                ConstructHeader(packet.header);
                ConstructMagic();
                ConstructOptions(packet.options);
                byte[] retBytes = new byte[data.Count];
                data.CopyTo(retBytes);

                return retBytes;
            }
            catch (Exception ex)
            {
                Console.Write("Parse dhcp packet error: " + ex.Message);
                return null;
            }
        }
    }
}
