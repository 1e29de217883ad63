/*
 * Bridges Zoom's audio SDK, reached through IApiWrapper, and the call manager that drives the
 * headset. Connect runs under a lock and checks that Zoom is running and its SDK starts. It
 * chooses multi-call or legacy handling by whether multi-call control can be enabled, then starts
 * a work queue before subscribing to Zoom's two response events and starting the headset provider.
 * Each response or self-queued command becomes one queued job that calls the matching
 * FromSoftphone method and yields the delay before the next job. Commands going the other way go
 * straight to the SDK, per call when a call id is given.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Microsoft.VisualStudio.Threading;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// The softphone the host resolves from IocContainer. Connect joins Zoom's audio SDK, the call
    /// manager and the headset provider; each audio response from Zoom is queued and handed to the
    /// call manager one at a time, and the headset's (and host's) actions are sent to Zoom.
    /// </summary>
    public class SoftphoneAdaptor : ISoftphone
    {
        private const string ClassName = nameof(SoftphoneAdaptor);
        /// <summary>
        /// How long a RingOn job waits for the call manager's ring handling before the queue may go
        /// on.
        /// </summary>
        private const int RING_ON_DELAY_MS = 50;

        private readonly ILogger logger;
        /// <summary>
        /// Serialises Connect and Disconnect, so the connected flag, the queue and the event
        /// subscriptions change together.
        /// </summary>
        private readonly object connectLock = new object();
        /// <summary>
        /// Created on each Connect, then disposed and nulled on Disconnect. QueueAudioCommand reads
        /// it once into a local, so it is not re-read between the null check and AddWork.
        /// </summary>
        private IWorkQueue audioCmdRxQueue;
        private bool connected;
        private bool disposed;

        // Last audio device and hold state Zoom reported
        private string deviceName = "", deviceGuid = "", usbVid = "", usbPid = "";
        /// <summary>
        /// Set when a command is queued, not when the call manager handles it, and also by commands
        /// the integration queues itself; Flash reads it.
        /// </summary>
        private bool held;

        public ICallManager CallManager { get; set; }
        public IHeadsetProvider HeadsetProvider { get; set; }
        public WaitActiveDeviceReadyAsyncDelegate WaitActiveDeviceSetAsync { get; set; }
        public IApiWrapper ApiWrapper { get; }

        public event EventHandler<OnAudioDeviceChangedUpdateArgs> OnAudioDeviceChangedUpdate;
        public event EventHandler<StatusMessageEventArgs> StatusMessageUpdate;

        public SoftphoneAdaptor()
        {
            logger = IocContainer.Container.Resolve<ILogger>();
            ApiWrapper = IocContainer.Container.Resolve<IApiWrapper>();
            // The resolved ICallManager must be a CallManagerSelector, because Connect casts it to
            // one.
            CallManager = IocContainer.Container.Resolve<ICallManager>();
            // Reads ActiveDeviceReady on every call, so it follows the new event each Connect
            // creates; before the first Connect it is null and the returned task is already
            // complete.
            WaitActiveDeviceSetAsync = () => CallManager.ActiveDeviceReady?.WaitAsync() ?? Task.CompletedTask;
        }

        public void Connect()
        {
            lock (connectLock)
            {
                // A second Connect while connected only logs and re-initialises nothing.
                if (connected)
                {
                    LoggingHelper.Log(logger, "Already connected", ClassName);
                    return;
                }

                // Short-circuits, so InitializeZoomSDK is not called when Zoom is not running.
                // Either failure leaves connected false, so a later Connect starts again from the
                // top.
                if (!ApiWrapper.IsZoomRunning() || !ApiWrapper.InitializeZoomSDK())
                {
                    OnStatusMessage("Zoom is not running or its audio SDK could not be initialized.");
                    return;
                }

                // version is used only in the status message; the call's return value is ignored.
                ApiWrapper.GetZoomClientVersion(out string version);
                // Any result other than Success, for example NotSupported, selects the legacy
                // manager and skips the initial state sync below.
                bool multiCall = ApiWrapper.EnableMultiCallControl() == ZoomSdkErrorCode.Success;
                ((CallManagerSelector)CallManager).SetUseLegacy(!multiCall);

                CallManager.Softphone = this;
                // Replaced on every Connect; WaitActiveDeviceSetAsync awaits whichever event is
                // current when it is called.
                CallManager.ActiveDeviceReady = new AsyncManualResetEvent();

                audioCmdRxQueue = IocContainer.Container.Resolve<IWorkQueue>();
                audioCmdRxQueue.Owner = ClassName;
                audioCmdRxQueue.Start();
                // Zoom's responses are taken once the queue that runs them is there.
                ApiWrapper.OnAudioResponseDataChange += OnAudioResponseDataChange;
                ApiWrapper.OnMultiCallAudioResponseDataChange += OnMultiCallAudioResponseDataChange;

                HeadsetProvider = IocContainer.Container.Resolve<IHeadsetProvider>();
                // Runs synchronously while connectLock is held, so Connect does not return, and
                // Disconnect cannot start, until StartAsync has finished.
                HeadsetProvider.StartAsync().GetAwaiter().GetResult();

                if (multiCall)
                {
                    // Calls already in progress in Zoom are brought to the headset.
                    CallManager.UpdateIntegrationState(true, true);
                }

                // Set only after every step above has succeeded; an exception before this point
                // leaves connected false.
                connected = true;
                OnStatusMessage($"Connected to Zoom {version} with {(multiCall ? "multi-call" : "single-call")} control.");
            }
        }

        public void Disconnect()
        {
            lock (connectLock)
            {
                if (!connected)
                {
                    return;
                }
                // Cleared first inside the lock, so a repeated Disconnect returns at once, for
                // example from Dispose after an explicit Disconnect.
                connected = false;

                HeadsetProvider?.Dispose();
                HeadsetProvider = null;
                CallManager.Softphone = null;
                CallManager.ResetCallState();

                // From here on, QueueAudioCommand sees a null queue, so responses still arriving
                // are dropped and it returns false.
                audioCmdRxQueue?.Dispose();
                audioCmdRxQueue = null;

                ApiWrapper.OnAudioResponseDataChange -= OnAudioResponseDataChange;
                ApiWrapper.OnMultiCallAudioResponseDataChange -= OnMultiCallAudioResponseDataChange;
                ApiWrapper.UnintializeZoomSDK();

                OnStatusMessage("Disconnected from Zoom.");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false, this only marks the object disposed and does not disconnect.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                Disconnect();
            }
            disposed = true;
        }

        #region Zoom to headset
        /// <summary>
        /// Single-call responses carry no call id and always count as coming from the Zoom client,
        /// so they never lead to OnReconciliationCommandCompleted.
        /// </summary>
        private void OnAudioResponseDataChange(object sender, AudioResponseDataEventArgs args)
        {
            // Runs on the SDK event's thread before the command is queued, so
            // OnAudioDeviceChangedUpdate is raised ahead of the command's handling.
            CheckAudioDeviceChanged(args.DeviceName, args.DeviceGuid, args.UsbVid, args.UsbPid);
            QueueAudioCommand(args.AudioStatus, null, true);
        }

        private void OnMultiCallAudioResponseDataChange(object sender, MultiCallAudioResponseDataEventArgs args)
        {
            CheckAudioDeviceChanged(args.DeviceName, args.DeviceGuid, args.UsbVid, args.UsbPid);
            QueueAudioCommand(args.AudioStatus, args.CallId, args.ReceivedFromZoomClient);
        }

        /// <summary>
        /// For a command the integration queues itself, as if Zoom had reported it.
        /// </summary>
        public void SendAudioCommandToWorkQueue(ZoomAudioCmdData audioCommand)
        {
            QueueAudioCommand(audioCommand, null, false);
        }

        /// <summary>
        /// With a null or empty callId this returns false without queuing, so a multi-call command
        /// never falls back to the single-call path.
        /// </summary>
        public bool SendMultiCallAudioCommandToWorkQueue(ZoomAudioCmdData audioCommand, string callId)
        {
            if (string.IsNullOrEmpty(callId))
            {
                LoggingHelper.Log(logger, $"No call id for {audioCommand}, not queued", ClassName);
                return false;
            }
            return QueueAudioCommand(audioCommand, callId, false);
        }

        /// <summary>
        /// Queues the call manager's handling of one command; its result is the delay before the
        /// next one. After a command the integration queued itself, the call manager is told it ran.
        /// </summary>
        private bool QueueAudioCommand(ZoomAudioCmdData command, string callId, bool receivedFromZoomClient)
        {
            // An unknown command gives null and is dropped with false, before the hold state is
            // touched.
            Func<Task<int>> handler = GetCallManagerHandler(command, callId);
            var queue = audioCmdRxQueue;
            if (handler == null || queue == null)
            {
                LoggingHelper.Log(logger, $"{command} (callId={callId}) not queued: {(handler == null ? "unknown command" : "not connected")}", ClassName);
                return false;
            }

            // The hold state is recorded at queue time, before this job or any job queued earlier
            // has run.
            RecordHoldState(command);
            LoggingHelper.Log(logger, $"{command}, callId={callId}, fromZoom={receivedFromZoomClient}", ClassName);
            queue.AddWork(async () =>
            {
                // The call manager method starts inside the job, not at queue time, so handlers
                // run in queue order.
                Task<int> handling = handler();
                // A ring lasts on the headset until the user answers it there; the queue goes on
                // after the ring's pause, so Zoom's own answer or end still reaches the headset.
                bool ringPending = command == ZoomAudioCmdData.RingOn && await Task.WhenAny(handling, Task.Delay(RING_ON_DELAY_MS)) != handling;
                // For example, a RingOn whose handling finishes in 20 ms returns its own delay.
                // One still running at 50 ms gives 0, and the job ends while the ring handling
                // goes on.
                int delay = ringPending ? 0 : await handling;
                // Runs only for self-queued commands, after handling and before the delay is
                // returned.
                if (!receivedFromZoomClient)
                {
                    CallManager.OnReconciliationCommandCompleted(command, callId);
                }
                return delay;
            }, $"{ClassName}.{command}({callId})", 0);
            return true;
        }

        private Func<Task<int>> GetCallManagerHandler(ZoomAudioCmdData command, string callId)
        {
            switch (command)
            {
                case ZoomAudioCmdData.OnHook: return () => CallManager.FromSoftphoneOnHookAsync(callId);
                case ZoomAudioCmdData.OffHook: return () => CallManager.FromSoftphoneOffHookAsync(callId);
                case ZoomAudioCmdData.RingOn: return () => CallManager.FromSoftphoneRingOnAsync(callId);
                case ZoomAudioCmdData.RingOff: return () => CallManager.FromSoftphoneRingOffAsync(callId);
                case ZoomAudioCmdData.Mute: return () => CallManager.FromSoftphoneMicrophoneMuteAsync(callId, true);
                case ZoomAudioCmdData.UnMute: return () => CallManager.FromSoftphoneMicrophoneMuteAsync(callId, false);
                case ZoomAudioCmdData.Hold: return () => CallManager.FromSoftphoneHoldCallAsync(callId);
                case ZoomAudioCmdData.UnHold: return () => CallManager.FromSoftphoneUnholdCallAsync(callId);
                case ZoomAudioCmdData.HookOnFailed: return () => CallManager.FromSoftphoneHookOnFailedAsync();
                // OutgoingCall runs synchronously and always yields a delay of 0.
                case ZoomAudioCmdData.OutgoingCall: return () => { CallManager.FromSoftphoneOutgoingCall(); return Task.FromResult(0); };
                default: return null;
            }
        }

        private void RecordHoldState(ZoomAudioCmdData command)
        {
            // OnHook counts as leaving hold, so a Flash after a call has ended holds rather than
            // resumes. Mute, ring and the other commands leave held unchanged.
            if (command == ZoomAudioCmdData.Hold || command == ZoomAudioCmdData.UnHold || command == ZoomAudioCmdData.OnHook)
            {
                held = command == ZoomAudioCmdData.Hold;
            }
        }

        private void CheckAudioDeviceChanged(string name, string guid, string vid, string pid)
        {
            // Nulls become empty strings, so a field reported once as null and once as empty
            // counts as the same device and raises nothing.
            name = name ?? ""; guid = guid ?? ""; vid = vid ?? ""; pid = pid ?? "";
            if (name == deviceName && guid == deviceGuid && vid == usbVid && pid == usbPid)
            {
                return;
            }
            deviceName = name; deviceGuid = guid; usbVid = vid; usbPid = pid;
            LoggingHelper.Log(logger, $"Zoom's audio device is now '{name}' {guid} {vid} {pid}", ClassName);
            OnAudioDeviceChangedUpdate?.Invoke(this, new OnAudioDeviceChangedUpdateArgs(name, guid, vid, pid));
        }

        /// <summary>
        /// Both of these do nothing, or report no work left, while not connected.
        /// </summary>
        public void SignalNextAction()
        {
            audioCmdRxQueue?.SignalNextAction();
        }

        public bool AudioCmdRxQueueHasWorkLeft()
        {
            return audioCmdRxQueue?.HasWorkLeft() ?? false;
        }
        #endregion

        #region Headset and host to Zoom
        public bool RegisterAudioDevice(string deviceFriendlyName, Guid deviceGuid, string vendorId, string productId)
        {
            return ApiWrapper.SetAudioDevice(deviceFriendlyName, deviceGuid, vendorId, productId);
        }

        /// <summary>
        /// Reject and End both send OnHook, and Accept sends OffHook. The overloads without a call
        /// id use the single-call SDK command.
        /// </summary>
        public void AcceptCall() => SendCommand(ZoomAudioCmdData.OffHook, null);
        public void AcceptCall(string callId) => SendCommand(ZoomAudioCmdData.OffHook, callId);
        public void EndCall() => SendCommand(ZoomAudioCmdData.OnHook, null);
        public void EndCall(string callId) => SendCommand(ZoomAudioCmdData.OnHook, callId);
        public void RejectCall() => SendCommand(ZoomAudioCmdData.OnHook, null);
        public void RejectCall(string callId) => SendCommand(ZoomAudioCmdData.OnHook, callId);
        public void HoldCall() => SendCommand(ZoomAudioCmdData.Hold, null);
        public void HoldCall(string callId) => SendCommand(ZoomAudioCmdData.Hold, callId);
        public void UnholdCall() => SendCommand(ZoomAudioCmdData.UnHold, null);
        public void UnholdCall(string callId) => SendCommand(ZoomAudioCmdData.UnHold, callId);
        public void SetMicrophoneMute(bool muted) => SendCommand(muted ? ZoomAudioCmdData.Mute : ZoomAudioCmdData.UnMute, null);
        public void SetMicrophoneMute(string callId, bool muted) => SendCommand(muted ? ZoomAudioCmdData.Mute : ZoomAudioCmdData.UnMute, callId);

        /// <summary>
        /// Holds the current call, or resumes it when Zoom last reported it held.
        /// </summary>
        public void Flash()
        {
            // Always uses the single-call commands, even under multi-call control, because no call
            // id is passed.
            if (held)
            {
                UnholdCall();
            }
            else
            {
                HoldCall();
            }
        }

        private void SendCommand(ZoomAudioCmdData command, string callId)
        {
            LoggingHelper.Log(logger, $"{command}, callId={callId ?? "<none>"}", ClassName);
            // Only a null callId selects the single-call API; an empty string still goes to the
            // multi-call API.
            if (callId == null)
            {
                ApiWrapper.SetAudioCommand(command);
            }
            else
            {
                ApiWrapper.SetAudioCommandForMultiCall(command, callId);
            }
        }

        public bool IsSoftphoneInstalled()
        {
            // Reports whether Zoom is running, not whether it is installed.
            return ApiWrapper.IsZoomRunning();
        }

        /// <summary>
        /// None of these reach Zoom; they only log.
        /// </summary>
        public void Dial(string number) => LogNoAudioCommand($"Dial({number})");
        public void BringInFocus() => LogNoAudioCommand("BringInFocus");
        public void SetPhoneKeyNumber(string callId, char key) => LogNoAudioCommand($"SetPhoneKeyNumber({callId}, {key})");
        public void UpdatePresence(bool inActiveCall) => LogNoAudioCommand($"UpdatePresence({inActiveCall})");
        public void UpdatePresenceBasedOnSoftphoneAvailability() => LogNoAudioCommand("UpdatePresenceBasedOnSoftphoneAvailability");
        public void UpdatePresenceForIdleBusy(bool idleBusy) => LogNoAudioCommand($"UpdatePresenceForIdleBusy({idleBusy})");

        private void LogNoAudioCommand(string what)
        {
            LoggingHelper.Log(logger, $"{what}: Zoom's audio API has no such command", ClassName);
        }
        #endregion

        /// <summary>
        /// Raises StatusMessageUpdate synchronously on the caller's thread, which for Connect and
        /// Disconnect is inside connectLock.
        /// </summary>
        private void OnStatusMessage(string message)
        {
            LoggingHelper.Log(logger, message, ClassName);
            StatusMessageUpdate?.Invoke(this, new StatusMessageEventArgs(message));
        }
    }
}
