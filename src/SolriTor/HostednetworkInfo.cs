/*
 * A mutable record for one hosted network, with an address, SSID, MAC, interface name, public
 * network, two identifier strings and a Wi-Fi Direct flag, each exposed through a plain property.
 * CmdClient.StartHotspot fills Ssid, Mac, Name and IsWifiDirectAp from a server reply.
 */
namespace SolriTor
{
    public class HostednetworkInfo
    {
        /// <summary>
        /// The only field with a non-empty default. Reset does not touch it, so it keeps whatever
        /// value was last assigned.
        /// </summary>
        private string ipAddr = "192.168.137.1";
        private string ssid = "";
        private string mac = "";
        private string name = "";
        private string pubNet = "";
        private string hot_spot_guid = "";
        private string public_sharing_guid = "";

        private bool isWifiDirectAP = false;
        
        public string IpAddr
        {
            get
            {
                return ipAddr;
            }

            set
            {
                ipAddr = value;
            }
        }

        public string Ssid
        {
            get
            {
                return ssid;
            }

            set
            {
                ssid = value;
            }
        }

        public string Mac
        {
            get
            {
                return mac;
            }

            set
            {
                mac = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        public string PubNet
        {
            get
            {
                return pubNet;
            }

            set
            {
                pubNet = value;
            }
        }

        public string hot_spot_id
        {
            get
            {
                return hot_spot_guid;
            }

            set
            {
                hot_spot_guid = value;
            }
        }

        public string public_sharing_id
        {
            get
            {
                return public_sharing_guid;
            }

            set
            {
                public_sharing_guid = value;
            }
        }

        public bool IsWifiDirectAp
        {
            get
            {
                return isWifiDirectAP;
            }

            set
            {
                isWifiDirectAP = value;
            }
        }

        /// <summary>
        /// Clears Ssid, PubNet, Name and Mac to empty strings. IpAddr, both identifiers and
        /// IsWifiDirectAp keep their values, so a reused object still carries the previous
        /// IsWifiDirectAp until StartHotspot sets it again.
        /// </summary>
        public void Reset()
        {
            Ssid = "";
            PubNet = "";
            Name = "";
            Mac = "";
        }
    }
}
