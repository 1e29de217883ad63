/*
 * Describes a softphone integration. Call actions exist in two forms, one for the current call and
 * one for a given call id. Other members cover presence updates, mute and audio device
 * registration, plus a work queue of audio commands. Call, headset and API-wrapper providers are
 * supplied through properties. Two events report audio device changes and status messages.
 */
using System;

namespace ZoomIntegration_Part
{
    public enum ZoomFeature
    {
        None,
        IMPresence,
        AudioFunction
    }

    public interface ISoftphone : IDisposable
    {
        // Providers
        ICallManager CallManager { get; set; }
        IHeadsetProvider HeadsetProvider { get; set; }
        WaitActiveDeviceReadyAsyncDelegate WaitActiveDeviceSetAsync { get; set; }
        IApiWrapper ApiWrapper { get; }

        // Methods
        bool RegisterAudioDevice(string deviceFriendlyName, Guid deviceGuid, string vendorId, string productId);

        void AcceptCall();

        void AcceptCall(string callId);

        void BringInFocus();

        void Connect();

        void Dial(string number);

        void Disconnect();

        void Dispose(bool disposing);

        void EndCall();

        void EndCall(string callId);

        void RejectCall();

        void RejectCall(string callId);

        void HoldCall();

        void HoldCall(string callId);

        void UnholdCall();

        void UnholdCall(string callId);

        void Flash();

        void SetMicrophoneMute(bool muted);

        void SetMicrophoneMute(string callId, bool muted);

        void SetPhoneKeyNumber(string callId, char key);

        void UpdatePresence(bool inActiveCall);

        void UpdatePresenceBasedOnSoftphoneAvailability();

        void UpdatePresenceForIdleBusy(bool idleBusy);

        bool IsSoftphoneInstalled();

        // Events        
        event EventHandler<OnAudioDeviceChangedUpdateArgs> OnAudioDeviceChangedUpdate;

        event EventHandler<StatusMessageEventArgs> StatusMessageUpdate;

        // MultiCalL Support
        void SendAudioCommandToWorkQueue(ZoomAudioCmdData audioCommand);

        /// <summary>
        /// Multi-call variant that ties the audio command to a call id. It returns a bool, unlike
        /// the void single-call method, so callers get a result to check.
        /// </summary>
        bool SendMultiCallAudioCommandToWorkQueue(ZoomAudioCmdData audioCommand, string callId);
    
        /// <summary>
        /// This method and AudioCmdRxQueueHasWorkLeft drive and inspect the pending audio command
        /// work.
        /// </summary>
        void SignalNextAction();

        bool AudioCmdRxQueueHasWorkLeft();
    }
}
