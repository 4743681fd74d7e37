using System;
using System.Text;

namespace SolriTor.SimpleDhcp
{
    /// <summary>
    /// One type-length-value option. PAD and END carry only a code.
    /// </summary>
    class DhcpOption
    {
        public DhcpOption()
        {
            code = 0;
            len = 0;
            value = null;
        }

        public byte code;
        /// <summary>
        /// Written to the wire as is, so it must equal value.Length for the bytes to line up.
        /// </summary>
        public byte len;
        public byte[] value;

        public override string ToString()
        {
            try
            {
                StringBuilder optionStr = new StringBuilder();
                optionStr.AppendFormat("Tag:{0:d}\r\n", code);
                optionStr.AppendFormat("Length:{0:d}\r\n", len);
                if (value != null)
                {
                    // An empty value array throws here, and the catch returns an empty string.
                    String valueStr = String.Format("{0:x}", value[0]);
                    // Dot-separated hex without padding: {192, 168, 1, 1} with len 4 gives
                    // "c0.a8.1.1".
                    for (int i = 1; i < len && i < 256; ++i)
                    {
                        valueStr += String.Format(".{0:x}", value[i]);
                    }
                    optionStr.AppendLine(valueStr);
                }

                return optionStr.ToString();
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error("DhcpOption ToString Error: " + ex.Message);
                return "";
            }
        }

        //        Pad
        //   Code
        //  +-----+
        //  |  0  |
        //  +-----+

        /// End
        //   Code
        //  +-----+
        //  | 255 |
        //  +-----+

        //Requested IP Address
        //   Code   Len         Address
        //  +-----+-----+-----+-----+-----+-----+
        //  |  50 |  4  |  a1 |  a2 |  a3 | a4  |
        //  +-----+-----+-----+-----+-----+-----+

        /// IP Address Lease Time
        //   Code   Len         Lease Time
        //  +-----+-----+-----+-----+-----+-----+
        //  |  51 |  4  |  t1 |  t2 |  t3 |  t4 |
        //  +-----+-----+-----+-----+-----+-----+

        /// DHCP Message Type
        //   Code   Len  Type
        //  +-----+-----+-----+
        //  |  53 |  1  | 1-8 |
        //  +-----+-----+-----+

        /// Subnet Mask
        //   Code   Len          Subnet Mask
        //  +-----+-----+-----+-----+-----+-----+
        //  |  1  |  4  |  m1 |  m2 |  m3 |  m4 |
        //  +-----+-----+-----+-----+-----+-----+

        /// Router Option
        //   Code   Len       Address 1
        //  +-----+-----+-----+-----+-----+-----+
        //  |  3  |  4  |  r1 |  r2 |  r3 |  r4 |
        //  +-----+-----+-----+-----+-----+-----+

        /// Server Identifier
        //   Code   Len         IP address
        //  +-----+-----+-----+-----+-----+-----+
        //  |  54 |  4  |  a1 |  a2 |  a3 | a4  |
        //  +-----+-----+-----+-----+-----+-----+

        //Domain Name Server Option
        //   Code   Len         Address 1               Address 2
        //  +-----+-----+-----+-----+-----+-----+-----+-----+--
        //  |  6  |  n  |  a1 |  a2 |  a3 |  a4 |  a1 |  a2 |  ...
        //  +-----+-----+-----+-----+-----+-----+-----+-----+--
    }
}
