// Stand-in for NativeWifi, the Managed Wifi API (ManagedWifi.dll), which no package registry serves.
// It does not drive a WLAN device: the interfaces are this machine's wireless adapters as
// System.Net.NetworkInformation sees them, and Autoconf only keeps the value set.
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace NativeWifi
{
    public class WlanClient
    {
        public WlanInterface[] Interfaces
        {
            get
            {
                List<WlanInterface> faces = new List<WlanInterface>();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        faces.Add(new WlanInterface(ni));
                    }
                }
                return faces.ToArray();
            }
        }

        public class WlanInterface
        {
            private NetworkInterface ni;

            public WlanInterface(NetworkInterface ni)
            {
                this.ni = ni;
            }

            public string InterfaceName
            {
                get
                {
                    return ni.Name;
                }
            }

            public Guid InterfaceGuid
            {
                get
                {
                    Guid guid;
                    return Guid.TryParse(ni.Id, out guid) ? guid : Guid.Empty;
                }
            }

            public bool Autoconf { get; set; }
        }
    }
}
