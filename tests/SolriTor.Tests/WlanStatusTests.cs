using System;
using System.Runtime.InteropServices;
using RalteroSoftAp;
using Xunit;

namespace SolriTor.Tests
{
    public class WlanStatusTests
    {
        [Fact]
        public void BssidIsTheMacAddrToStringFormOrEmpty()
        {
            // a WLAN_HOSTED_NETWORK_STATUS as wlanapi.dll lays it out: state, IP device GUID at 4, BSSID at 20
            Guid device = Guid.NewGuid();
            byte[] native = new byte[52];
            native[0] = (byte)WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active;
            device.ToByteArray().CopyTo(native, 4);
            new byte[] { 0x00, 0xDC, 0xEE, 0x86, 0x36, 0xC1 }.CopyTo(native, 20);
            IntPtr ptr = Marshal.AllocHGlobal(native.Length);
            Marshal.Copy(native, 0, ptr, native.Length);
            WLAN_HOSTED_NETWORK_STATUS status = (WLAN_HOSTED_NETWORK_STATUS)Marshal.PtrToStructure(ptr, typeof(WLAN_HOSTED_NETWORK_STATUS));
            Marshal.FreeHGlobal(ptr);

            WlanStatus ws = new WlanStatus(status);
            Assert.Equal("00DCEE8636C1", ws.BSSID);
            Assert.Equal(device, ws.deviceGuid);

            Assert.Equal("", new WlanStatus(new WLAN_HOSTED_NETWORK_STATUS()).BSSID);
            Assert.Equal("", WlanController.Instance().QueryStatus().BSSID);
        }
    }
}
