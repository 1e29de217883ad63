/*
 * Wraps one headset's multi-call control from the device SDK. Requests such as mute, hold, start,
 * end, accept, reject, ring and teardown are passed on to MultiCallControl, and the device's own
 * state streams are turned into CallControlEvent notifications. InitControlAsync must run first to
 * create MultiCallControl; SetSignalHandler then subscribes to connection removal and to the
 * ongoing-calls, mute, hold, ring and swap streams. Each stream callback only queues an action on
 * the inherited workQueue. That action stores the value in deviceState under a single-count
 * semaphore and drops it when a one-shot ignore flag or a time window says the update echoes a
 * request this class sent.
 */
using Jabra.NET.Sdk;
using Jabra.NET.Sdk.Core.Types;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    public class ProprietaryCallControl : CallControl, IProprietaryCallControl
    {
        #region Private Members
        private const string ClassName = nameof(ProprietaryCallControl);
        /// <summary>
        /// Default window in milliseconds, used by the parameterless IgnoreXxxForShortPeriod
        /// helpers and by IgnoreAllDeviceEventsForShortPeriod. The per-event constants below are
        /// used where a caller names a specific event kind.
        /// </summary>
        private const int IGNORE_DEVICE_EVENTS_MS = 750;
        private const int IGNORE_ON_HOOK_EVENTS_MS = 750;
        private const int IGNORE_ONGOING_CALLS_UPDATE_MS = 750;
        private const int IGNORE_MUTE_EVENTS_MS = 750;
        private const int IGNORE_HOLD_EVENTS_MS = 750;
        private const int IGNORE_RING_EVENTS_MS = 750;
        private const int IGNORE_SWAP_REQUEST_EVENTS_MS = 750;
        /// <summary>
        /// Passed unchanged as the timeout argument of MultiCallControl.SignalIncomingCall in
        /// SignalIncomingCallAsync.
        /// </summary>
        private const int RING_TIMEOUT_MS = 2000000000;

        /// <summary>
        /// Time windows stored as Unix-millisecond deadlines. An update is dropped while the
        /// current time is below the deadline, so the initial 0 means no window is open. Example: a
        /// window opened at 10,000 with 750 ms drops updates until 10,750.
        /// </summary>
        private long ignoreOnHookEventsUntilPointInTime = 0;
        private long ignoreMuteEventsUntilPointInTime = 0;
        private long ignoreHoldEventsUntilPointInTime = 0;
        private long ignoreRingEventsUntilPointInTime = 0;

        private long ignoreSwapRequestEventsUntilPointInTime = 0;
        private long ignoreOngoingCallsUpdateEventsUntilPointInTime = 0;

        /// <summary>
        /// Upper bound on how long a one-shot ignore flag stays armed. Once the current time passes
        /// the matching deadline, the next handler clears the flag instead of consuming it.
        /// </summary>
        private const int IGNORE_NEXT_UPDATE_EVENT_MAX_PERIOD_MS = 1000;
        private long ignoreNextMuteUpdateUntilPointInTime = 0;
        private long ignoreNextHoldUpdateUntilPointInTime = 0;
        private long ignoreNextRingUpdateUntilPointInTime = 0;

        private long ignoreNextSwapRequestUpdateUntilPointInTime = 0;
        private long ignoreNextOngoingCallsUpdateUntilPointInTime = 0;

        /// <summary>
        /// One-shot flags: when set and not expired, exactly one following update of that kind is
        /// dropped and the flag is cleared.
        /// </summary>
        private bool ignoreNextMuteUpdate = false;
        private bool ignoreNextHoldUpdate = false;
        private bool ignoreNextOngoingCallsUpdate = false;
        private bool ignoreNextRingUpdate = false;
        private bool ignoreNextSwapRequestUpdate = false;

        private const int SET_HEADSET_TO_OFF_HOOK_DELAY_MS = 300;
        private const int SET_HEADSET_TO_OFF_HOOK_MIN_DELAY_MS = 25;

        /// <summary>
        /// Subscription handles kept so DisposeSubscriptions can end every stream subscription, on
        /// reset or on dispose.
        /// </summary>
        private IDisposable unsubscriberRing = null;
        private IDisposable unsubscriberHold = null;
        private IDisposable unsubscriberMute = null;
        private IDisposable unsubscriberOngoingCalls = null;
        private IDisposable unsubscriberSwap = null;
        private IDisposable unsubscriberConnectionRemoved = null;

        /// <summary>
        /// Count of one. It serialises every read and write of deviceState and the ignore fields
        /// between request methods, the ignore helpers and queued device-event actions. A method
        /// already holding it must not call a helper that waits on it again.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim;

        /// <summary>
        /// Set by DoReset so the reset runs at most once, whether it comes from ResetAsync or from
        /// the connection-removed path. It is never cleared after construction.
        /// </summary>
        private bool hasBeenReset = false;
        #endregion

        public DeviceInfo DeviceInfo { get; }

        public IDevice Device { get; }
        /// <summary>
        /// Both values are read through Device on every access, so they follow whatever the device
        /// object reports.
        /// </summary>
        public string DeviceInstanceId => Device.Id.Id;
        public int ProductId => Device.ProductId;
        public string DongleName { get; }

        /// <summary>
        /// Appends the dongle only when one is set. For example, Name "Headset A" with DongleName
        /// "Link B" gives "Headset A via dongle: Link B", and a null or empty dongle gives just
        /// "Headset A".
        /// </summary>
        public string CombinedName => Name + (!string.IsNullOrEmpty(DongleName) ? " via dongle: " + DongleName : "");

        #region Multi Call Control
        /// <summary>
        /// Null until InitControlAsync completes. SetSignalHandler and every request method
        /// dereference it, so they must not run before initialisation.
        /// </summary>
        public IMultiCallControl MultiCallControl { get; private set; }

        /// <summary>
        /// Last state reported by the device or requested by this class. DoReset replaces it with a
        /// fresh instance, so callers should not keep a reference across a reset.
        /// </summary>
        public virtual MultiCallDeviceState deviceState { get; set; }

        /// <summary>
        /// Snapshot of deviceState taken by the first DoReset. It stays unchanged through later
        /// resets until someone outside sets it back to null.
        /// </summary>
        public MultiCallDeviceState NextEccInitState { get; set; }
        #endregion

        /// <summary>
        /// Stores the device and names and starts with an empty MultiCallDeviceState.
        /// MultiCallControl is not created here, so InitControlAsync is still required.
        /// </summary>
        public ProprietaryCallControl(DeviceInfo deviceInfo, IDevice device, string dongleName, ILogger logger) : base(deviceInfo, logger)
        {
            DeviceInfo = deviceInfo;

            Device = device;
            DongleName = dongleName;

            deviceState = new MultiCallDeviceState();

            NextEccInitState = null;

            semaphoreSlim = new SemaphoreSlim(1, 1);
            hasBeenReset = false;
        }

        #region Jabra Stuff
        /// <summary>
        /// Initializes the call control object
        /// </summary>
        public async override Task InitControlAsync(CallState? meetingState = null, bool? incoming = null)
        {
            // Both parameters are ignored. The only effect is creating the multi-call control that
            // every later call and subscription relies on.
            MultiCallControl = await DeviceInfo.DeviceNotifier.CreateMultiCallControlAsync(DeviceInfo.Device);
        }

        /// <summary>
        /// Call only after InitControlAsync, since every subscription reads MultiCallControl.
        /// Calling it twice replaces the stored handles, and only the newest subscriptions would
        /// then be disposed.
        /// </summary>
        public override void SetSignalHandler()
        {
            LoggingHelper.Log(Logger, "Subscribe for device signals of device = " + Device.Name, ClassName, nameof(SetSignalHandler));

            // Handling device state from Jabra
            unsubscriberConnectionRemoved = Device.ConnectionRemoved.Subscribe(connection =>
            {
                // A device can have several connections. Removing one only triggers a reset when
                // the connection the multi-call control uses is no longer connected.
                if (MultiCallControl.Connection.IsConnected == false)
                {
                    LoggingHelper.Log(Logger, "ProprietaryCallControl.[ConnectionRemoved] - Active connection for ECC was removed. Save & reset device state and unsubscribe.");
                    // The reset is queued rather than run inline, so it waits behind device-event
                    // actions already queued and still takes the semaphore.
                    PostReset();
                }
                else
                {
                    LoggingHelper.Log(Logger, "ProprietaryCallControl.[ConnectionRemoved] - One of the ways the headset was connected was removed. \nECC was set up for another connection so is still active for: " + Device.Name, ClassName, nameof(SetSignalHandler));
                }
            });

            SubscribeOngoingCalls();
            SubscribeMute();
            SubscribeHold();
            SubscribeRinger();
            SubscribeSwap();
        }
        #endregion

        #region Headset Call Control interface
        /// <summary>
        /// Returns 0 when nothing needs sending, because the call is on hold or the state already
        /// matches. Returns -1 in every other case, including after a request is sent, when the
        /// request is skipped for lack of a call, and after a logged exception.
        /// </summary>
        public async override Task<int> SetMicrophoneMuteAsync(bool mute)
        {
            int delay = -1;

            try
			{
                // While on hold no mute request is sent. The caller's mute change is not kept for
                // later.
                if(deviceState.HoldState == HoldState.OnHold)
				{
                    LoggingHelper.Log(Logger, "Device on hold. Skip update.", ClassName, nameof(SetMicrophoneMuteAsync));
                    return 0;
                }

                // No request is sent when the stored device state already matches. A NoOngoingCalls mute
                // state never matches, so a request is sent in that case.
                if((deviceState.MuteState == MuteState.Muted && mute) || (deviceState.MuteState == MuteState.Unmuted && !mute))
				{
                    LoggingHelper.Log(Logger, $"Mute state of both SP and device already in sync ({(mute ? "muted" : "unmuted")}). Skip update", ClassName, nameof(SetMicrophoneMuteAsync));
                    return 0;
                }

                // Requests are allowed during a call or right after StartCallAsync marked
                // off-hook, before the device has reported the call count rising.
                if (deviceState.OngoingCalls > 0 || deviceState.IsOffHookRequested())
				{
                    // Arms the one-shot mute flag before sending, so the device's confirming mute
                    // update is dropped instead of being reported back as a headset-initiated
                    // change. This method does not hold the semaphore, so taking it here cannot
                    // block on itself.
                    await IgnoreNextMuteUpdateAsync();

                    if (mute)
					{
                        LoggingHelper.Log(Logger, "Request MUTE for device = " + Name, ClassName, nameof(SetMicrophoneMuteAsync));

                        // Records the requested direction in deviceState before the SDK call, so a
                        // repeated request that arrives meanwhile is caught by the in-sync check
                        // above.
                        deviceState.SetMuteRequested();
                        await MultiCallControl.Mute();
                    }
                    else
					{
                        LoggingHelper.Log(Logger, "Request UNMUTE for device = " + Name, ClassName, nameof(SetMicrophoneMuteAsync));

                        deviceState.SetUnmuteRequested();
                        await MultiCallControl.Unmute();
                    }
				}
				else
				{
                    LoggingHelper.Log(Logger, $"{Name}, ongoingCalls: {deviceState.OngoingCalls}, isOffHookRequested: {deviceState.IsOffHookRequested()}, Mute/Unmute() not called", ClassName, nameof(SetMicrophoneMuteAsync));
                }	
            }
			catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(SetMicrophoneMuteAsync));
            }
            finally
            {
                LoggingHelper.Log(Logger, "SetMicrophoneMuteAsync for device = " + Name + " end.", ClassName, nameof(SetMicrophoneMuteAsync));
            }

            return delay;
        }

        public async override Task EndCallAsync(CallState meetingState)
        {
            await EndCallAsync(meetingState, false);
        }

        /// <summary>
        /// Unlike most request methods, this overload holds the semaphore for the whole check and
        /// request, so deviceState cannot change between reading OngoingCalls and sending EndCall.
        /// </summary>
        public async Task EndCallAsync(CallState meetingState, bool ignoreOnHookEvents)
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(EndCallAsync)}");

            try
            {
                if (deviceState.OngoingCalls > 0)
                {
                    LoggingHelper.Log(Logger, "calling EndCall() ...", ClassName, nameof(EndCallAsync));

                    // The deadline is written directly, not through
                    // IgnoreOnHookEventsForShortPeriod, because the single-count semaphore is
                    // already held here. Example: ending at 20,000 drops any ongoing-calls
                    // decrease reported before 20,750.
                    if (ignoreOnHookEvents)
                    {
                        ignoreOnHookEventsUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + IGNORE_ON_HOOK_EVENTS_MS;
                    }

                    await MultiCallControl.EndCall();
                }
                else
                {
                    LoggingHelper.Log(Logger, $"{Name}, ongoingCalls: {deviceState.OngoingCalls}, EndCall() not called", ClassName, nameof(EndCallAsync));
                }

            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(EndCallAsync));
            }
            finally
            {
                semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(EndCallAsync)}");
            }
        }

        /// <summary>
        /// The public path to the same one-time reset that PostReset queues. A second call, or a
        /// call after a connection-removed reset, does nothing because hasBeenReset is already set.
        /// </summary>
        public async Task ResetAsync()
		{
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(ResetAsync)}");

            try
            {
                if (!hasBeenReset)
                {
                    DoReset();
                }
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(ResetAsync));
            }
            finally
            {
                semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(ResetAsync)}");
            }
        }
        #endregion

        #region Multi Call Control Interface
        /// <summary>
        /// Arms all five one-shot flags, each taking and releasing the semaphore in turn. As a
        /// result the first update of each kind within the next second is dropped, and flags not
        /// consumed within that second lapse.
        /// </summary>
        public async Task IgnoreAllInitialDeviceUpdateEventsAsync()
        {
            LoggingHelper.Log(Logger, "", ClassName, nameof(IgnoreAllInitialDeviceUpdateEventsAsync));
            await IgnoreNextMuteUpdateAsync();
            await IgnoreNextHoldUpdateAsync();
            await IgnoreNextOngoingCallsUpdateAsync();
            await IgnoreNextRingUpdateAsync();
            await IgnoreNextSwapRequestUpdateAsync();
        }

        /// <summary>
        /// Arms the one-shot ring flag first, so the ring update the device sends in response is
        /// not reported as a new event. It returns the SDK's result, or false when the call throws.
        /// </summary>
        public async Task<bool> SignalIncomingCallAsync()
        {
            try
            {
                LoggingHelper.Log(Logger, "for device " + Name, ClassName, nameof(SignalIncomingCallAsync));

                await IgnoreNextRingUpdateAsync();

                return await MultiCallControl.SignalIncomingCall(RING_TIMEOUT_MS);
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(SignalIncomingCallAsync));
            }
            return false;
        }

        public async Task AcceptIncomingCallAsync()
        {
            try
            {
                LoggingHelper.Log(Logger, "for device " + Name, ClassName, nameof(AcceptIncomingCallAsync));
                await MultiCallControl.AcceptIncomingCall(AcceptIncomingCallBehavior.NormalAcceptIncomingCall);
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(AcceptIncomingCallAsync));
            }
        }

        /// <summary>
        /// Sends the same NormalAcceptIncomingCall behaviour as AcceptIncomingCallAsync. Only the
        /// log text differs.
        /// </summary>
        public async Task HoldAndAcceptIncomingCallAsync()
        {
            try
            {
                LoggingHelper.Log(Logger, "for device " + Name, ClassName, nameof(HoldAndAcceptIncomingCallAsync));
                await MultiCallControl.AcceptIncomingCall(AcceptIncomingCallBehavior.NormalAcceptIncomingCall);
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(HoldAndAcceptIncomingCallAsync));
            }
        }

        /// <summary>
        /// Asks the device to end the current call and accept the waiting one in a single SDK
        /// request.
        /// </summary>
        public async Task EndAndAcceptIncomingCallAsync()
        {
            try
            {
                LoggingHelper.Log(Logger, "for device " + Name, ClassName, nameof(EndAndAcceptIncomingCallAsync));
                await MultiCallControl.AcceptIncomingCall(AcceptIncomingCallBehavior.EndCurrentCallAndAcceptIncomingCall);
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(EndAndAcceptIncomingCallAsync));
            }
        }

        public async Task RejectIncomingCallAsync()
        {
            try
            {
                LoggingHelper.Log(Logger, "for device " + Name, ClassName, nameof(RejectIncomingCallAsync));
                await MultiCallControl.RejectIncomingCall();
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(RejectIncomingCallAsync));
            }
        }

        /// <summary>
        /// Opens 750 ms mute and hold windows so the device's own state changes while going
        /// off-hook are not reported. Passing true also drops the next ongoing-calls update within
        /// one second. Example: a call at 5,000 suppresses mute and hold updates until 5,750.
        /// </summary>
        public async Task StartCallAsync(bool ignoreNextOngoingCallsUpdate = false)
        {
            try
            {
                LoggingHelper.Log(Logger, "", ClassName, nameof(StartCallAsync));

                await IgnoreMuteEventsForShortPeriodAsync(IGNORE_MUTE_EVENTS_MS);
                await IgnoreHoldEventsForShortPeriodAsync(IGNORE_HOLD_EVENTS_MS);

                if (ignoreNextOngoingCallsUpdate)
                {
                    await IgnoreNextOngoingCallsUpdateAsync();
                }

                LoggingHelper.Log(Logger, "for device " + Name, ClassName, nameof(StartCallAsync));

                // Marked before the SDK call so SetMicrophoneMuteAsync and HoldCallAsync accept
                // requests while OngoingCalls is still 0.
                deviceState.SetOffHookRequested();

                await MultiCallControl.StartCall();
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(StartCallAsync));
            }
        }

        /// <summary>
        /// Same guard and on-hook window as EndCallAsync, but sends EndAll and does not take the
        /// semaphore around the check.
        /// </summary>
        public async Task EndAllCallsAsync(bool ignoreOnHookEvents = false)
        {
            try
            {
                if (deviceState.OngoingCalls > 0)
                {
                    LoggingHelper.Log(Logger, "for device " + Name, ClassName, nameof(EndAllCallsAsync));

                    if (ignoreOnHookEvents)
                    {
                        ignoreOnHookEventsUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + IGNORE_ON_HOOK_EVENTS_MS;
                    }

                    await MultiCallControl.EndAll();
                }
                else
                {
                    LoggingHelper.Log(Logger, $"for device {Name}, ongoingCalls: {deviceState.OngoingCalls}, EndAll() not called", ClassName, nameof(EndAllCallsAsync));
                }
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(EndAllCallsAsync));
            }
        }

        public async Task HoldCallAsync()
        {
            try
            {
                // Hold is only sent during a call or after an off-hook request. The one-shot flag
                // hides the device's resulting hold update.
                if (deviceState.OngoingCalls > 0 || deviceState.IsOffHookRequested())
				{
                    LoggingHelper.Log(Logger, "for device " + Name, ClassName, nameof(HoldCallAsync));

                    await IgnoreNextHoldUpdateAsync();
                    await MultiCallControl.Hold();
                }
				else
				{
                    LoggingHelper.Log(Logger, $"{Name}, ongoingCalls: {deviceState.OngoingCalls}, isOffHookRequested: {deviceState.IsOffHookRequested()}, Hold() not called", ClassName, nameof(HoldCallAsync));
                }
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(HoldCallAsync));
            }
        }

        /// <summary>
        /// Sent without any guard or ignore flag, so the device's resulting hold update is reported
        /// as an event unless a window is open.
        /// </summary>
        public async Task ResumeCallAsync()
        {
            try
            {
                LoggingHelper.Log(Logger, "for device " + Name, ClassName, nameof(ResumeCallAsync));
                await MultiCallControl.Resume();
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, $"{Name}, exception: {e.ToString()}", ClassName, nameof(ResumeCallAsync));
            }
        }

        /// <summary>
        /// Passes true to the SDK teardown. Subscriptions and deviceState are left as they are.
        /// </summary>
        public async Task TeardownAsync()
        {
            try
			{
                LoggingHelper.Log(Logger, "Teardown() for device " + Name, ClassName, nameof(TeardownAsync));
                await MultiCallControl.Teardown(true);
            }
            catch (Exception e)
            {
                LoggingHelper.Log(Logger, "Teardown: " + Name + ", exception: " + e.ToString(), ClassName, nameof(TeardownAsync));
            }
        }
        #endregion

        #region Private Reset
        /// <summary>
        /// Work item for the connection-removed path. It waits for the semaphore so it cannot
        /// interleave with a device-event action, and the ObjectDisposedException branch covers the
        /// case where Dispose has already released the semaphore.
        /// </summary>
        private void PostReset()
        {
            Func<Task> resetAction = async () =>
            {
                try
                {
                    // Wait for lock so not in the middle of another subscriber
                    await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(PostReset)} action Reset");

                    try
                    {
                        if (!hasBeenReset)
                        {
                            DoReset();
                        }
                    }
                    finally
                    {
                        // The next queued action is signalled only when this action actually
                        // released the semaphore.
                        if (semaphoreSlim.TryRelease(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(PostReset)} action Reset"))
                        {
                            SignalNextAction();
                        }
                    }
                }
                catch (ObjectDisposedException ode)
                {
                    LoggingHelper.Log(Logger, $"action Reset: {Name}, semaphore disposed during reset: {ode.Message}, skipping.", ClassName, nameof(PostReset));
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, $"action Reset: {Name}, exception: {e.ToString()}", ClassName, nameof(PostReset));
                }
            };

            workQueue.AddWork(resetAction, $"{nameof(ProprietaryCallControl)}.{nameof(PostReset)}");
        }

        /// <summary>
        /// Runs with the semaphore held. It keeps the first pre-reset state in NextEccInitState,
        /// starts from an empty state and drops every subscription, including the
        /// connection-removed one. After this, no device update reaches the queue again.
        /// </summary>
        private void DoReset()
        {
            LoggingHelper.Log(Logger, "", ClassName, nameof(DoReset));
            if (NextEccInitState == null)
            {
                this.NextEccInitState = this.deviceState;
            }

            deviceState = new MultiCallDeviceState();

            DisposeSubscriptions();

            hasBeenReset = true;
        }

        /// <summary>
        /// Each handle is nulled after disposal, so running this from both DoReset and Dispose is
        /// harmless.
        /// </summary>
        private void DisposeSubscriptions()
        {
            unsubscriberOngoingCalls?.Dispose();
            unsubscriberOngoingCalls = null;

            unsubscriberMute?.Dispose();
            unsubscriberMute = null;

            unsubscriberHold?.Dispose();
            unsubscriberHold = null;

            unsubscriberRing?.Dispose();
            unsubscriberRing = null;

            unsubscriberSwap?.Dispose();
            unsubscriberSwap = null;

            unsubscriberConnectionRemoved?.Dispose();
            unsubscriberConnectionRemoved = null;
        }
		#endregion

		#region Private Device Subscriptions
        /// <summary>
        /// Queues the handling so updates are processed one at a time in queue order. Each step
        /// waits for WaitActiveDeviceSetAsync before touching state.
        /// </summary>
        private void OnOngoingCallsUpdate(int numCalls)
        {
            Func<Task> ongoingCallsAction = async () =>
            {
                try
                {
                    LoggingHelper.Log(Logger, "WaitActiveDeviceSetAsync", ClassName, nameof(OnOngoingCallsUpdate));
                    await WaitActiveDeviceSetAsync();

                    // Wait for lock so not in the middle of another subscriber
                    await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(OnOngoingCallsUpdate)}");

                    LoggingHelper.Log(Logger, $"new number of ongoingCalls = {numCalls} (current value = {deviceState.OngoingCalls})", ClassName, nameof(OnOngoingCallsUpdate));

                    // Computed before the assignment below, which overwrites the old count.
                    // Example: 2 stored calls and an update of 1 gives true; 1 stored and 1
                    // reported gives false.
                    bool wasDecremented = (numCalls < deviceState.OngoingCalls);

                    // The count is stored even when the update is then ignored, so deviceState
                    // always follows the device. Only the event is suppressed.
                    deviceState.OngoingCalls = numCalls;

                    try
                    {
                        long currentSysTimeMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                        // An armed flag older than its one-second limit is cleared here, so a
                        // stale flag cannot swallow a much later update.
                        if (currentSysTimeMs > ignoreNextOngoingCallsUpdateUntilPointInTime)
                        {
                            ignoreNextOngoingCallsUpdate = false;
                        }

                        if (ignoreNextOngoingCallsUpdate)
                        {
                            LoggingHelper.Log(Logger, "Ignore single ongoingCalls update from the device", ClassName, nameof(OnOngoingCallsUpdate));
                            ignoreNextOngoingCallsUpdate = false;
                            // Returning inside the try still runs the finally that releases the
                            // semaphore. The event below is then skipped, because the return
                            // leaves the whole action.
                            return;
                        }

                        if (currentSysTimeMs < ignoreOngoingCallsUpdateEventsUntilPointInTime)
                        {
                            LoggingHelper.Log(Logger, "Ignore ongoing calls update from the device", ClassName, nameof(OnOngoingCallsUpdate));
                            return;
                        }

                        // Only decreases are checked against the on-hook window set by
                        // EndCallAsync or EndAllCallsAsync. Increases are always reported once
                        // they pass the checks above.
                        if (wasDecremented)
                        {
                            currentSysTimeMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                            if (currentSysTimeMs < ignoreOnHookEventsUntilPointInTime)
                            {
                                LoggingHelper.Log(Logger, "Ignore onHook update from the device", ClassName, nameof(OnOngoingCallsUpdate));
                                return;
                            }
                            else
                            {
                                LoggingHelper.Log(Logger, $"DO NOT ignore onHook update. #ms>threshold = {currentSysTimeMs - ignoreOnHookEventsUntilPointInTime}", ClassName, nameof(OnOngoingCallsUpdate));
                                // Records when an accepted on-hook happened, just before the event
                                // is raised.
                                LastOnHookReceivedTime = currentSysTimeMs;
                            }
                        }
                    }
                    finally
                    {
                        if (semaphoreSlim.TryRelease(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(OnOngoingCallsUpdate)}"))
                        {
                            SignalNextAction();
                        }
                    }
                    // Raised outside the semaphore, so event handlers can call back into request
                    // methods that take it without waiting on this action.
                    OnCallControlEvent(new CallControlEventArg(ZoomIntegration_Part.CallControlEvent.OngoingCalls, new OngoingCallsEventArgs(numCalls, wasDecremented)));
                }
                catch (ObjectDisposedException)
                {
                    LoggingHelper.Log(Logger, $"numCalls = {numCalls} semaphore disposed, skipping event", ClassName, nameof(OnOngoingCallsUpdate));
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, $"numCalls = {numCalls}, action ended in exception: {e.ToString()}", ClassName, nameof(OnOngoingCallsUpdate));
                    LoggingHelper.Log(Logger, "InnerException : "+(e.InnerException?.ToString()?? "<null>"), ClassName, nameof(OnOngoingCallsUpdate));
                }
            };

            workQueue.AddWork(ongoingCallsAction, $"{nameof(ProprietaryCallControl)}.{nameof(OnOngoingCallsUpdate)}");
        }

        private void SubscribeOngoingCalls()
        {
            LoggingHelper.Log(Logger, "for device=" + CombinedName, ClassName, nameof(SubscribeOngoingCalls));

            // ObserveOn moves the callback onto the task pool. OnOngoingCallsUpdate only queues
            // work, so the order of handling is set by workQueue, not by the SDK thread.
            unsubscriberOngoingCalls = MultiCallControl.OngoingCalls.ObserveOn(TaskPoolScheduler.Default).Subscribe(OnOngoingCallsUpdate);
        }

        /// <summary>
        /// Same flow as OnOngoingCallsUpdate: store the state, check the one-shot flag and then the
        /// window, then raise the event. Example: IgnoreNextMuteUpdateAsync at 10,000 arms the flag
        /// until 11,000. An update at 10,400 is dropped and clears the flag, while a first update
        /// at 11,200 clears the stale flag and is reported.
        /// </summary>
        private void OnMuteUpdate(MuteState muteState)
        {
            Func<Task> muteAction = async () =>
            {
                try
                {
                    // Stays null unless the update passes every ignore check with a real mute
                    // direction.
                    bool? muteChange = null;

                    LoggingHelper.Log(Logger, "WaitActiveDeviceSetAsync", ClassName, nameof(OnMuteUpdate));
                    await WaitActiveDeviceSetAsync();

                    await semaphoreSlim.WaitAsync(Logger, $"{ClassName}.{nameof(OnMuteUpdate)}({muteState})");

                    try
                    {
                        LoggingHelper.Log(Logger, $"new device mute state is '{muteState}', ignoreNextMuteUpdate is '{ignoreNextMuteUpdate}'", ClassName, nameof(OnMuteUpdate));

                        // Stored before the ignore checks, so the in-sync test in
                        // SetMicrophoneMuteAsync sees the echoed state even when no event is
                        // raised.
                        deviceState.MuteState = muteState;

                        long currentSysTimeMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                        if (currentSysTimeMs > ignoreNextMuteUpdateUntilPointInTime)
                        {
                            ignoreNextMuteUpdate = false;
                        }

                        if (ignoreNextMuteUpdate)
                        {
                            LoggingHelper.Log(Logger, "Ignore single mute update from the device", ClassName, nameof(OnMuteUpdate));
                            ignoreNextMuteUpdate = false;
                            return;
                        }

                        // The window drops every update until the deadline, unlike the one-shot
                        // flag which drops exactly one.
                        if (currentSysTimeMs < ignoreMuteEventsUntilPointInTime)
                        {
                            LoggingHelper.Log(Logger, "Ignore mute update from the device", ClassName, nameof(OnMuteUpdate));
                            return;
                        }

                        LoggingHelper.Log(Logger, $"DO NOT ignore mute signal. #ms>threshold = {currentSysTimeMs - ignoreMuteEventsUntilPointInTime}"  , ClassName, nameof(OnMuteUpdate));

                        // NoOngoingCalls is sent on as a null change, so listeners get the event but no
                        // mute or unmute direction.
                        if (muteState != MuteState.NoOngoingCalls)
                        {
                            muteChange = muteState == MuteState.Muted;
                        }
                    }
                    finally
                    {
                        if (semaphoreSlim.TryRelease(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(OnMuteUpdate)}"))
                        {
                            SignalNextAction();
                        }
                    }

                    // muteChange is still null here if the state was NoOngoingCalls.
                    OnCallControlEvent(new CallControlEventArg(ZoomIntegration_Part.CallControlEvent.Mute, muteChange));
                }
                catch (ObjectDisposedException)
                {
                    LoggingHelper.Log(Logger, $"muteState = {muteState}, semaphore disposed, skipping event", ClassName, nameof(OnMuteUpdate));
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, $"muteState = {muteState}, action ended in exception: {e.ToString()}", ClassName, nameof(OnMuteUpdate));
                }
            };

            workQueue.AddWork(muteAction, $"{nameof(ProprietaryCallControl)}.{nameof(OnMuteUpdate)}");
        }

        private void SubscribeMute()
        {
            LoggingHelper.Log(Logger, "for device=" + CombinedName, ClassName, nameof(SubscribeMute));

            // Handling device state from Jabra
            unsubscriberMute = MultiCallControl.MuteState.ObserveOn(TaskPoolScheduler.Default).Subscribe(OnMuteUpdate);
        }

        /// <summary>
        /// Same flow as OnMuteUpdate, for hold. The stored HoldState also gates
        /// SetMicrophoneMuteAsync, which skips mute requests while OnHold.
        /// </summary>
        private void OnHoldUpdate(HoldState holdState)
        {
            Func<Task> holdAction = async () =>
            {
                try
                {
                    bool? holdChange = null;

                    LoggingHelper.Log(Logger, "WaitActiveDeviceSetAsync", ClassName, nameof(OnHoldUpdate));
                    await WaitActiveDeviceSetAsync();

                    await semaphoreSlim.WaitAsync(Logger, $"{ClassName}.{nameof(OnHoldUpdate)} - holdState={holdState}");

                    try
                    {
                        LoggingHelper.Log(Logger, "", ClassName, nameof(OnHoldUpdate));

                        // Stored before filtering, so later hold checks in SetMicrophoneMuteAsync
                        // see the device's real state.
                        deviceState.HoldState = holdState;

                        long currentSysTimeMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                        if (currentSysTimeMs > ignoreNextHoldUpdateUntilPointInTime)
                        {
                            ignoreNextHoldUpdate = false;
                        }

                        if (ignoreNextHoldUpdate)
                        {
                            LoggingHelper.Log(Logger, "Ignore single hold update from the device", ClassName, nameof(OnHoldUpdate));
                            ignoreNextHoldUpdate = false;
                            return;
                        }

                        if (currentSysTimeMs < ignoreHoldEventsUntilPointInTime)
                        {
                            LoggingHelper.Log(Logger, "Ignore hold update from the device", ClassName, nameof(OnHoldUpdate));
                            return;
                        }

                        // A NoOngoingCalls hold state gives a null change instead of a direction.
                        if (holdState != HoldState.NoOngoingCalls)
                        {
                            // true means the device went on hold and false means it resumed.
                            holdChange = holdState == HoldState.OnHold;
                        }
                    }
                    finally
                    {
                        if (semaphoreSlim.TryRelease(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(OnHoldUpdate)}"))
                        {
                            SignalNextAction();
                        }
                    }

                    // holdChange is null here when the update was NoOngoingCalls.
                    OnCallControlEvent(new CallControlEventArg(ZoomIntegration_Part.CallControlEvent.Hold, holdChange));
                }
                catch (ObjectDisposedException)
                {
                    LoggingHelper.Log(Logger, $"holdState = {holdState}, semaphore disposed, skipping event", ClassName, nameof(OnHoldUpdate));
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, $"holdState = {holdState}, action ended in exception: {e.ToString()}", ClassName, nameof(OnHoldUpdate));
                    LoggingHelper.Log(Logger, "InnerException : " + (e.InnerException?.ToString() ?? "<null>"), ClassName, nameof(OnHoldUpdate));
                }
            };

            workQueue.AddWork(holdAction, $"{nameof(ProprietaryCallControl)}.{nameof(OnHoldUpdate)}");
        }

        private void SubscribeHold()
        {
            LoggingHelper.Log(Logger, "for device=" + CombinedName, ClassName, nameof(SubscribeHold));

            unsubscriberHold = MultiCallControl.HoldState.ObserveOn(TaskPoolScheduler.Default).Subscribe(OnHoldUpdate);
        }

        /// <summary>
        /// Same flow as the other handlers, but the event carries the ring state itself, with no
        /// null case.
        /// </summary>
        private void OnRingUpdate(bool ringState)
        {
            Func<Task> ringAction = async () =>
            {
                try
                {
                    LoggingHelper.Log(Logger, "WaitActiveDeviceSetAsync", ClassName, nameof(OnRingUpdate));
                    await WaitActiveDeviceSetAsync();

                    await semaphoreSlim.WaitAsync(Logger, $"{ClassName}.{nameof(OnRingUpdate)} - ringState={ringState}");

                    try
                    {
                        LoggingHelper.Log(Logger, "", ClassName, nameof(OnRingUpdate));

                        deviceState.Ring = ringState;

                        long currentSysTimeMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                        if (currentSysTimeMs > ignoreNextRingUpdateUntilPointInTime)
                        {
                            ignoreNextRingUpdate = false;
                        }

                        if (ignoreNextRingUpdate)
                        {
                            LoggingHelper.Log(Logger, "Ignore single ring update from the device", ClassName, nameof(OnRingUpdate));
                            ignoreNextRingUpdate = false;
                            return;
                        }

                        // Example: SignalIncomingCallAsync arms the one-shot flag. If that flag
                        // was already consumed or has expired, this deadline-based window is the
                        // second check before the ring event is raised.
                        if (currentSysTimeMs < ignoreRingEventsUntilPointInTime)
                        {
                            LoggingHelper.Log(Logger, "Ignore ring update from the device", ClassName, nameof(OnRingUpdate));
                            return;
                        }
                    }
                    finally
                    {
                        if (semaphoreSlim.TryRelease(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(OnRingUpdate)}"))
                        {
                            SignalNextAction();
                        }
                    }

                    OnCallControlEvent(new CallControlEventArg(ZoomIntegration_Part.CallControlEvent.Ringer, ringState));
                }
                catch (ObjectDisposedException)
                {
                    LoggingHelper.Log(Logger, $"ringState = {ringState}), semaphore disposed, skipping event", ClassName, nameof(OnRingUpdate));
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, $"ringState = {ringState}, action ended in exception: {e.ToString()}", ClassName, nameof(OnRingUpdate));
                    LoggingHelper.Log(Logger, "InnerException : " + (e.InnerException?.ToString() ?? "<null>"), ClassName, nameof(OnRingUpdate));

                }
            };

            workQueue.AddWork(ringAction, $"{nameof(ProprietaryCallControl)}.{nameof(OnRingUpdate)}");
        }

        private void SubscribeRinger()
        {
            LoggingHelper.Log(Logger, "for device=" + CombinedName, ClassName, nameof(SubscribeRinger));

            unsubscriberRing = MultiCallControl.RingState.ObserveOn(TaskPoolScheduler.Default).Subscribe(OnRingUpdate);
        }

        /// <summary>
        /// A swap request carries no value, so only the ignore checks decide whether a Swap event
        /// with a null payload is raised. No deviceState field is written.
        /// </summary>
        private void OnSwapRequest(Unit swapRequest)
        {
            Func<Task> swapAction = async () =>
            {
                try
                {
                    LoggingHelper.Log(Logger, "WaitActiveDeviceSetAsync", ClassName, nameof(OnSwapRequest));
                    await WaitActiveDeviceSetAsync();

                    await semaphoreSlim.WaitAsync(Logger, $"{ClassName}.{nameof(OnSwapRequest)} - swapRequest={swapRequest}");

                    try
                    {
                        LoggingHelper.Log(Logger, "", ClassName, nameof(OnSwapRequest));

                        long currentSysTimeMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                        if (currentSysTimeMs > ignoreNextSwapRequestUpdateUntilPointInTime)
                        {
                            ignoreNextSwapRequestUpdate = false;
                        }

                        if (ignoreNextSwapRequestUpdate)
                        {
                            LoggingHelper.Log(Logger, "Ignore single swap request update from the device", ClassName, nameof(OnSwapRequest));
                            ignoreNextSwapRequestUpdate = false;
                            return;
                        }

                        // The deadline compared here is ignoreRingEventsUntilPointInTime, so the
                        // window opened by IgnoreRingEventsForShortPeriodAsync is what drops swap
                        // requests at this step.
                        if (currentSysTimeMs < ignoreRingEventsUntilPointInTime)
                        {
                            LoggingHelper.Log(Logger, "Ignore swap request update from the device", ClassName, nameof(OnSwapRequest));
                            return;
                        }
                    }
                    finally
                    {
                        if (semaphoreSlim.TryRelease(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(OnSwapRequest)}"))
                        {
                            SignalNextAction();
                        }
                    }

                    OnCallControlEvent(new CallControlEventArg(ZoomIntegration_Part.CallControlEvent.Swap, null));
                }
                catch (ObjectDisposedException)
                {
                    LoggingHelper.Log(Logger, $"swapRequest = {swapRequest}, semaphore disposed, skipping event", ClassName, nameof(OnSwapRequest));
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, $"swapRequest = {swapRequest}), action ended in exception: {e.ToString()}", ClassName, nameof(OnSwapRequest));
                    LoggingHelper.Log(Logger, "InnerException : " + (e.InnerException?.ToString() ?? "<null>"), ClassName, nameof(OnSwapRequest));

                }
            };

            workQueue.AddWork(swapAction, $"{nameof(ProprietaryCallControl)}.{nameof(OnSwapRequest)}");
        }

        private void SubscribeSwap()
        {
            LoggingHelper.Log(Logger, "for device=" + CombinedName, ClassName, nameof(SubscribeSwap));

            // Subscribed like the other streams, so swap requests are queued in the same order as
            // the other device updates.
            unsubscriberSwap = MultiCallControl.SwapRequest.ObserveOn(TaskPoolScheduler.Default).Subscribe(OnSwapRequest);
        }
        #endregion

		#region Private Ignore device events
        /// <summary>
        /// The five IgnoreNext helpers arm a one-shot flag and its one-second expiry under the
        /// semaphore. They must not be called while the semaphore is held, because its count is
        /// one.
        /// </summary>
        private async Task IgnoreNextMuteUpdateAsync()
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextMuteUpdateAsync)}");
            try
            {
                this.ignoreNextMuteUpdate = true;
                this.ignoreNextMuteUpdateUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + IGNORE_NEXT_UPDATE_EVENT_MAX_PERIOD_MS;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextMuteUpdateAsync)}");
            }
        }

        private async Task IgnoreNextHoldUpdateAsync()
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextHoldUpdateAsync)}");
            try
            {
                this.ignoreNextHoldUpdate = true;
                this.ignoreNextHoldUpdateUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + IGNORE_NEXT_UPDATE_EVENT_MAX_PERIOD_MS;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextHoldUpdateAsync)}");
            }
        }

        private async Task IgnoreNextOngoingCallsUpdateAsync()
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextOngoingCallsUpdateAsync)}");
            try
            {
                this.ignoreNextOngoingCallsUpdate = true;
                this.ignoreNextOngoingCallsUpdateUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + IGNORE_NEXT_UPDATE_EVENT_MAX_PERIOD_MS;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextOngoingCallsUpdateAsync)}");
            }
        }

        private async Task IgnoreNextRingUpdateAsync()
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextRingUpdateAsync)}");
            try
            {
                this.ignoreNextRingUpdate = true;
                this.ignoreNextRingUpdateUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + IGNORE_NEXT_UPDATE_EVENT_MAX_PERIOD_MS;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextRingUpdateAsync)}");
            }
        }

        private async Task IgnoreNextSwapRequestUpdateAsync()
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextSwapRequestUpdateAsync)}");
            try
            {
                this.ignoreNextSwapRequestUpdate = true;
                this.ignoreNextSwapRequestUpdateUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + IGNORE_NEXT_UPDATE_EVENT_MAX_PERIOD_MS;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreNextSwapRequestUpdateAsync)}");
            }
        }

        /// <summary>
        /// Opens the on-hook window with the default 750 ms. Being async void, its caller cannot
        /// await it or observe its exceptions.
        /// </summary>
        private async void IgnoreOnHookEventsForShortPeriod()
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreOnHookEventsForShortPeriod)}");
            try
            {
                ignoreOnHookEventsUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + IGNORE_DEVICE_EVENTS_MS;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreOnHookEventsForShortPeriod)}"); }
        }


        /// <summary>
        /// Parameterless form using the default window. As an async void method it gives callers
        /// nothing to await.
        /// </summary>
        private async void IgnoreOngoingCallsUpdateEventsForShortPeriod()
        {
            IgnoreOngoingCallsUpdateEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
        }

        /// <summary>
        /// Opens or moves the ongoing-calls window. A later call replaces the deadline even when
        /// the new one is earlier.
        /// </summary>
        private async Task IgnoreOngoingCallsUpdateEventsForShortPeriodAsync(long millisecs)
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreOngoingCallsUpdateEventsForShortPeriodAsync)}");
            try
            {
                ignoreOngoingCallsUpdateEventsUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + millisecs;
            }
            finally 
            {
                semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreOngoingCallsUpdateEventsForShortPeriodAsync)}"); 
            }
        }

        /// <summary>
        /// Default-length wrapper for the mute window. Callers cannot await it.
        /// </summary>
        private async void IgnoreMuteEventsForShortPeriod()
        {
            await IgnoreMuteEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
        }

        /// <summary>
        /// Writes the deadline that OnMuteUpdate compares against, under the semaphore. For
        /// example, a millisecs of 750 at 5,000 gives 5,750.
        /// </summary>
        private async Task IgnoreMuteEventsForShortPeriodAsync(long millisecs)
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreMuteEventsForShortPeriodAsync)}");
            try
            {
                ignoreMuteEventsUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + millisecs;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreMuteEventsForShortPeriodAsync)}"); }
        }

        /// <summary>
        /// Default-length wrapper for the hold window. Callers cannot await it.
        /// </summary>
        private async void IgnoreHoldEventsForShortPeriod()
        {
            await IgnoreHoldEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
        }

        /// <summary>
        /// Writes the deadline that OnHoldUpdate compares against, under the semaphore.
        /// </summary>
        private async Task IgnoreHoldEventsForShortPeriodAsync(long millisecs)
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreHoldEventsForShortPeriodAsync)}");
            try
            {
                ignoreHoldEventsUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + millisecs;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreHoldEventsForShortPeriodAsync)}"); }
        }

        /// <summary>
        /// Default-length wrapper for the ring window.
        /// </summary>
        private async void IgnoreRingEventsForShortPeriod()
        {
            IgnoreRingEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
        }

        /// <summary>
        /// Writes the deadline read by both OnRingUpdate and OnSwapRequest.
        /// </summary>
        private async Task IgnoreRingEventsForShortPeriodAsync(long millisecs)
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreRingEventsForShortPeriodAsync)}");
            try
            {
                ignoreRingEventsUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + millisecs;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreRingEventsForShortPeriodAsync)}"); }
        }

        /// <summary>
        /// Default-length wrapper for the swap-request window.
        /// </summary>
        private async void IgnoreSwapRequestEventsForShortPeriod()
        {
            IgnoreSwapRequestEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
        }

        /// <summary>
        /// Writes ignoreSwapRequestEventsUntilPointInTime under the semaphore.
        /// </summary>
        private async Task IgnoreSwapRequestEventsForShortPeriodAsync(long millisecs)
        {
            await semaphoreSlim.WaitAsync(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreSwapRequestEventsForShortPeriodAsync)}");
            try
            {
                ignoreSwapRequestEventsUntilPointInTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + millisecs;
            }
            finally { semaphoreSlim.Release(Logger, $"{nameof(ProprietaryCallControl)}.{nameof(IgnoreSwapRequestEventsForShortPeriodAsync)}"); }
        }

        /// <summary>
        /// Opens all five windows one after another. Each call takes and releases the semaphore
        /// separately, so a queued action may run between them.
        /// </summary>
        private async void IgnoreAllDeviceEventsForShortPeriod()
        {
            await IgnoreOngoingCallsUpdateEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
            await IgnoreMuteEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
            await IgnoreHoldEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
            await IgnoreRingEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
            await IgnoreSwapRequestEventsForShortPeriodAsync(IGNORE_DEVICE_EVENTS_MS);
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Subscriptions are disposed before the semaphore, so no new device update is queued
        /// afterwards. Actions already queued then hit ObjectDisposedException on the semaphore and
        /// log that they are skipping.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                try
                {
                    LoggingHelper.Log(Logger, "disposing for device " + Name, ClassName, nameof(Dispose));
                    DisposeSubscriptions();
                    // After this, any request method or queued action that reaches the semaphore
                    // throws ObjectDisposedException. The queued actions catch it, and the request
                    // methods log it through their general exception handlers.
                    semaphoreSlim?.Dispose();
                    LoggingHelper.Log(Logger, "disposed subscriptions and semaphore for " + Name, ClassName, nameof(Dispose));

                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, "exception: " + e.Message, ClassName, nameof(Dispose));
                }
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
