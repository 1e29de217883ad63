/*
 * Declares the shared contracts and enumerations for a call-control integration: a minimal ILogger
 * sink, call and audio state values, an SDK wrapper contract, a per-device call-control contract
 * and a device-discovery contract. IApiWrapper groups SDK setup and teardown, audio commands,
 * audio device selection and Bluetooth status reporting, and two events carry audio response data
 * back to subscribers. ICallControl is the per-device side, raising CallControlEvent and taking
 * mute and end-call requests. IDeviceNotifier takes callbacks for added and removed devices and
 * builds a multi-call control for a given device.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Jabra.NET.Sdk.Core.Types;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using Jabra.NET.Sdk.Modules.EasyCallControl;
using Jabra.NET.Sdk.Properties;

namespace ZoomIntegration_Part
{
    public interface ILogger
    {
        void Write(string message);
    }

    public enum BlueToothRFQuality
    {
        Good,
        Bad,
        Off
    }

    public enum CallControlEvent
    {
        OngoingCalls,
        AnswerRequested,
        EndRequested,
        RejectRequested,
        Mute,
        Hold,
        HoldRequested,
        ResumeRequested,
        Ringer,
        Swap
    }

    public enum CallControlState
    {
        Ended,
        Held,
        Active,
        IncomingRing,
        AnswerRequested,
        Outgoing
    }

    /// <summary>
    /// Has more values than CallControlState, including separate values for requested transitions
    /// such as EndRequested and HeldRequested alongside the settled states.
    /// </summary>
    public enum CallState
    {
        Ended,
        EndRequested,
        IncomingRing,
        AnswerRequested,
        RejectIncomingRequested,
        InProgress,
        Held,
        HeldRequested,
        HeldRinging,
        ConnectedRinging,
        Unknown
    }

    public enum EndedCallType
    {
        Unknown,
        IncomingCall,
        ConnectedCall
    }


    /// <summary>
    /// StdCall fixes the calling convention native code uses when it invokes this delegate as a
    /// function pointer; the audio data arrives as a raw IntPtr that the receiver must read itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void AudioCallBackFunc(IntPtr audioData);

    /// <summary>
    /// Apart from the event subscriptions, each member reports either a bool, a ZoomSdkErrorCode
    /// status or nothing, and data results come back through out parameters.
    /// </summary>
    public interface IApiWrapper
    {
        bool InitializeZoomSDK();
        bool IsZoomRunning();
        void SetAudioCommand(ZoomAudioCmdData cmdData);
        void SetAudioCommandForMultiCall(ZoomAudioCmdData cmdData, string callId);
        bool SetAudioDevice(string deviceFriendlyName, Guid deviceGuid, string vendorId, string productId);
        void UnintializeZoomSDK();

        ZoomSdkErrorCode NotifyBluetoothDeviceStatus(ZoomBTDeviceStatus status);

        event EventHandler<AudioResponseDataEventArgs>           OnAudioResponseDataChange;
        event EventHandler<MultiCallAudioResponseDataEventArgs>  OnMultiCallAudioResponseDataChange;

        // ---- Multi-call control forwarding ----------------------------------

        ZoomSdkErrorCode EnableMultiCallControl();

        ZoomSdkErrorCode GetZoomClientVersion(out string version);

        /// <summary>
        /// Call information is returned twice: as a typed array here and as a JSON string in
        /// GetMultiCallInfoJson.
        /// </summary>
        ZoomSdkErrorCode GetMultiCallInfo(out MultiCallAudioInfo[] callInfos);

        ZoomSdkErrorCode GetMultiCallInfoJson(out string json);

    }


    /// <summary>
    /// Disposable, so an owner must dispose each control it creates.
    /// </summary>
    public interface ICallControl : IDisposable
    {
        ILogger          Logger { get; }
        AudioDeviceInfo AudioDeviceInfo { get;  }
        
        string          Name { get; }
        string          Id { get; }

        bool             IsNativeBluetoothDevice { get; }

        long             LastOnHookReceivedTime { get; }

        /// <summary>
        /// Settable, so the owner can supply the wait delegate after the control is created.
        /// </summary>
        WaitActiveDeviceReadyAsyncDelegate WaitActiveDeviceSetAsync { get; set; }

        event EventHandler<CallControlEventArg> CallControlEvent;

        Task InitControlAsync(CallState? meetingState = null, bool? incoming = null);
        void SetSignalHandler();
        Task<int> SetMicrophoneMuteAsync(bool mute);
        Task      EndCallAsync(CallState meetingState);
        void      SignalNextAction();


     
    }

    public interface IDeviceNotifier
    {
        /// <summary>
        /// Takes separate callbacks for devices that are added and for devices that are removed.
        /// </summary>
        Task StartAsync(Action<IDevice> deviceAddedAction, Action<IDevice> deviceRemovedAction);
        Task<IMultiCallControl> CreateMultiCallControlAsync(IDevice device);
        bool SupportsEasyCallControl(IDevice device);
        IPropertyFactory GetPropertyFactory();
    }
}
