/*
 * Calls Zoom's native audio SDK and turns its answers into .NET values and events.
 * InitializeZoomSDK has to succeed first, because only then are the two response callbacks
 * registered. Every response arrives through them as a pointer to a sequential struct, which is
 * copied and raised as OnAudioResponseDataChange or OnMultiCallAudioResponseDataChange. Commands
 * go out as the numeric value of ZoomAudioCmdData, either alone or with a UTF-8 call id. Text
 * results are read into a fixed buffer by ReadText, and the multi-call table comes back as JSON
 * that GetMultiCallInfo parses into MultiCallAudioInfo values. A Bluetooth device status is
 * validated, snapshotted and flattened into a native struct whose flags are ints.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Autofac;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Zoom's native audio SDK through P/Invoke. Each audio response the SDK calls back with is
    /// raised as an event; the callback delegates are kept in fields for as long as the native
    /// side holds them.
    /// </summary>
    public class ApiWrapper : IApiWrapper
    {
        /// <summary>
        /// Passed to every log call as the class tag.
        /// </summary>
        private const string ClassName = nameof(ApiWrapper);
        /// <summary>
        /// DllImport resolves this with the platform's usual file naming, so on Windows it loads
        /// zoomsdk.dll.
        /// </summary>
        private const string ZoomSdkLibrary = "zoomsdk";
        /// <summary>
        /// Capacity, in characters, of the buffer each text read gets; the same number is passed to
        /// the native call as the buffer size.
        /// </summary>
        private const int TEXT_BUFFER_SIZE = 8192;

        private readonly ILogger logger;
        /// <summary>
        /// Created once in the constructor, so the instances handed to the native side in
        /// InitializeZoomSDK are the ones these fields keep reachable.
        /// </summary>
        private readonly AudioCallBackFunc audioCallBack;
        private readonly MultiCallAudioCallBackFunc multiCallAudioCallBack;

        public event EventHandler<AudioResponseDataEventArgs> OnAudioResponseDataChange;
        public event EventHandler<MultiCallAudioResponseDataEventArgs> OnMultiCallAudioResponseDataChange;

        /// <summary>
        /// The logger comes from the container, so IocContainer.Container must be built before an
        /// ApiWrapper is made.
        /// </summary>
        public ApiWrapper()
        {
            logger = IocContainer.Container.Resolve<ILogger>();
            audioCallBack = OnAudioCallBack;
            multiCallAudioCallBack = OnMultiCallAudioCallBack;
        }

        public bool InitializeZoomSDK()
        {
            // The native calls return ints used as C booleans, where nonzero is true. Callbacks
            // are registered only after a successful initialize; after a failure none are, and no
            // responses will be raised.
            bool initialized = zoomsdk_initialize() != 0;
            if (initialized)
            {
                zoomsdk_register_audio_callback(audioCallBack);
                zoomsdk_register_multi_call_audio_callback(multiCallAudioCallBack);
            }
            LoggingHelper.Log(logger, $"initialized={initialized}", ClassName);
            return initialized;
        }

        public bool IsZoomRunning()
        {
            // Nonzero means the client is running.
            return zoomsdk_is_running() != 0;
        }

        public void UnintializeZoomSDK()
        {
            // Logged with an empty message. The callbacks registered at initialize are not
            // unregistered here.
            LoggingHelper.Log(logger, "", ClassName);
            zoomsdk_uninitialize();
        }

        public void SetAudioCommand(ZoomAudioCmdData cmdData)
        {
            LoggingHelper.Log(logger, $"{cmdData}", ClassName);
            // The native side receives the enum's numeric value, so ZoomAudioCmdData's values have
            // to match the SDK's.
            zoomsdk_set_audio_command((int)cmdData);
        }

        public void SetAudioCommandForMultiCall(ZoomAudioCmdData cmdData, string callId)
        {
            LoggingHelper.Log(logger, $"{cmdData}, callId={callId}", ClassName);
            // The call id goes out as a UTF-8 string, as declared in the import below.
            zoomsdk_set_audio_command_for_multi_call((int)cmdData, callId);
        }

        public bool SetAudioDevice(string deviceFriendlyName, Guid deviceGuid, string vendorId, string productId)
        {
            // Guid.ToString() uses the D format: 32 hex digits in hyphen-separated groups, with no
            // braces.
            bool result = zoomsdk_set_audio_device(deviceFriendlyName, deviceGuid.ToString(), vendorId, productId) != 0;
            LoggingHelper.Log(logger, $"{deviceFriendlyName} {deviceGuid} {vendorId} {productId}: {result}", ClassName);
            return result;
        }

        public ZoomSdkErrorCode EnableMultiCallControl()
        {
            // The int is cast straight to ZoomSdkErrorCode, so a code with no named member passes
            // through as its number.
            var result = (ZoomSdkErrorCode)zoomsdk_enable_multi_call_control();
            LoggingHelper.Log(logger, $"{result}", ClassName);
            return result;
        }

        public ZoomSdkErrorCode GetZoomClientVersion(out string version)
        {
            // After a failed read, version is null and the log shows nothing after the code.
            var result = ReadText(zoomsdk_get_client_version, out version);
            LoggingHelper.Log(logger, $"{result}: {version}", ClassName);
            return result;
        }

        public ZoomSdkErrorCode GetMultiCallInfoJson(out string json)
        {
            // Not logged here; GetMultiCallInfo logs the text after parsing it.
            return ReadText(zoomsdk_get_multi_call_info_json, out json);
        }

        public ZoomSdkErrorCode GetMultiCallInfo(out MultiCallAudioInfo[] callInfos)
        {
            // Set before anything can fail, so callers get an empty array, never null, on each
            // failure path.
            callInfos = Array.Empty<MultiCallAudioInfo>();
            var result = GetMultiCallInfoJson(out string json);
            if (result != ZoomSdkErrorCode.Success)
            {
                return result;
            }

            try
            {
                // The text must be a JSON array of objects, each with an integer audioStatus, a
                // string callId and a boolean mute; other properties are ignored. callInfos is
                // assigned only once ToArray finishes, so a parse failure partway through leaves
                // the empty array.
                using (var document = JsonDocument.Parse(json))
                {
                    callInfos = document.RootElement.EnumerateArray()
                        .Select(call => new MultiCallAudioInfo(
                            (ZoomAudioCmdData)call.GetProperty("audioStatus").GetInt32(),
                            call.GetProperty("callId").GetString(),
                            call.GetProperty("mute").GetBoolean()))
                        .ToArray();
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is System.Collections.Generic.KeyNotFoundException)
            {
                // JsonException covers malformed text. InvalidOperationException covers a root
                // that is not an array or a property of the wrong JSON kind, and
                // KeyNotFoundException covers a missing property. Each is logged with the raw text
                // and reported as Failed.
                LoggingHelper.Log(logger, $"Invalid multi-call info '{json}': {ex.Message}", ClassName);
                return ZoomSdkErrorCode.Failed;
            }

            LoggingHelper.Log(logger, $"{callInfos.Length} call(s): {json}", ClassName);
            // result is Success here, since any other code returned earlier.
            return result;
        }

        /// <summary>
        /// A status that fails ValidateStringLengths is refused; one that passes is sent as a
        /// snapshot, so later changes cannot race the native copy.
        /// </summary>
        public ZoomSdkErrorCode NotifyBluetoothDeviceStatus(ZoomBTDeviceStatus status)
        {
            // A null status is refused the same way as one whose strings fail the length check.
            if (status == null || !status.ValidateStringLengths())
            {
                LoggingHelper.Log(logger, "Status refused: invalid string lengths", ClassName);
                return ZoomSdkErrorCode.InvalidParameter;
            }

            var snapshot = status.CreateSnapshot();
            // Flags become 1 or 0 and RFQuality becomes its enum number, since the native struct
            // holds ints. Every value is taken from the snapshot, not from status.
            var data = new BluetoothDeviceStatusData
            {
                BatteryLevel = snapshot.BatteryLevel,
                IsBatteryLow = snapshot.IsBatteryLow ? 1 : 0,
                RFQuality = (int)snapshot.RFQuality,
                IsInRange = snapshot.IsInRange ? 1 : 0,
                IsConnectedByDongle = snapshot.IsConnectedByDongle ? 1 : 0,
                DeviceName = snapshot.DeviceName,
                DongleName = snapshot.DongleName,
                DeviceGUID = snapshot.DeviceGUID,
                DeviceModelName = snapshot.DeviceModelName,
                DongleFWVersion = snapshot.DongleFWVersion,
                HeadsetFWVersion = snapshot.HeadsetFWVersion,
                DongleProductID = snapshot.DongleProductID,
                HeadsetProductID = snapshot.HeadsetProductID
            };
            // Passed by reference; the strings are marshalled as UTF-8 copies that last only for
            // the call.
            var result = (ZoomSdkErrorCode)zoomsdk_notify_bluetooth_device_status(ref data);
            LoggingHelper.Log(logger, $"{result}", ClassName);
            return result;
        }

        /// <summary>
        /// Runs when the SDK calls back. PtrToStructure copies the three ints and the five UTF-8
        /// strings into a managed struct, so nothing is read through the pointer after this line. A
        /// nonzero Result becomes the event's success flag, and the event is raised only when a
        /// handler is attached.
        /// </summary>
        private void OnAudioCallBack(IntPtr audioData)
        {
            var data = Marshal.PtrToStructure<AudioResponseData>(audioData);
            LoggingHelper.Log(logger, $"{(ZoomAudioCmdData)data.AudioStatus}, result={data.Result}, device={data.DeviceName}", ClassName);
            OnAudioResponseDataChange?.Invoke(this, new AudioResponseDataEventArgs(data.Result != 0, data.ErrorCode, (ZoomAudioCmdData)data.AudioStatus,
                data.DeviceName, data.DeviceGuid, data.ErrorInfo, data.UsbVid, data.UsbPid));
        }

        /// <summary>
        /// Works like OnAudioCallBack, with the call id of the response taken from the struct's
        /// fourth field.
        /// </summary>
        private void OnMultiCallAudioCallBack(IntPtr multiCallAudioData)
        {
            var data = Marshal.PtrToStructure<MultiCallAudioResponseData>(multiCallAudioData);
            LoggingHelper.Log(logger, $"{(ZoomAudioCmdData)data.AudioStatus}, callId={data.CallId}, result={data.Result}, device={data.DeviceName}", ClassName);
            OnMultiCallAudioResponseDataChange?.Invoke(this, new MultiCallAudioResponseDataEventArgs(data.Result != 0, data.ErrorCode, (ZoomAudioCmdData)data.AudioStatus,
                data.CallId, data.DeviceName, data.DeviceGuid, data.ErrorInfo, data.UsbVid, data.UsbPid));
        }

        /// <summary>
        /// read receives the buffer and its capacity and returns an SDK code. text is filled only
        /// on Success and is null otherwise.
        /// </summary>
        private static ZoomSdkErrorCode ReadText(Func<StringBuilder, int, int> read, out string text)
        {
            var buffer = new StringBuilder(TEXT_BUFFER_SIZE);
            var result = (ZoomSdkErrorCode)read(buffer, buffer.Capacity);
            text = result == ZoomSdkErrorCode.Success ? buffer.ToString() : null;
            return result;
        }

        #region Native SDK
        /// <summary>
        /// Sequential layout: the field order and types have to match the native struct exactly,
        /// since it is read from native memory field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AudioResponseData
        {
            public int Result;
            public int ErrorCode;
            public int AudioStatus;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DeviceName;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DeviceGuid;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string ErrorInfo;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string UsbVid;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string UsbPid;
        }

        /// <summary>
        /// Same as AudioResponseData with the call id inserted after the three ints, which moves
        /// every later string by one field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MultiCallAudioResponseData
        {
            public int Result;
            public int ErrorCode;
            public int AudioStatus;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string CallId;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DeviceName;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DeviceGuid;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string ErrorInfo;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string UsbVid;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string UsbPid;
        }

        /// <summary>
        /// Flags are ints holding 1 or 0, as NotifyBluetoothDeviceStatus sets them, and the strings
        /// are UTF-8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BluetoothDeviceStatusData
        {
            public int BatteryLevel;
            public int IsBatteryLow;
            public int RFQuality;
            public int IsInRange;
            public int IsConnectedByDongle;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DeviceName;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DongleName;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DeviceGUID;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DeviceModelName;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DongleFWVersion;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string HeadsetFWVersion;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string DongleProductID;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string HeadsetProductID;
        }

        /// <summary>
        /// Each function returns an int that the wrappers above cast to bool or ZoomSdkErrorCode.
        /// </summary>
        [DllImport(ZoomSdkLibrary)] private static extern int zoomsdk_initialize();
        [DllImport(ZoomSdkLibrary)] private static extern int zoomsdk_is_running();
        [DllImport(ZoomSdkLibrary)] private static extern void zoomsdk_uninitialize();
        /// <summary>
        /// The delegate passed here is the one held in a field, so it stays reachable while the
        /// native side can call it.
        /// </summary>
        [DllImport(ZoomSdkLibrary)] private static extern void zoomsdk_register_audio_callback(AudioCallBackFunc callBack);
        [DllImport(ZoomSdkLibrary)] private static extern void zoomsdk_register_multi_call_audio_callback(MultiCallAudioCallBackFunc callBack);
        [DllImport(ZoomSdkLibrary)] private static extern void zoomsdk_set_audio_command(int cmdData);
        [DllImport(ZoomSdkLibrary)] private static extern void zoomsdk_set_audio_command_for_multi_call(int cmdData, [MarshalAs(UnmanagedType.LPUTF8Str)] string callId);
        [DllImport(ZoomSdkLibrary)] private static extern int zoomsdk_set_audio_device([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string guid,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string vendorId, [MarshalAs(UnmanagedType.LPUTF8Str)] string productId);
        [DllImport(ZoomSdkLibrary)] private static extern int zoomsdk_enable_multi_call_control();
        /// <summary>
        /// The StringBuilder is passed as a buffer for the native side to fill, and size is its
        /// capacity.
        /// </summary>
        [DllImport(ZoomSdkLibrary)] private static extern int zoomsdk_get_client_version(StringBuilder buffer, int size);
        [DllImport(ZoomSdkLibrary)] private static extern int zoomsdk_get_multi_call_info_json(StringBuilder buffer, int size);
        [DllImport(ZoomSdkLibrary)] private static extern int zoomsdk_notify_bluetooth_device_status(ref BluetoothDeviceStatusData status);
        #endregion
    }
}
