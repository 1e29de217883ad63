/*
 * Exposes the Windows VoIP call objects and the NAudio endpoint behind a native Bluetooth call
 * control, along with a settable volume notification delegate.
 */
using System;
using NAudio.CoreAudioApi;
using Windows.ApplicationModel.Calls;

namespace ZoomIntegration_Part
{
    public interface IVoipCallControl : ICallControl, IDisposable
    {
        NativeBtDeviceInfo NativeBtDeviceInfo { get; }

        VoipCallCoordinator VoipCallCoordinator { get; }

        MMDevice MMDevice { get; }

        VoipPhoneCall VoipPhoneCall { get; }

        AudioEndpointVolumeNotificationDelegate VolumeNotification { get; set; }
    }
}
