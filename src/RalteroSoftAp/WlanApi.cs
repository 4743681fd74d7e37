/*
 * Declares the managed versions of the native Wi-Fi hosted network types and the wlanapi.dll entry
 * points that WlanController calls. Enum values cross the native boundary as plain integers, so
 * their order and explicit values must match the native definitions. Sequential structs are copied
 * field by field to and from unmanaged buffers by Marshal. Fixed-size arrays use ByValArray so
 * they sit inside the struct rather than behind a pointer. Every import returns a UInt32 code that
 * callers compare with ERROR_SUCCESS, and buffers allocated by the API are released through
 * WlanFreeMemory.
 */
using System;
using System.Runtime.InteropServices;

namespace RalteroSoftAp
{
    /// <summary>
    /// Only the zero success code is named; the controller treats any other return value as a
    /// failure and logs it as a raw number.
    /// </summary>
    public enum WLANAPI_ERROR_CODE : uint
    {
        ERROR_SUCCESS = 0,
    }

    /// <summary>
    /// Returned by WlanHostedNetworkQueryProperty next to the property data. The values use
    /// implicit numbering from zero, so inserting a member would shift every later value.
    /// </summary>
    public enum WLAN_OPCODE_VALUE_TYPE
    {
        wlan_opcode_value_type_query_only = 0,
        wlan_opcode_value_type_set_by_group_policy,
        wlan_opcode_value_type_set_by_user,
        wlan_opcode_value_type_invalid
    }

    /// <summary>
    /// Selects which property a set or query call works on. The controller uses connection_settings
    /// with a WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS buffer, and enable with a 4-byte integer.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_OPCODE
    {
        wlan_hosted_network_opcode_connection_settings,
        wlan_hosted_network_opcode_security_settings,
        wlan_hosted_network_opcode_station_profile,
        wlan_hosted_network_opcode_enable
    }

    /// <summary>
    /// A zero-filled status, as returned by a failed query, reads as unavailable.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_STATE
    {
        wlan_hosted_network_unavailable,
        wlan_hosted_network_idle,
        wlan_hosted_network_active
    }

    public enum WLAN_HOSTED_NETWORK_PEER_AUTH_STATE
    {
        wlan_hosted_network_peer_state_invalid,
        wlan_hosted_network_peer_state_authenticated
    }

    /// <summary>
    /// Filled through out parameters to explain a failure. The controller's StartHostedNetwork
    /// returns this value cast to int, so success maps to 0.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_REASON
    {
        wlan_hosted_network_reason_success,
        wlan_hosted_network_reason_unspecified,
        wlan_hosted_network_reason_bad_parameters,
        wlan_hosted_network_reason_service_shutting_down,
        wlan_hosted_network_reason_insufficient_resources,
        wlan_hosted_network_reason_elevation_required,
        wlan_hosted_network_reason_read_only,
        wlan_hosted_network_reason_persistence_failed,
        wlan_hosted_network_reason_crypt_error,
        wlan_hosted_network_reason_impersonation,
        wlan_hosted_network_reason_stop_before_start,
        wlan_hosted_network_reason_interface_available,
        wlan_hosted_network_reason_interface_unavailable,
        wlan_hosted_network_reason_miniport_stopped,
        wlan_hosted_network_reason_miniport_started,
        wlan_hosted_network_reason_incompatible_connection_started,
        wlan_hosted_network_reason_incompatible_connection_stopped,
        wlan_hosted_network_reason_user_action,
        wlan_hosted_network_reason_client_abort,
        wlan_hosted_network_reason_ap_start_failed,
        wlan_hosted_network_reason_peer_arrived,
        wlan_hosted_network_reason_peer_departed,
        wlan_hosted_network_reason_peer_timeout,
        wlan_hosted_network_reason_gp_denied,
        wlan_hosted_network_reason_service_unavailable,
        wlan_hosted_network_reason_device_change,
        wlan_hosted_network_reason_properties_change,
        wlan_hosted_network_reason_virtual_station_blocking_use,
        wlan_hosted_network_reason_service_available_on_virtual_station
    }

    public struct WLAN_HOSTED_NETWORK_PEER_STATE
    {
        DOT11_MAC_ADDRESS PeerMacAddress;   // MAC address of the associated station.
        WLAN_HOSTED_NETWORK_PEER_AUTH_STATE PeerAuthState;  // Authentication state of the peer.
    }

    /***********************
    * Complex struct types *
    ***********************/
    [StructLayout(LayoutKind.Sequential)]
    public struct NDIS_OBJECT_HEADER
    {
        public byte Type;
        public byte Revision;
        public ushort Size;
    }

