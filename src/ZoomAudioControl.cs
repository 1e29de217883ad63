/*
 * Plain data carriers for audio command outcomes. Two EventArgs subclasses hold a result flag, an
 * error code, a status value and device identity strings, one for a single response and one for a
 * response tied to a call id. A third class pairs a status value with a call id and a mute flag.
 * Each constructor copies its arguments into public settable properties without checks, so nulls
 * pass through and handlers can overwrite any value later.
 */
using System;

namespace ZoomIntegration_Part
{
    public class AudioResponseDataEventArgs : EventArgs
    {
        /// <summary>
        /// Several neighbouring parameters are strings, so swapping deviceName and deviceGuid, or
        /// usbVid and usbPid, in a positional call still compiles and silently stores the wrong
        /// values.
        /// </summary>
        public AudioResponseDataEventArgs(bool result, int errorCode, ZoomAudioCmdData audioStatus, string deviceName, string deviceGuid, string errorInfo, string usbVid, string usbPid)
        {
            Result = result;
            ErrorCode = errorCode;
            AudioStatus = audioStatus;
            DeviceName = deviceName;
            DeviceGuid = deviceGuid;
            ErrorInfo = errorInfo;
            UsbVid = usbVid;
            UsbPid = usbPid;
        }

        public bool Result { get; set; }
        public int ErrorCode { get; set; }
        public ZoomAudioCmdData AudioStatus { get; set; }
        public string DeviceName { get; set; }
        public string DeviceGuid { get; set; }
        public string ErrorInfo { get; set; }
        public string UsbVid { get; set; }
        public string UsbPid { get; set; }
    }

    public class MultiCallAudioResponseDataEventArgs : EventArgs
    {
        /// <summary>
        /// receivedFromZoomClient is optional and defaults to true, so callers that omit it produce
        /// an event with ReceivedFromZoomClient set.
        /// </summary>
        public MultiCallAudioResponseDataEventArgs(bool result, int errorCode, ZoomAudioCmdData audioStatus, string callId, string deviceName, string deviceGuid, string errorInfo, string usbVid, string usbPid, bool receivedFromZoomClient = true)
        {
            Result = result;
            ErrorCode = errorCode;
            AudioStatus = audioStatus;
            CallId = callId;
            DeviceName = deviceName;
            DeviceGuid = deviceGuid;
            ErrorInfo = errorInfo;
            UsbVid = usbVid;
            UsbPid = usbPid;
            ReceivedFromZoomClient = receivedFromZoomClient;
        }

        public bool Result { get; set; }
        public int ErrorCode { get; set; }
        public ZoomAudioCmdData AudioStatus { get; set; }     
        /// <summary>
        /// CallId is stored exactly as given, with no check for null or empty values.
        /// </summary>
        public string CallId { get; set; }          
        public string DeviceName { get; set; }
        public string DeviceGuid { get; set; }
        public string ErrorInfo { get; set; }
        public string UsbVid { get; set; }
        public string UsbPid { get; set; }

        public bool ReceivedFromZoomClient { get; set; }
    }

    public class MultiCallAudioInfo
    {
        public MultiCallAudioInfo(ZoomAudioCmdData audioStatus, string callId, bool mute)
        {
            AudioStatus = audioStatus;
            CallId = callId;
            // Mute is stored separately from AudioStatus, and nothing here keeps the two
            // consistent.
            Mute = mute;
        }

        public ZoomAudioCmdData AudioStatus { get; set; }
        public string CallId { get; set; }
        public bool Mute { get; set; }
    }
}
