/*
 * Carries the data for SoftphoneAdaptor's two events: a status text raised on connect, connect
 * failure and disconnect, and the four audio-device fields. The adaptor fills these fields with
 * non-null strings, since it turns nulls into empty ones.
 */
using System;

namespace ZoomIntegration_Part
{
    public class StatusMessageEventArgs : EventArgs
    {
        public StatusMessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>
    /// The audio device Zoom reports in its audio responses.
    /// </summary>
    public class OnAudioDeviceChangedUpdateArgs : EventArgs
    {
        public OnAudioDeviceChangedUpdateArgs(string deviceName, string deviceGuid, string usbVid, string usbPid)
        {
            DeviceName = deviceName;
            DeviceGuid = deviceGuid;
            UsbVid = usbVid;
            UsbPid = usbPid;
        }

        public string DeviceName { get; }
        public string DeviceGuid { get; }
        public string UsbVid { get; }
        public string UsbPid { get; }
    }
}
