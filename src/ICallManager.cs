/*
 * Declares what the Zoom adaptor needs from the headset-side call logic. On connect the adaptor
 * sets Softphone and a fresh ActiveDeviceReady, then passes Zoom's audio responses to the
 * FromSoftphone methods through one work queue. On disconnect it clears Softphone and then calls
 * ResetCallState.
 */
using System.Threading.Tasks;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using Microsoft.VisualStudio.Threading;
using Windows.ApplicationModel.Calls;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Keeps the active headset in step with Zoom's calls: FromSoftphone... methods take Zoom's
    /// audio commands and return the delay in ms before the next one, FromHeadset... and
    /// VoipPhoneCall_... methods take what the headset or the Windows call UI reports.
    /// </summary>
    public interface ICallManager
    {
        /// <summary>
        /// Awaited through the adaptor's WaitActiveDeviceSetAsync; while this is null, that wait
        /// completes at once.
        /// </summary>
        AsyncManualResetEvent ActiveDeviceReady { get; set; }
        ISoftphone Softphone { get; set; }
        bool UseNativeBt { get; set; }
        bool SetPresenceEnabled { get; set; }

        ICallControl Headset { get; }
        Task SetHeadsetAsync(ICallControl newDevice);
        Task ResetHeadsetAsync();
        ZoomState ZoomState { get; set; }
        bool IsDeviceBusy { get; }
        bool IsDeviceIdleBusy { get; }
        bool CallEnded { get; }

        void VoipPhoneCall_ResumeRequested(CallStateChangeEventArgs args);
        void VoipPhoneCall_HoldRequested(CallStateChangeEventArgs args);
        void VoipPhoneCall_RejectRequested(CallRejectEventArgs args);
        void VoipPhoneCall_EndRequested(CallStateChangeEventArgs args);
        void VoipPhoneCall_AnswerRequested(CallAnswerEventArgs args);

        void FromHeadsetFlash();
        void FromHeadsetOngoingCallsUpdate(OngoingCallsEventArgs args);
        void FromHeadsetMuteUpdate(MuteState muteState);
        void FromHeadsetHoldUpdate(HoldState hold);
        void FromHeadsetRingUpdate(bool ring);
        void FromHeadsetSwapRequestUpdate();
        void FromHeadsetIdleBusyChanged(bool idleBusy);
        void FromHeadsetLineBusyChanged(bool lineBusy);

        /// <summary>
        /// callId is null for Zoom's single-call responses and for commands queued through
        /// SendAudioCommandToWorkQueue.
        /// </summary>
        Task<int> FromSoftphoneOnHookAsync(string callId);
        Task<int> FromSoftphoneOffHookAsync(string callId);
        /// <summary>
        /// If this task is not done within 50 ms, the adaptor's queue moves on with no delay and
        /// the task's result is dropped.
        /// </summary>
        Task<int> FromSoftphoneRingOnAsync(string callId);
        Task<int> FromSoftphoneRingOffAsync(string callId);
        Task<int> FromSoftphoneMicrophoneMuteAsync(string callId, bool mute);
        Task<int> FromSoftphoneHoldCallAsync(string callId);
        Task<int> FromSoftphoneUnholdCallAsync(string callId);
        void FromSoftphoneOutgoingCall();
        Task<int> FromSoftphoneHookOnFailedAsync();

        Task IgnoreAllInitialDeviceUpdateEventsAsync();
        void ResetCallState();
        void UpdateIntegrationState(bool updateAllStates, bool resetState = false);
        void SyncMuteAndHoldState();
        /// <summary>
        /// Called after each queued command that did not come from the Zoom client, once its
        /// handler has finished or, for a pending ring, is no longer awaited.
        /// </summary>
        void OnReconciliationCommandCompleted(ZoomAudioCmdData command, string callId);
    }
}
