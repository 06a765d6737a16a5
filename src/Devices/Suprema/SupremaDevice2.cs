/*
 * Drives a Suprema device through the BioStar 2 SDK calls exposed by API. Connect sets up one SDK
 * context per instance the first time it runs, registers device callbacks and then connects by IP.
 * The deviceID it receives is the state every later call shares, and Connected is true while it is
 * nonzero. Records come from FetchRecords, which reads log events since a start time out of an
 * unmanaged SDK buffer and turns those with a user ID into TARecords; GetAllRecords adapts its
 * look-back window after failures. Dispose releases the context, and the user-management overrides
 * throw NotImplementedException.
 */
using Suprema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;

namespace RG.BioAcceso.Devices.Suprema
{

    public class SupremaDevice2 : TADevice
    {
        // constants
        public enum DeviceTypes { BioStation = 0, BioEntryPlus, BioLite, XPass, DStation, XStation, BioStation2, XpassSlim, FStation = 10, BioEntryW, XpassSlim2 };

        // BioStation SDK eventhandlers
        private API.OnDeviceFound cbOnDeviceFound;
        /// <summary>
        /// These delegate fields hold the callbacks handed to the native SDK in
        /// InitializeBioStarSDK. Keeping them reachable stops the garbage collector from reclaiming
        /// them while the SDK may still call them.
        /// </summary>
        private API.OnDeviceAccepted cbOnDeviceAccepted;
        private API.OnDeviceConnected cbOnDeviceConnected;
        private API.OnDeviceDisconnected cbOnDeviceDisconnected;

        // global vars
        protected IntPtr sdkContext = IntPtr.Zero;
        protected uint deviceID; // if deviceID is 0, means that device is not connected.
        /// <summary>
        /// Written by the DeviceAccepted callback, which then signals eventWaitHandle. As an
        /// AutoResetEvent, it releases one waiting thread per Set and then resets itself.
        /// </summary>
        private uint deviceIDForServerMode;
        private System.Threading.EventWaitHandle eventWaitHandle = new System.Threading.AutoResetEvent(false);

        /* BioStation SDK event handlers */
        private API.PreferMethod cbPreferMethod;
        private API.GetRootCaFilePath cbGetRootCaFilePath;
        private API.GetServerCaFilePath cbGetServerCaFilePath;
        private API.GetServerPrivateKeyFilePath cbGetServerPrivateKeyFilePath;
        private API.GetPassword cbGetPassword;
        private API.OnErrorOccured cbOnErrorOccured;

		/// <summary>
		/// Not used by this SDK: Connected follows deviceID.
		/// </summary>
		protected int m_Handle = -1;

        public int DeviceType
        {
            get
            {
                return device_type;
            }
            set
            {
                device_type = value;
            }

        }

        #region props
        /// <summary>
        /// Follows deviceID only: Connect sets it through its out parameter, and Disconnect clears
        /// it only when the SDK reports success.
        /// </summary>
        public override bool Connected
        {
            get
            {
                return deviceID != 0;
            }
        }

        /// <summary>
        /// Always -1, because this class never asks the device for a user count.
        /// </summary>
        public override int EnrolledUsersCount
        {
            get 
            {
                return -1; 
            }
        }

        public override uint RecordsCount
        {
            get
            {
                return (uint)m_NumOfLog;
            }
        }
        #endregion

        public SupremaDevice2()
        {
        }
        private int m_NumOfLog;
        private int deviceType;
        private int device_type = (int)DeviceTypes.BioEntryPlus;
        private int tcp_port = 1471;

        /// <summary>
        /// Requires settings with a parsable IP; otherwise it throws NullSettingsException or an
        /// Exception. The address is copied to unmanaged ANSI memory for the native call and freed
        /// on both the success and the failure path.
        /// </summary>
        public override void Connect()
        {
            if (settings == null) { throw new NullSettingsException(); }

            // Each instance initializes the SDK once, in a context of its own that Dispose releases.
            if (!bs_sdk_initialized)
            {
                InitializeBioStarSDK();
            }

            // if you know the IP address/port on which the device is listening for incoming connections,
            // you can try connecting directly.
            string ip_address = settings.IP; 

			IPAddress ip;
			// Parsing first means a bad address throws before any unmanaged memory is allocated.
			if (!IPAddress.TryParse(ip_address, out ip))
			{
				throw new Exception("Invalid ip : " + ip_address);
			}

			// The port is fixed here; settings supplies only the address.
			ushort port = 51211;
			
            Console.WriteLine("Trying to connect to device [ip :{0}, port : {1}]", ip_address, port);
			IntPtr deviceAddr = Marshal.StringToHGlobalAnsi(ip_address);
							
			// The out argument writes the deviceID field directly, so a successful call is what
			// makes Connected true.
			BS2ErrorCode result = (BS2ErrorCode)API.BS2_ConnectDeviceViaIP(sdkContext, deviceAddr, port, out deviceID);
            
			if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                Marshal.FreeHGlobal(deviceAddr);
                throw new Exception(String.Format("Can't connect to device(errorCode : {0}).", result));
            }

