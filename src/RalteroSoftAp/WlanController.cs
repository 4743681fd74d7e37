/*
 * Drives the Windows hosted network through the WlanApi imports using one shared instance. Each
 * public method runs OpenHandle, then its native calls, then CloseHandle in a finally block, so
 * _wlanHandle is non-zero only during one public call. Starting needs these steps in order: init
 * settings, enable, connection settings, key, and force start. Queries copy the API-owned buffer
 * into a struct, free the buffer, and wrap the struct in WlanStatus or WlanProperty, which turn
 * the raw bytes into strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using loggers;

namespace RalteroSoftAp{

	public class WlanController{
		/// <summary>
		/// Returns the instance created by the static field initializer, so all callers share one
		/// handle field.
		/// </summary>
		public static WlanController Instance(){
			return _instance;
		}

		/// <summary>
		/// Reuses the handle when the field is already non-zero. Otherwise it requests client
		/// version 2 and resets the field to zero on any failure, so the next call tries again.
		/// </summary>
		protected bool OpenHandle(){
			try{
				if (_wlanHandle != IntPtr.Zero) {
					return true;
				}
				UInt32 NegotiatedVersion = 0;
				UInt32 Result = WlanApi.WlanOpenHandle(2, IntPtr.Zero, out NegotiatedVersion, ref _wlanHandle);
				if(Result != (uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS){
					loger.Instance.Error("WlanOpenHandle failed: " + Result+"--");
                    _wlanHandle = IntPtr.Zero;
					return false;
				}
				return true;
			}catch(Exception ex){
				loger.Instance.Error("WlanOpenHandle error: "+ex.Message);
                _wlanHandle = IntPtr.Zero;
				return false;
			}
		}

		/// <summary>
		/// The finally block clears the field even when closing fails or throws, so the next
		/// OpenHandle requests a fresh handle.
		/// </summary>
		protected bool CloseHandle(){
            if (_wlanHandle == IntPtr.Zero)
            {
                return true;
            }
			try{
				UInt32 Result = WlanApi.WlanCloseHandle(_wlanHandle, IntPtr.Zero);
				if(Result != (uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS){
					loger.Instance.Error("WlanOpenHandle failed: " + Result+"--");
					return false;
				}
				return true;
			}catch(Exception ex){
				loger.Instance.Error("WlanOpenHandle error: "+ex.Message);
				return false;
			}finally{
				_wlanHandle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// The public start method does not check this result and goes on to enable the network
		/// either way.
		/// </summary>
		protected bool InitSetting(){
			WLAN_HOSTED_NETWORK_REASON hostedNetworkReason;
			var resultCode = WlanApi.WlanHostedNetworkInitSettings(_wlanHandle, out hostedNetworkReason , IntPtr.Zero);
			if (resultCode != (uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS) {
				loger.Instance.Error("WlanHostedNetworkInitSettings failed: " +resultCode+"--"+ hostedNetworkReason);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Encodes with the default code page and keeps at most 32 bytes. A 40-byte name gives
		/// uSSIDLength 32 and keeps its first 32 bytes; a 5-byte name gives length 5 and leaves the
		/// other 27 bytes zero.
		/// </summary>
		protected DOT11_SSID getSsid(string ssid){
			byte[] ssidBytes = Encoding.Default.GetBytes(ssid);
			int ssidLength = ssidBytes.Length > DOT11_SSID.DOT11_SSID_MAX_LENGTH ? DOT11_SSID.DOT11_SSID_MAX_LENGTH : ssidBytes.Length;
			var ssidStruct = new DOT11_SSID {
				uSSIDLength = (uint)ssidLength,
				ucSSID = new byte[DOT11_SSID.DOT11_SSID_MAX_LENGTH]
			};
			Buffer.BlockCopy (ssidBytes, 0, ssidStruct.ucSSID, 0, ssidLength);
			return ssidStruct;
		}

		/// <summary>
		/// Writes the 32-bit value 1 into a 4-byte unmanaged buffer for the enable opcode. The
		/// buffer is freed right after the call, before the result is checked.
		/// </summary>
		protected bool SetEnabled(){
			int dwSize = 4;
			int data = 1;
			WLAN_HOSTED_NETWORK_REASON failReason ;
			IntPtr dataPtr = Marshal.AllocHGlobal(dwSize);
            Marshal.WriteInt32(dataPtr, data);
			var resultCode = WlanApi.WlanHostedNetworkSetProperty(_wlanHandle, WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_enable, (uint)dwSize,dataPtr , out failReason,IntPtr.Zero);
			Marshal.FreeHGlobal(dataPtr);
			if (resultCode != (uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS) {
				loger.Instance.Error("WlanHostedNetworkInitSettings SetEnabled failed: " +resultCode+"--" + failReason);
				return false;
			}
			return true;
		}

        /// <summary>
        /// Copies the SSID and peer limit into a 40-byte unmanaged buffer for the
        /// connection_settings opcode. The buffer is freed before the result code is inspected.
        /// </summary>
        protected bool SetProperty(string ssid , uint dwMaxPeers){
			WLAN_HOSTED_NETWORK_REASON failReason ;
			WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS settings = new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS{
				dwMaxNumberOfPeers = dwMaxPeers,
				hostedNetworkSSID = getSsid(ssid),
			};
			int dwSize = Marshal.SizeOf(settings);
			IntPtr settingsPtr = Marshal.AllocHGlobal(dwSize);
			Marshal.StructureToPtr(settings , settingsPtr, true);
			var resultCode = WlanApi.WlanHostedNetworkSetProperty(_wlanHandle , WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings, (uint)dwSize , settingsPtr,out failReason,IntPtr.Zero);
			Marshal.FreeHGlobal(settingsPtr);
			if (resultCode != (uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS) {
				loger.Instance.Error("WlanHostedNetworkInitSettings setting failed: " +resultCode+"--" + failReason);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Appends a null terminator and counts it in the key length, so an 8-character ASCII
		/// passphrase is sent with length 9. The key is set as a passphrase and as persistent.
		/// </summary>
		protected bool SetPin(string pass){
			WLAN_HOSTED_NETWORK_REASON failReason ;
			StringBuilder passPhrase = new StringBuilder(pass);
			passPhrase.Append('\0');
			UInt32 keyLength = (UInt32)Encoding.ASCII.GetByteCount(passPhrase.ToString());
			var resultCode = WlanApi.WlanHostedNetworkSetSecondaryKey(
				_wlanHandle,
				keyLength,
				passPhrase.ToString(),
				true,
				true,
				out failReason,
				IntPtr.Zero
			);
			if (resultCode != (uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS) {
				loger.Instance.Error("WlanHostedNetworkSetSecondaryKey failed: " +resultCode+"--"+ failReason);
				return false;
			}
			return true;
		}

        /// <summary>
        /// Returns the failure reason cast to int, or 0 (the success reason) when the force start
        /// succeeds. The public overload forwards this value unchanged.
        /// </summary>
        protected int StartHostedNetwork()
        {
            WLAN_HOSTED_NETWORK_REASON failReason;
            UInt32 resultCode = WlanApi.WlanHostedNetworkForceStart(_wlanHandle, out failReason, IntPtr.Zero);
            if (resultCode != (uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS)
            {
                loger.Instance.Error("WlanHostedNetworkForceStart failed: " + resultCode + "--" + failReason);
                return (int)failReason;
            }
            loger.Instance.Error("RalteroSoftAp StartHostedNetwork() SUCCESSED");
            return (int)WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success;
        }


		
		/// <summary>
		/// Returns false when the open fails, the stop returns a non-zero code, or an exception
		/// occurs. The handle is closed in every case.
		/// </summary>
		public bool StopHostedNetwork(){
			loger.Instance.Info("RalteroSoftAp StopHostedNetwork");
			try
            {
				if(!OpenHandle()){
					return false;
				}
                WLAN_HOSTED_NETWORK_REASON failReason ;
                var resultCode = WlanApi.WlanHostedNetworkForceStop(_wlanHandle, out failReason, IntPtr.Zero);
                if (resultCode!=(uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS)
                {
                	loger.Instance.Error("WlanHostedNetworkForceStop failed: " +resultCode+"--" + failReason);
					return false;
                }
				loger.Instance.Info("RalteroSoftAp StopHostedNetwork SUCCESSED");
				return true;
            }catch(Exception ex){
				loger.Instance.Error("StopHostedNetwork() failed: " + ex.Message);
				return false;
			}finally{
				CloseHandle();
			}
        }

        /// <summary>
        /// Returns -1 when the open, enable, settings or key step fails or throws; otherwise it
        /// returns the force-start reason, where 0 means started. The peer limit is fixed at 100.
        /// </summary>
        public int StartHostedNetwork(string ssid, string pass){
			loger.Instance.Info("RalteroSoftAp StartHostedNetwork:"+ssid);
			try{
				if(!OpenHandle()){
					return -1;
				}
                InitSetting();
                if (!SetEnabled())
                {
                    return -1;
                }
                if (!SetProperty(ssid, 100))
                {
                    return -1;
                }
                if (!SetPin(pass))
                {
                    return -1;
                }
                return StartHostedNetwork();
            }catch(Exception ex){
				loger.Instance.Error("StartHostedNetwork(string ssid, string pass) failed: " + ex.Message);
				return -1;
			}finally{
				CloseHandle();
			}
        }


		/// <summary>
		/// Starts from a zero-filled status, so on any failure the result has an empty BSSID string
		/// and an empty Guid. On success the API buffer is copied and then freed.
		/// </summary>
		public WlanStatus QueryStatus(){
			loger.Instance.Info("RalteroSoftAp QueryStatus");
			WLAN_HOSTED_NETWORK_STATUS status = new WLAN_HOSTED_NETWORK_STATUS();
			try{
				if(!OpenHandle()){
					return new WlanStatus(status);
				}
				IntPtr statusPtr = IntPtr.Zero;
				UInt32 resultCode = WlanApi.WlanHostedNetworkQueryStatus(_wlanHandle, out statusPtr, IntPtr.Zero);
				if(resultCode!=(uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS){
					loger.Instance.Error("WlanHostedNetworkQueryStatus failed: "+resultCode);
				}else{
					status = (WLAN_HOSTED_NETWORK_STATUS)Marshal.PtrToStructure(statusPtr, typeof(WLAN_HOSTED_NETWORK_STATUS));
					WlanApi.WlanFreeMemory(statusPtr);
				}
			}catch(Exception ex){
				loger.Instance.Error("WlanHostedNetworkQueryStatus error: "+ex.Message);
			}finally{
				CloseHandle();
			}
			return new WlanStatus(status);
		}
		
		/// <summary>
		/// Follows the same pattern as QueryStatus for the connection settings; a failed query
		/// yields an empty SSID string.
		/// </summary>
		public WlanProperty QueryProperty(){
			WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS property = new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS();
			try{
				if(!OpenHandle()){
					return new WlanProperty(property);
				}
				IntPtr settingsPtr = IntPtr.Zero;
				UInt32 nSize = 0;
				WLAN_OPCODE_VALUE_TYPE wlan_opcode_value_type;
				UInt32 resultCode = WlanApi.WlanHostedNetworkQueryProperty(_wlanHandle, WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings, out nSize, out settingsPtr, out wlan_opcode_value_type, IntPtr.Zero);
				if (resultCode != (uint)WLANAPI_ERROR_CODE.ERROR_SUCCESS) {
					Console.WriteLine("WlanHostedNetworkForceStart failed: " + resultCode + "--");
				} else {
					property = (WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS)Marshal.PtrToStructure(settingsPtr, typeof(WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS));
					WlanApi.WlanFreeMemory(settingsPtr);
				}
			}catch(Exception ex){
				loger.Instance.Error("WlanHostedNetworkQueryStatus failed: "+ex.Message);
			}finally{
				CloseHandle();
			}
			return new WlanProperty(property);		
		}

		/// <summary>
		/// Non-zero only between OpenHandle and the CloseHandle in each public method's finally
		/// block.
		/// </summary>
		protected IntPtr _wlanHandle = IntPtr.Zero;
		protected static WlanController _instance = new WlanController();
	}

	public class WlanProperty{
		private WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS _settings;

		public WlanProperty(WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS settings){
			_settings = settings;
		}

		/// <summary>
		/// Decodes all 32 bytes with the default code page and trims NULs from both ends, without
		/// using uSSIDLength. A null array gives an empty string.
		/// </summary>
		public string SSID{
			get{
				if (_settings.hostedNetworkSSID.ucSSID == null) {
					return "";
				}
				var temp = Encoding.Default.GetString(_settings.hostedNetworkSSID.ucSSID);
				return temp.Trim('\0');
			}
		}
	}

	public class WlanStatus{
		private WLAN_HOSTED_NETWORK_STATUS _status;

		public WlanStatus(WLAN_HOSTED_NETWORK_STATUS status){
			_status = status;
		}

		/// <summary>
		/// BitConverter joins the six bytes with hyphens, which are then removed, so bytes 00 1A 2B
		/// 3C 4D 5E become 001A2B3C4D5E. A null array from a failed query gives an empty string.
		/// </summary>
		public string BSSID{
			get{
				if (_status.wlanHostedNetworkBSSID.ucDot11MacAddress == null) {
					return "";
				}
				return BitConverter.ToString(_status.wlanHostedNetworkBSSID.ucDot11MacAddress).Replace("-", "");
			}
		}

		public Guid deviceGuid{
			get{
				return _status.IPDeviceID;
			}
		}
	}


}
