/*
 * Runs a Windows VoIP call through VoipCallCoordinator for one Bluetooth device, and links the
 * device's active capture endpoint to it for mute and volume. The constructor picks the capture
 * endpoint whose ID contains the device GUID and subscribes to its volume notifications.
 * InitControlAsync ends any earlier call and requests a new incoming or outgoing one.
 * SetSignalHandler must come after it, because it subscribes on VoipPhoneCall. Call signals and
 * volume notifications are queued on workQueue; each waits for WaitActiveDeviceSetAsync and calls
 * SignalNextAction before passing the event on, and Dispose unsubscribes and ends the call.
 */
using NAudio.CoreAudioApi;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Calls;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    public class VoipCallControl : CallControl, IVoipCallControl
    {

        private const string ClassName = nameof(VoipCallControl);
        //14 sec looks too short, we do not get the events for OnHold and EndRequested when ringtone timeout expires (at least when call is aborted from click to call)
        private const int RING_TIMEOUT_S = 60 * 2;

        /// <summary>
        /// Set once in Dispose and never cleared, so volume notifications that arrive or are still
        /// queued after disposal begins are dropped.
        /// </summary>
        private bool isDisposing;

        /// <summary>
        /// Supplies the Name and GuidToString that select the capture endpoint in the constructor.
        /// </summary>
        public NativeBtDeviceInfo NativeBtDeviceInfo { get; }

        /// <summary>
        /// Calls VoipCallCoordinator.GetDefault() on every access rather than storing the result.
        /// </summary>
        public VoipCallCoordinator VoipCallCoordinator => VoipCallCoordinator.GetDefault();

        /// <summary>
        /// The active capture endpoint whose ID contains the device GUID; it stays null when no
        /// match was found or after ResetAudioEndpoint.
        /// </summary>
        public MMDevice MMDevice { get; private set; }

        /// <summary>
        /// Replaced by each InitControlAsync call and set to null by Dispose; SetSignalHandler,
        /// EndCallAsync and Dispose all act on whichever call is current.
        /// </summary>
        public VoipPhoneCall VoipPhoneCall { get; private set; } 
        
        /// <summary>
        /// Receives volume notifications from OnVoipVolumeSignal after they pass through the work
        /// queue; no call is made while it is null.
        /// </summary>
        public AudioEndpointVolumeNotificationDelegate VolumeNotification { get; set; }

        //To be able to remove callbacks, the callback functions need to be static
        private static event EventHandler<MuteChangeEventArgs> VoipMuteStateChanged;

        /// <summary>
        /// Registers a static callback function for the static event itself (it will set an OS handler in UWP and forward the value back to the local class)
        /// </summary>
        /// <param name="handler">Callback function for the static event</param>
        public static void CheckAndSetVoipMuteStateChanged(EventHandler<MuteChangeEventArgs> handler)
        { 
            // Only the first non-null handler is accepted while the static event has no
            // subscribers, so the coordinator's MuteStateChanged gets one forwarding lambda
            // instead of one per call. Later calls do nothing while a handler is still attached.
            if (VoipMuteStateChanged == null && handler != null)
            {
                VoipMuteStateChanged += handler;
                VoipCallCoordinator voipCallCoordinator = VoipCallCoordinator.GetDefault();
                voipCallCoordinator.MuteStateChanged += (sender, args) =>
                {
                    // Reads the static event when it fires, so a handler removed from
                    // VoipMuteStateChanged stops receiving events even though the lambda stays
                    // attached to the coordinator.
                    VoipMuteStateChanged?.Invoke(sender, args);
                }; 
            }
        }


        public VoipCallControl(NativeBtDeviceInfo nativeBtDeviceInfo, ILogger logger) : base(nativeBtDeviceInfo, logger)
        {
            NativeBtDeviceInfo = nativeBtDeviceInfo;
            // create reference to volume and initialize hook to OnVoipVolumeSignal
            SetAudioEndpoint(NativeBtDeviceInfo.Name, NativeBtDeviceInfo.GuidToString);            
        }

        public override Task InitControlAsync(CallState? meetingState = null, bool? incoming = null)
        {
            // The method itself waits on nothing and returns a completed task.
            LoggingHelper.Log(Logger, $"meetingState={meetingState}, incoming={incoming}", ClassName);

            // Check if there exists a VoipPhoneCall that should be terminated
            if (VoipPhoneCall != null && meetingState != CallState.Ended)
            {
                // Any failure here is logged and ignored, so a new call is still requested. When
                // meetingState is Ended, the earlier call is not notified and is simply replaced.
                try
                {
                    VoipPhoneCall.NotifyCallEnded();
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, "VoipPhoneCall.NotifyCallEnded() failed with exception: " + e.Message, ClassName);
                }
            }

            // A null incoming, like false, takes the outgoing branch.
            if (incoming == true)
            {
                // Fixed strings are passed as the call's context, contact and service details, and
                // audio is the only media requested.
                VoipPhoneCall = VoipCallCoordinator.RequestNewIncomingCall(
                    "contextstring",
                    "Nobody",
                    "0123456789",
                    null,
                    "Servicename",
                    null,
                    "calldetails",
                    null,
                    VoipPhoneCallMedia.Audio,
                    new TimeSpan(0, 0, RING_TIMEOUT_S));
            }
            else
            {
                VoipPhoneCall = VoipCallCoordinator.RequestNewOutgoingCall(
                    "contextstring",
                    "Nobody",
                    "SomeService",
                    VoipPhoneCallMedia.Audio);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Subscribing to Answer, End and Reject events from the device (not MMDevice-type)
        /// </summary>
        public override void SetSignalHandler()
        {
            // Each handler below only logs and hands the signal to the work queue. Calling this
            // twice on the same VoipPhoneCall subscribes twice, and every signal would then be
            // queued twice.
            LoggingHelper.Log(Logger, "Subscribe for device signals of device = " + (Name ?? "<null>"), ClassName);
            // Dereferences VoipPhoneCall directly, so InitControlAsync must already have set it.
            VoipPhoneCall.AnswerRequested += (sender, args) =>
            {
                LoggingHelper.Log(Logger, $"{ClassName}.[{nameof(VoipPhoneCall.AnswerRequested)}], same sender: {sender == VoipPhoneCall}");
                OnVoipSignal(ZoomIntegration_Part.CallControlEvent.AnswerRequested, args);
            };

            // EndRequested is queued in its own form because it also records
            // LastOnHookReceivedTime.
            VoipPhoneCall.EndRequested += (sender, args) =>
            {
                LoggingHelper.Log(Logger, $"{ClassName}.[{nameof(VoipPhoneCall.EndRequested)}], same sender: {sender == VoipPhoneCall}");
                async Task Action()
                {
                    try
                    {
                        try
                        {
                            LoggingHelper.Log(Logger, $"{ClassName}.[{nameof(VoipPhoneCall.EndRequested)}], same sender: {sender == VoipPhoneCall}, " +
                                $"State: {args.State}, {nameof(WaitActiveDeviceSetAsync)}");
                            // If this wait throws, LastOnHookReceivedTime is not updated. The
                            // finally block still calls SignalNextAction, and the exception then
                            // reaches the outer catch, so EndRequested is not raised.
                            await WaitActiveDeviceSetAsync();

                            // Stored as Unix time in milliseconds, taken once the wait has
                            // finished rather than when the OS raised the event.
                            LastOnHookReceivedTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                        }
                        finally
                        {
                            SignalNextAction();
                        }

                        // Raised only after SignalNextAction has run, so the next queued action is
                        // already released when listeners see EndRequested.
                        OnCallControlEvent(new CallControlEventArg(ZoomIntegration_Part.CallControlEvent.EndRequested, args));
                    }
                    catch (Exception e)
                    {
                        LoggingHelper.Log(Logger, "VoipCallControl.[EndRequested] - action ended in exception: " + e.ToString());
                        LoggingHelper.Log(Logger, "VoipCallControl.[EndRequested] - InnerException : " + (e.InnerException?.ToString() ?? "<null>"));
                    }
                }

                // The second argument is a label for the work item, built from the class, method
                // and event names.
                workQueue.AddWork(Action, $"{nameof(VoipCallControl)}.SetSignalHandler.{nameof(VoipPhoneCall.EndRequested)}");
            };

            VoipPhoneCall.RejectRequested += (sender, args) =>
            {
                LoggingHelper.Log(Logger, $"{ClassName}.[{nameof(VoipPhoneCall.RejectRequested)}], same sender: {sender == VoipPhoneCall}");
                OnVoipSignal(ZoomIntegration_Part.CallControlEvent.RejectRequested, args);
            };

            VoipPhoneCall.HoldRequested += (sender, args) =>
            {
                LoggingHelper.Log(Logger, $"{ClassName}.[{nameof(VoipPhoneCall.HoldRequested)}], same sender: {sender == VoipPhoneCall}, State: {args.State}");
                OnVoipSignal(ZoomIntegration_Part.CallControlEvent.HoldRequested, args);
            };

            VoipPhoneCall.ResumeRequested += (sender, args) =>
            {
                LoggingHelper.Log(Logger, $"{ClassName}.[{nameof(VoipPhoneCall.ResumeRequested)}], same sender: {sender == VoipPhoneCall}, State: {args.State}");
                OnVoipSignal(ZoomIntegration_Part.CallControlEvent.ResumeRequested, args);
            };
        }

        /// <summary>
        /// Device mute and VoIP mute set to the same state
        /// </summary>
        public override async Task<int> SetMicrophoneMuteAsync(bool mute)
        {
            // The OS VoIP mute state is updated first and the hardware endpoint second, so both
            // show the same value. The method always returns 0.
            LoggingHelper.Log(Logger, $"mute: {mute}, device: " + MMDevice?.ToString(), ClassName);
            if (mute)
            {
                VoipCallCoordinator.NotifyMuted();
            }
            else
            {
                VoipCallCoordinator.NotifyUnmuted();
            }
            // When no endpoint was matched, only the VoIP coordinator is told about the mute
            // change.
            if (MMDevice != null)
                MMDevice.AudioEndpointVolume.Mute = mute;
            return 0;
        }

        /// <summary>
        /// Ends the call only while VoipPhoneCall exists and the meeting has not already ended; a
        /// failure from NotifyCallEnded is logged and not passed to the caller.
        /// </summary>
        public override Task EndCallAsync(CallState meetingState)
        {
            if (VoipPhoneCall == null)
            {
                LoggingHelper.Log(Logger, $"VoipPhoneCall is null, returning, meetingState={meetingState}", ClassName);
                return Task.CompletedTask;
            }

            if (meetingState == CallState.Ended)
            {
                LoggingHelper.Log(Logger, "VoipPhoneCall is non-null and meetingState==CallState.Ended, NotifyCallEnded() not called.", ClassName);
                return Task.CompletedTask;
            }

            try
            {
                LoggingHelper.Log(Logger, "Call VoipPhoneCall.NotifyCallEnded()", ClassName);
                VoipPhoneCall.NotifyCallEnded();
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"meetingState{meetingState}, VoipPhoneCall.NotifyCallEnded() failed with exception: {e.Message}", ClassName);
            }

            return Task.CompletedTask;
        }

        public void ResetAudioEndpoint()
        {
            LoggingHelper.Log(Logger, "Reset audio endpoint for device " + Name, ClassName);
            // The handler is removed before the reference is cleared, so the endpoint does not
            // keep calling into this object.
            if (MMDevice != null)
            {
                MMDevice.AudioEndpointVolume.OnVolumeNotification -= OnVoipVolumeSignal;
                LoggingHelper.Log(Logger, "Unsubscribed from OnVolumeNotification for " + Name, ClassName);
            }
            MMDevice = null;
        }

        /// <summary>
        /// Matching is done only by testing whether the endpoint ID contains deviceGuid; deviceName
        /// is used only in log messages.
        /// </summary>
        public void SetAudioEndpoint(string deviceName, string deviceGuid)
        {
            LoggingHelper.Log(Logger, $"deviceName: {deviceName}, deviceGuid: {deviceGuid}", ClassName);

            // Check if the endpoint is already set and the device GUID matches
            if (MMDevice != null && !string.IsNullOrEmpty(deviceGuid) && MMDevice.ID.Contains(deviceGuid))
            {
                LoggingHelper.Log(Logger, $"Endpoint already set to correct device (GUID: {deviceGuid}), skipping", ClassName);
                return;
            }

            // Remove the event handler from the current device
            if (MMDevice != null)
            {
                MMDevice.AudioEndpointVolume.OnVolumeNotification -= OnVoipVolumeSignal;
                LoggingHelper.Log(Logger, $"Unsubscribed from OnVolumeNotification for previous device {MMDevice}", ClassName);
            }

            using MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
            // Only capture endpoints that are currently active are considered; render endpoints
            // and disabled or unplugged ones are skipped.
            var audioEndpoints = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active);
            LoggingHelper.Log(Logger, "Enumerate audio endpoints:", ClassName);
            int i = 0;
            bool endpointFound = false;
            foreach (MMDevice item in audioEndpoints)
            {
                LoggingHelper.Log(Logger, $"{i}: MMDevice.ToString() => {item.ToString()}, MMDevice.ID => {item.ID}", ClassName);

                // Match by GUID
                if (!string.IsNullOrEmpty(deviceGuid) && item.ID.Contains(deviceGuid))
                {
                    MMDevice = item;
                    LoggingHelper.Log(Logger, "Audio endpoint found.", ClassName);
                    endpointFound = true;
                    break;
                }
                // The index is used only in the log line above and does not count the matching
                // endpoint.
                i++;
            }

            // Subscribes only when this enumeration found a match.
            if (endpointFound && MMDevice != null)
            {
                MMDevice.AudioEndpointVolume.OnVolumeNotification += OnVoipVolumeSignal;
                LoggingHelper.Log(Logger, "Subscribed to OnVolumeNotification for " + Name, ClassName);
            }
            else if (!endpointFound)
            {
                LoggingHelper.Log(Logger, $"Error: no MMDevice found for selected device: {deviceName} with Guid: {deviceGuid}", ClassName);
            }
        }



        /// <summary>
        /// Queues the signal so it runs after work already on workQueue. If
        /// WaitActiveDeviceSetAsync throws, neither SignalNextAction nor the event runs, and the
        /// exception is logged.
        /// </summary>
        private void OnVoipSignal(CallControlEvent eventType, object args)
        {
            async Task Action()
            {
                try
                {
                    LoggingHelper.Log(Logger, $"{ClassName}.OnVoipSignal({eventType}), {nameof(WaitActiveDeviceSetAsync)}");
                    await WaitActiveDeviceSetAsync();
                    SignalNextAction();

                    // args is passed through unchanged as the OS event arguments for the given
                    // event type.
                    OnCallControlEvent(new CallControlEventArg(eventType, args));
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, $"{ClassName}.OnVoipSignal({eventType}) - action ended in exception: {e.ToString()}");
                    LoggingHelper.Log(Logger, $"{ClassName}.OnVoipSignal({eventType}) - InnerException : " + (e.InnerException?.ToString() ?? "<null>"));
                }
            }

            workQueue.AddWork(Action, $"{ClassName}.OnVoipSignal({eventType})");
        }

        /// <summary>
        /// Called on the audio endpoint's notification thread; the real work is moved onto
        /// workQueue.
        /// </summary>
        private void OnVoipVolumeSignal(AudioVolumeNotificationData data)
        {
            // Early exit if disposal is in progress
            if (isDisposing)
            {
                LoggingHelper.Log(Logger, $"{ClassName}.OnVoipVolumeSignal({data.Muted}) - skipping because disposal is in progress for {Name}");
                return;
            }

            async Task Action()
            {
                try
                {
                    // Double-check disposal status within the async task
                    if (isDisposing)
                    {
                        LoggingHelper.Log(Logger, $"{ClassName}.OnVoipVolumeSignal({data.Muted}) task - skipping because disposal is in progress for {Name}");
                        return;
                    }

                    LoggingHelper.Log(Logger, $"{ClassName}.OnVoipVolumeSignal({data.Muted}), {nameof(WaitActiveDeviceSetAsync)}");
                    await WaitActiveDeviceSetAsync();
                    SignalNextAction();
                    // data carries the endpoint's mute state, which appears in every log line
                    // here.
                    VolumeNotification?.Invoke(data);
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, $"{ClassName}.OnVoipVolumeSignal({data.Muted}) - action ended in exception: {e.ToString()}");
                    LoggingHelper.Log(Logger, $"{ClassName}.OnVoipVolumeSignal({data.Muted}) - InnerException : " + (e.InnerException?.ToString() ?? "<null>"));
                }
            }

            workQueue.AddWork(Action, $"{ClassName}.OnVoipVolumeSignal({data.Muted})");
        }

        /// <summary>
        /// Dispose may happen before next call
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing.
            if (disposed) return;

            if (disposing)
            {
                try
                {
                    LoggingHelper.Log(Logger, "disposing for device " + Name, ClassName);

                    // Set disposing flag early to prevent new events during disposal
                    isDisposing = true;

                    // Unsubscribe from audio events first, before any other cleanup
                    ResetAudioEndpoint();

                    // Clean up VoIP call
                    if (VoipPhoneCall != null)
                    {
                        try
                        {
                            VoipPhoneCall.NotifyCallEnded();
                        }
                        catch (Exception e)
                        {
                            LoggingHelper.Log(Logger, "VoipPhoneCall.NotifyCallEnded() failed with exception: " + e.Message, ClassName);
                        }
                        // Cleared even when NotifyCallEnded threw, so later EndCallAsync calls
                        // return early.
                        VoipPhoneCall = null;
                    }

                    LoggingHelper.Log(Logger, "disposed audio endpoint and VoIP call for " + Name, ClassName);
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, "exception: " + e.Message, ClassName);
                }
            }
            // Runs in both the disposing and finalizer paths, outside the try block.
            base.Dispose(disposing);
        }
    }
}