            // free allocated memory
            Marshal.FreeHGlobal(deviceAddr);
            Console.WriteLine(">>>> Successfully connected to the device[{0}].", deviceID);
        }

        private void DeviceFound(uint deviceID)
        {
            Console.WriteLine("[CB] Device[{0, 10}] has been found.", deviceID);
        }

        private void DeviceAccepted(uint deviceID)
        {
            Console.WriteLine("[CB] Device[{0, 10}] has been accepted.", deviceID);

            deviceIDForServerMode = deviceID;
            eventWaitHandle.Set();
        }

        private void DeviceConnected(uint deviceID)
        {
            Console.WriteLine("[CB] Device[{0, 10}] has been connected.", deviceID);
        }

        private void DeviceDisconnected(uint deviceID)
        {
            Console.WriteLine("[CB] Device[{0, 10}] has been disconnected.", deviceID);
        }

        /// <summary>
        /// A failed disconnect is only logged. deviceID keeps its value and Connected stays true,
        /// and the caller sees no exception.
        /// </summary>
        public override void Disconnect()
        {
            Console.WriteLine("Trying to discconect device[{0}].", deviceID);

            BS2ErrorCode result = (BS2ErrorCode)API.BS2_DisconnectDevice(sdkContext, deviceID);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                Console.WriteLine("Got error({0}).", result);
            }
            else
                deviceID = 0;
        }

        /// <summary>
        /// Releases the context allocated in InitializeBioStarSDK and drops the callback delegates.
        /// It does not disconnect first, and deviceID and bs_sdk_initialized keep their values.
        /// </summary>
        public override void Dispose()
        {
            API.BS2_ReleaseContext(sdkContext);
            sdkContext = IntPtr.Zero;

            cbOnDeviceFound = null;
            cbOnDeviceAccepted = null;
            cbOnDeviceConnected = null;
            cbOnDeviceDisconnected = null;
        }

        /// <summary>
        /// The device reports its time as a Unix timestamp, and any SDK error becomes an Exception.
        /// </summary>
        public override DateTime GetCurrentTimeAndDate()
        {
            uint device_time;
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetDeviceTime(sdkContext, deviceID, out device_time);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                throw new Exception("Failed to get device time. Got error: " + result.ToString());
            }
            return Util.ConvertFromUnixTimestamp(device_time);
        }

        public override void SyncTimeAndDate(DateTime device_local_time)
        {
            // Convert.ToUInt32 throws OverflowException when the timestamp is negative or does not
            // fit in 32 bits, for example for a date before 1970.
            uint device_time = Convert.ToUInt32(Util.ConvertToUnixTimestamp(device_local_time));
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_SetDeviceTime(sdkContext, deviceID, device_time);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                throw new Exception("Failed to set device time. Got error: " + result.ToString());
            }            
        }

		/// <summary>
		/// The look-back window for GetAllRecords, in days. It starts at 7 and grows by
		/// full_backup_days_increment after each success.
		/// </summary>
		int full_backup_days = 7;
		int full_backup_days_increment = 7;
		/// <summary>
		/// Holds -1 until a fetch fails. After that it holds the window size at that failure, and
		/// growth must stay below it.
		/// </summary>
		int full_backup_days_fails = -1;
        /// <summary>
        /// Example starting from 7: successes raise the window to 14, 21 and 28. A failure at 28
        /// records 28 as the limit and halves the window to 14. Later successes raise it to 21 and
        /// then stop, because 21 + 7 is not below 28. A failure at 7 halves it to 3 by integer
        /// division without setting a limit.
        /// </summary>
        public override TARecord[] GetAllRecords()
        {
			TARecord[] rtn = null;

            try
            {
                rtn = FetchRecords(DateTime.Now.Subtract(new TimeSpan(full_backup_days, 0, 0, 0)));
                if (full_backup_days_fails < 0 || full_backup_days + full_backup_days_increment < full_backup_days_fails)
                {
                    full_backup_days += full_backup_days_increment;
                }
            }
            catch (Exception e)
            {
                // A window no larger than one step does not cap the growth, so it can grow again.
                if (full_backup_days > full_backup_days_increment)
                    full_backup_days_fails = full_backup_days;
                full_backup_days /= 2;
                throw e;
            }

            return rtn;			

        }		

        /// <summary>
        /// Looks back a fixed 24 hours from the local clock, whatever earlier calls returned, so
        /// successive calls can return the same records.
        /// </summary>
        public override TARecord[] GetNewRecords()
        {           
			return FetchRecords(DateTime.Now.Subtract(new TimeSpan(24, 0, 0)));
        }

		/// <summary>
		/// A null start_time passes 0 as the log time. The SDK returns numOfLog BS2Event structures
		/// in an unmanaged array at queryPtr. Each one is copied into a managed struct, and only
		/// events with a user ID become records. An SDK error throws, while a successful call with
		/// no events returns an empty array.
		/// </summary>
		public TARecord[] FetchRecords(DateTime? start_time)
        {
            System.Collections.Generic.List<TARecord> logs = new System.Collections.Generic.List<TARecord>();

			Type eventItemType = typeof(BS2Event);
			int itemSize       = Marshal.SizeOf(eventItemType);
			IntPtr queryPtr    = IntPtr.Zero;
			UInt16 querySize   = 0;

			uint logTime        = start_time.HasValue? Convert.ToUInt32(Util.GetPosixTime((DateTime)start_time)):0;
			uint timeoutSeconds = 0;
			byte maxEventCount  = 0;
			uint numOfLog       = 0;

			// No filter is built, so filterPtr stays IntPtr.Zero and the SDK receives none.
			IntPtr filterPtr = IntPtr.Zero;
			querySize = 4096;
			BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetFilteredLog(sdkContext, deviceID, filterPtr, querySize, logTime, timeoutSeconds, maxEventCount, out queryPtr, out numOfLog);
			if (result == BS2ErrorCode.BS_SDK_SUCCESS)
			{
				if (numOfLog > 0)
				{
					IntPtr eventPtr = queryPtr;
					try
					{
						for (int i = 0; i < numOfLog; ++i)
						{
							BS2Event item = (BS2Event)Marshal.PtrToStructure(eventPtr, eventItemType);

							// door and system events carry no user ID
							if (item.userID[0] != 0)
								logs.Add(ToTARecord(item));

							// Events sit back to back, so event i starts at queryPtr + i ×
							// itemSize, where itemSize is the marshalled size of BS2Event.
							eventPtr = (IntPtr)(eventPtr.ToInt64() + (int)itemSize);
						}
					}
					finally
					{
						// The SDK buffer is released only when events came back.
						API.BS2_ReleaseObject(queryPtr);
					}
				}
			}
			else
			{
				throw new Exception("Failed to fetch records. BS2_SDK error: " + result.ToString());
			}
			if (filterPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(filterPtr);
			}

            return logs.ToArray();
        }

		/// <summary>
		/// Maps the four verify-success event codes to PIN, Card, Fingerprint and Face, and any
		/// other code to Fingerprint0. The user ID bytes are read as ASCII, trailing NULs are
		/// removed and the result is parsed as uint, so a value above 4294967295 also throws.
		/// </summary>
		protected TARecord ToTARecord(BS2Event eventLog)
        {	
			DateTime timestamp = Util.ConvertFromUnixTimestamp(eventLog.dateTime);
			TARecord.AuthenticationTypes auth_mode;
			string enrl_id;

			BS2EventCodeEnum e = (BS2EventCodeEnum)eventLog.code;
			
			//map types
			switch(e)
			{
				case BS2EventCodeEnum.VERIFY_SUCCESS_ID_PIN:
					auth_mode =TARecord.AuthenticationTypes.PIN;
					break;
				case BS2EventCodeEnum.VERIFY_SUCCESS_CARD:
					auth_mode =TARecord.AuthenticationTypes.Card;
					break;
				case BS2EventCodeEnum.VERIFY_SUCCESS_ID_FINGER:
					auth_mode =TARecord.AuthenticationTypes.Fingerprint;
					break;
				case BS2EventCodeEnum.VERIFY_SUCCESS_ID_FACE:
					auth_mode =TARecord.AuthenticationTypes.Face;
					break;
				default:
					auth_mode =TARecord.AuthenticationTypes.Fingerprint0;
					break;
			}
			
			//vuelve el enrolling id en una cadena de chars
			enrl_id = Encoding.ASCII.GetString(eventLog.userID);
			//quita la \0 del final
			char[] removeChars ={'\0'};
			// Only trailing NULs are removed: the bytes '1','2','3',0,0 give "123".
			enrl_id = enrl_id.TrimEnd(removeChars);

            // An empty or non-numeric ID throws; FetchRecords skips the events with no user ID.
            if (enrl_id.Length == 0) { throw new Exception("Blank user ID"); }
			
            // The record carries this instance's deviceID and the timestamp converted with
            // ToLocalTime.
            TARecord rtn = new TARecord(deviceID, 
                                        uint.Parse(enrl_id), 
                                        timestamp.ToLocalTime(),
                                       auth_mode,
                                        0);
            return rtn;
        }

        public override bool AccessIsAllowedToUser(uint user_id)
        {
            throw new NotImplementedException();
        }

        public override void AllowAccessToUser(uint user_id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Clears the entire log on the device; an SDK error throws.
        /// </summary>
        public override void DeleteRecords()
        {
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_ClearLog(sdkContext, deviceID);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                throw new Exception("Failed to clear record log. Got error: " + result.ToString());
            }
        }

        public override void DeleteUser(uint userid)
        {
            throw new NotImplementedException();
        }

        public override void DenyAccessToUser(uint user_id)
        {
            throw new NotImplementedException();
        }

        public override void DownloadAndCacheFingerprints(uint user_id)
        {
            throw new NotImplementedException();
        }

        public override void Enroll(User new_user)
        {
            throw new NotImplementedException();
        }

        public override User[] GetAllUsers(bool clear_cache, bool get_pictures_too, bool get_fingerprints_too, bool get_facial_features_too)
        {
            throw new NotImplementedException();
        }

        public override string GetSerialNumber()
        {
            throw new NotImplementedException();
        }

        public override void UpdateUserData(User user_master_data)
        {
            throw new NotImplementedException();
        }

        public override void WriteFingerprint(uint userid, Fingerprint fingerprint, uint slot)
        {
            throw new NotImplementedException();
        }
        #region private stuf
        private bool bs_sdk_initialized = false;


        /// <summary>
        /// The order matters. The context is allocated and then initialized, and it is released
        /// again if initialization fails, so no half-built context is kept; only after that are the
        /// callbacks registered. A failure to register them is only logged, and the SDK is still
        /// marked as initialized, so Connect will not retry.
        /// </summary>
        private void InitializeBioStarSDK()
        {
            // initialize local vars
            deviceID = 0;

            // print SDK version
            IntPtr version = API.BS2_Version();
            System.Console.WriteLine("SDK version : " + Marshal.PtrToStringAnsi(version));

            // allocate sdk context
            sdkContext = API.BS2_AllocateContext();
            if (sdkContext == IntPtr.Zero) throw new Exception("Can't allocate sdk context.");

            BS2ErrorCode result = (BS2ErrorCode)API.BS2_Initialize(sdkContext);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                API.BS2_ReleaseContext(sdkContext);
                sdkContext = IntPtr.Zero;
                throw new Exception(String.Format("SDK initialization failed with : {0}", result)); 
            }

            // register event handlers
            cbOnDeviceFound = new API.OnDeviceFound(DeviceFound);
            cbOnDeviceAccepted = new API.OnDeviceAccepted(DeviceAccepted);
            cbOnDeviceConnected = new API.OnDeviceConnected(DeviceConnected);
            cbOnDeviceDisconnected = new API.OnDeviceDisconnected(DeviceDisconnected);

            result = (BS2ErrorCode)API.BS2_SetDeviceEventListener(sdkContext, cbOnDeviceFound, cbOnDeviceAccepted, cbOnDeviceConnected, cbOnDeviceDisconnected);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                System.Console.WriteLine("Can't register a callback function/method to a sdk.({0})", result);
            }

            bs_sdk_initialized = true;
        }
        #endregion

	}
}
