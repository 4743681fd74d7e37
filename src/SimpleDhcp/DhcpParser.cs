/*
 * Reads a received datagram into a DhcpPacket, using a cursor that only moves forward through the
 * buffer. Parse checks the minimum length, then reads the fixed header, the magic cookie and the
 * options in wire order; a wrong cookie or any exception yields null. Forward returns null instead
 * of reading past the end. Because the header and option readers index into its result, a
 * truncated buffer ends in an exception that Parse catches.
 */
using System;
using System.Collections.Generic;

namespace SolriTor.SimpleDhcp
{
    class DhcpParser
    {
        private Byte[] data = null;
        private int idx = 0;

        public DhcpParser(Byte[] d)
        {
            if (d == null)
            {
                throw new NullReferenceException("input parmeter is null.");
            }

            data = d;
            idx = 0;
        }

        protected byte[] Forward(int count)
        {
            // Past the end nothing is copied and idx stays where it is; e.g. with 3 bytes left,
            // Forward(4) returns null.
            if (idx + count > data.Length)
            {
                return null;
            }

            byte[] value = new byte[count];
            Array.Copy(data, idx, value, 0, count);
            idx += count;

            return value;
        }

        protected DhcpHeader ParseHeader()
        {
            DhcpHeader hdr = new DhcpHeader();
            // Indexing a null result would throw, but Parse's length check guarantees all 236
            // header bytes exist.
            hdr.op = Forward(1)[0];
            hdr.htype = Forward(1)[0];
            hdr.hlen = Forward(1)[0];
            hdr.hops = Forward(1)[0];
            hdr.xid = Forward(4);
            hdr.secs = Forward(2);
            hdr.flags = Forward(2);
            hdr.ciaddr = Forward(4); /// Client IP address
            hdr.yiaddr = Forward(4); /// Your (Client) IP address
            hdr.siaddr = Forward(4); /// Server IP address
            hdr.giaddr = Forward(4); /// Relay agent IP address
            hdr.chaddr = Forward(16); /// Client hardware address.

            hdr.sname = Forward(DhcpHeader.SNAME_LENGTH);
            hdr.file = Forward(128);

            return hdr;
        }

        protected Boolean IsEnd()
        {
            return idx >= data.Length;
        }

        protected Dictionary<byte, DhcpOption> ParseOptions()
        {
            Dictionary<byte, DhcpOption> ops = new Dictionary<byte, DhcpOption>();
            while (!IsEnd())
            {
                DhcpOption o = new DhcpOption();
                // A code byte is read on every pass. PAD advances one byte and loops, and END
                // stops even if bytes remain.
                o.code = Forward(1)[0];
                if (o.code == (byte)OptionType.PAD)
                {
                    continue;
                }
                if (o.code == (byte)OptionType.END)
                {
                    break;
                }

                // If the buffer ends right after a code byte, Forward returns null and [0] throws,
                // failing the whole parse. A len larger than the remaining bytes leaves value null
                // instead.
                o.len = Forward(1)[0];
                o.value = Forward(o.len);

                // Duplicate codes keep the first occurrence; later ones are read and dropped.
                if (!ops.ContainsKey(o.code))
                {
                    ops.Add(o.code, o);
                }
            }

            return ops;
        }

        protected byte[] ParseMagic()
        {
            return Forward(DhcpPacket.MAGIC_COOKIE.Length);
        }

        protected Boolean IsRightMagic(byte[] x)
        {
            if (x == null || x.Length != DhcpPacket.MAGIC_COOKIE.Length)
            {
                return false;
            }

            for(int i = 0; i < DhcpPacket.MAGIC_COOKIE.Length; ++i)
            {
                if(x[i] != DhcpPacket.MAGIC_COOKIE[i])
                {
                    return false;
                }
            }

            return true;
        }

        public DhcpPacket Parse()
        {
            // 256 bytes covers the 236-byte header plus the 4-byte cookie, and leaves at least 16
            // bytes for options.
            if (data.Length < 256)
            {
                return null;
            }

            try
            {
                DhcpPacket pkt = new DhcpPacket();
                pkt.header = ParseHeader();
                pkt.magic = ParseMagic();
                // A plain BOOTP datagram of sufficient size passes the length check and is
                // rejected here by its cookie.
                if (!IsRightMagic(pkt.magic))
                {
                    return null;
                }

                pkt.options = ParseOptions();
                return pkt;
            }
            catch(Exception ex)
            {
                Console.Write("Parse dhcp packet error: " + ex.Message);
                return null;
            }
        }
    }
}