    public enum DOT11_BSS_TYPE
    {
        dot11_BSS_type_infrastructure = 1,
        dot11_BSS_type_independent = 2,
        dot11_BSS_type_any = 3
    }

    /// <summary>
    /// With ByValArray and SizeConst 6, the address bytes are part of the struct itself, so reading
    /// a status from native memory yields a 6-element array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DOT11_MAC_ADDRESS
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] ucDot11MacAddress;
    }

    /// <summary>
    /// Pack = 1 removes padding, so the two counters directly follow the 4-byte header. BSSIDs is
    /// declared with one element, so marshalling copies only the first address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DOT11_BSSID_LIST
    {
        NDIS_OBJECT_HEADER Header;
        public UInt32 uNumOfEntries;
        public UInt32 uTotalNumOfEntries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public DOT11_MAC_ADDRESS[] BSSIDs;
    }

    /// <summary>
    /// A flags enum whose bits can be combined with |. All covers the low 16 bits, which include
    /// ACM, MSM, Security and IHV.
    /// </summary>
    [Flags]
    public enum WLAN_NOTIFICATION_SOURCE : uint
    {
        None = 0,
        All = 0X0000FFFF,
        ACM = 0x00000008,
        MSM = 0x00000010,
        Security = 0x00000020,
        IHV = 0x00000040
    }

    /// <summary>
    /// uSSIDLength says how many leading bytes of the fixed 32-byte ucSSID buffer are meaningful.
    /// The marshalled size is 4 + 32 = 36 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DOT11_SSID
    {
        public const int DOT11_SSID_MAX_LENGTH = 32;
        public UInt32 uSSIDLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOT11_SSID_MAX_LENGTH)]
        public byte[] ucSSID;
    }

    public enum WLAN_CONNECTION_MODE
    {
        wlan_connection_mode_profile,
        wlan_connection_mode_temporary_profile,
        wlan_connection_mode_discovery_secure,
        wlan_connection_mode_discovery_unsecure,
        wlan_connection_mode_auto,
        wlan_connection_mode_invalid
    }

    /// <summary>
    /// Written by SetProperty and read back by QueryProperty for the connection_settings opcode.
    /// Marshal.SizeOf gives 36 + 4 = 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
    {
        public DOT11_SSID hostedNetworkSSID;
        public UInt32 dwMaxNumberOfPeers;
    }

    /// <summary>
    /// Copied from the pointer returned by WlanHostedNetworkQueryStatus. PeerList holds one
    /// element, so only the first peer entry is copied even when dwNumberOfPeers is larger.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_STATUS
    {
        public WLAN_HOSTED_NETWORK_STATE HostedNetworkState;
        public Guid IPDeviceID;
        public DOT11_MAC_ADDRESS wlanHostedNetworkBSSID;
        public UInt32 dot11PhyType;
        public UInt32 ulChannelFrequency;
        public UInt32 dwNumberOfPeers;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public WLAN_HOSTED_NETWORK_PEER_STATE[] PeerList;
    }

    /// <summary>
    /// Every call other than WlanOpenHandle needs the client handle that WlanOpenHandle returns,
    /// and that handle is released with WlanCloseHandle.
    /// </summary>
    public static class WlanApi
    {
        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanOpenHandle(UInt32 dwClientVersion, IntPtr pReserved, out UInt32 pdwNegotiatedVersion, ref IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkInitSettings(IntPtr hClientHandle, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkSetProperty(IntPtr hClientHandle, WLAN_HOSTED_NETWORK_OPCODE OpCode, UInt32 dwDataSize, IntPtr pvData, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        /// <summary>
        /// The key string is marshalled as a null-terminated ANSI string, and the two bools as
        /// 4-byte Win32 BOOLs by default. dwKeyLength is supplied by the caller.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkSetSecondaryKey(IntPtr hClientHandle, UInt32 dwKeyLength, [MarshalAs(UnmanagedType.LPStr)] string pucKeyData, bool bIsPassPhrase, bool bPersistent, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkForceStart(IntPtr hClientHandle, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkForceStop(IntPtr hClientHandle, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        /// <summary>
        /// On success the pointer refers to memory owned by the API, which must be copied out and
        /// then passed to WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkQueryStatus(IntPtr hClientHandle, out IntPtr ppWlanHostedNetworkStatus, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkQueryProperty(IntPtr hClientHandle, WLAN_HOSTED_NETWORK_OPCODE OpCode, out UInt32 pdwDataSize, out IntPtr ppvData, out WLAN_OPCODE_VALUE_TYPE pWlanOpcodeValueType, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr pMemory);
    }
}
