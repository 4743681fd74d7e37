/*
 * Lists the host's network adapters through the Win32 GetAdaptersAddresses call, copying each
 * adapter's friendly name and unicast IP addresses into managed structs. GetIPAdapters calls the
 * API twice: first with no buffer to learn the size it needs, then into an unmanaged buffer that
 * it frees before returning or throwing. It walks the native linked list of adapters through Next,
 * and inside each adapter the list of unicast addresses, turning each sockaddr into an IPAddress
 * with ToIPAddress. The native structs declare only their leading fields, enough for
 * PtrToStructure to reach the pointers that are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace SolriTor
{
    public static class IpHlpApi
    {
        /// <summary>
        /// Passed as the family filter to GetAdaptersAddresses and compared with a sockaddr's
        /// family field; 23 is the Windows value for IPv6.
        /// </summary>
        public enum FAMILY : uint
        {
            AF_INET = 2,
            AF_INET6 = 23
        }

        /// <summary>
        /// an adapter as GetAdaptersAddresses lists it, copied out of the native buffer.
        /// </summary>
        public struct IP_ADAPTER_ADDRESSES
        {
            public string FriendlyName;
            public IList<IPAddress> UnicastAddresses;
        }

        // the SDK's IP_ADAPTER_ADDRESSES, up to FriendlyName
        [StructLayout(LayoutKind.Sequential)]
        private struct NATIVE_ADAPTER_ADDRESSES
        {
            public uint Length;
            public uint IfIndex;
            public IntPtr Next;
            public IntPtr AdapterName;
            public IntPtr FirstUnicastAddress;
            public IntPtr FirstAnycastAddress;
            public IntPtr FirstMulticastAddress;
            public IntPtr FirstDnsServerAddress;
            public IntPtr DnsSuffix;
            public IntPtr Description;
            /// <summary>
            /// The native field is a pointer to a wide string, and marshaling copies it into a
            /// managed string, so it stays valid after the buffer is freed.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FriendlyName;
        }

        // the SDK's IP_ADAPTER_UNICAST_ADDRESS, up to its SOCKET_ADDRESS's sockaddr pointer
        [StructLayout(LayoutKind.Sequential)]
        private struct NATIVE_UNICAST_ADDRESS
        {
            public uint Length;
            public uint Flags;
            public IntPtr Next;
            public IntPtr lpSockaddr;
        }

        private const uint ERROR_BUFFER_OVERFLOW = 111;

        [DllImport("iphlpapi.dll")]
        private static extern uint GetAdaptersAddresses(FAMILY family, uint flags, IntPtr reserved, IntPtr adapterAddresses, ref uint size);

        public static IList<IP_ADAPTER_ADDRESSES> GetIPAdapters(FAMILY family)
        {
            uint size = 0;
            // With a null buffer and size 0, the call is expected to return ERROR_BUFFER_OVERFLOW
            // and set size to the bytes it needs; any other code is thrown as a Win32Exception.
            uint ret = GetAdaptersAddresses(family, 0, IntPtr.Zero, IntPtr.Zero, ref size);
            if (ret != ERROR_BUFFER_OVERFLOW)
            {
                throw new Win32Exception((int)ret);
            }

            IntPtr buf = Marshal.AllocHGlobal((int)size);
            try
            {
                // Fills buf with the linked adapter records; any nonzero result is an error code.
                ret = GetAdaptersAddresses(family, 0, IntPtr.Zero, buf, ref size);
                if (ret != 0)
                {
                    throw new Win32Exception((int)ret);
                }

                List<IP_ADAPTER_ADDRESSES> adapters = new List<IP_ADAPTER_ADDRESSES>();
                // Each record's Next points to the following adapter inside buf, and the last one
                // holds null.
                for (IntPtr p = buf; p != IntPtr.Zero; )
                {
                    NATIVE_ADAPTER_ADDRESSES native = (NATIVE_ADAPTER_ADDRESSES)Marshal.PtrToStructure(p, typeof(NATIVE_ADAPTER_ADDRESSES));
                    IP_ADAPTER_ADDRESSES adapter = new IP_ADAPTER_ADDRESSES();
                    adapter.FriendlyName = native.FriendlyName;
                    adapter.UnicastAddresses = new List<IPAddress>();
                    for (IntPtr u = native.FirstUnicastAddress; u != IntPtr.Zero; )
                    {
                        NATIVE_UNICAST_ADDRESS unicast = (NATIVE_UNICAST_ADDRESS)Marshal.PtrToStructure(u, typeof(NATIVE_UNICAST_ADDRESS));
                        adapter.UnicastAddresses.Add(ToIPAddress(unicast.lpSockaddr));
                        u = unicast.Next;
                    }
                    adapters.Add(adapter);
                    p = native.Next;
                }
                return adapters;
            }
            finally
            {
                // Runs after the names and addresses have been copied into managed objects, so the
                // returned list holds nothing that points into buf.
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// A default IP_ADAPTER_ADDRESSES has null UnicastAddresses, and in that case the caller
        /// gets an empty list.
        /// </summary>
        public static IList<IPAddress> GetUnicastIPAddresses(IP_ADAPTER_ADDRESSES adapter)
        {
            return adapter.UnicastAddresses ?? new List<IPAddress>();
        }

        // sockaddr_in holds the address after family and port; sockaddr_in6 after family, port and flow info
        private static IPAddress ToIPAddress(IntPtr sockaddr)
        {
            // The first 16 bits hold the family, and any value other than AF_INET6 is read as
            // IPv4. For IPv4, 4 bytes are copied from offset 4, after the 2-byte family and the
            // 2-byte port. For IPv6, 16 bytes are copied from offset 8, after the family, the port
            // and the 4-byte flow info.
            bool isV6 = Marshal.ReadInt16(sockaddr) == (short)FAMILY.AF_INET6;
            byte[] address = new byte[isV6 ? 16 : 4];
            Marshal.Copy(sockaddr + (isV6 ? 8 : 4), address, 0, address.Length);
            return new IPAddress(address);
        }
    }
}
