/*
 * Connects a softphone with the active headset. Softphone commands (off hook, on hook, ring, mute,
 * hold) are recorded in a private set of flags and then applied to the device. Headset events and
 * Windows call-UI events are checked against those flags and passed on to the softphone. Two kinds
 * of device are handled: a proprietary call-control device that reports its own call state, and a
 * native Bluetooth device driven through a Windows VoIP phone call and an audio endpoint. One
 * SemaphoreSlim with a single slot serializes most entry points; some of them release it early,
 * before a long device action, and track whether a second release is still owed. The recorded
 * flags outlive headset changes, so setting a new headset replays them onto it, and the
 * softphone-side methods return a delay in milliseconds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Autofac;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    public class LegacyCallManager : ICallManager
    {
        /// <summary>
        /// Timing for the off-hook retry in FromSoftphoneHookOnFailedAsync: the retry is aimed at
        /// 300 ms after the device's last on-hook and is never scheduled sooner than 25 ms from
        /// now.
        /// </summary>
        private const int SET_HEADSET_TO_OFF_HOOK_DELAY_MS = 300;
        private const int SET_HEADSET_TO_OFF_HOOK_MIN_DELAY_MS = 25;
        /// <summary>
        /// Delays in milliseconds returned by the From* softphone methods, one per kind of device
        /// command; several paths return 0 instead, for example when no headset is set or when
        /// nothing had to be done on the device.
        /// </summary>
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_ON_HOOK = 600;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_OFF_HOOK = 600;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_REJECT = 500;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_RING_OFF = 25;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_RING_ON = 50;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOLD = 50;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_UNHOLD = 50;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOOK_ON_FAILED = 500;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_MUTE_UNMUTE = 25;

        /// <summary>
        /// Guards activeHeadset, legacyZoomState and meetingState. It has one slot and is not
        /// reentrant, so a method that holds it must release it before calling another method that
        /// waits on it.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim;
        /// <summary>
        /// One-shot timer that calls SetHeadsetToOffHook; it is created disarmed and only
        /// FromSoftphoneHookOnFailedAsync arms it.
        /// </summary>
        private readonly System.Threading.Timer setHeadsetToOffHookTimer;

        /// <summary>
        /// Flags last reported by the softphone. The From* softphone methods write them; the
        /// device-event handlers and InitializeDeviceCallStateAsync read them.
        /// </summary>
        private readonly LegacyZoomState legacyZoomState;

        /// <summary>
        /// Null when no headset is set. Every ActiveHeadsetAs* accessor dereferences it, so callers
        /// test it for null first.
        /// </summary>
        private ICallControl activeHeadset;
        /// <summary>
        /// Last mute value sent to or received from the native audio endpoint; a volume
        /// notification reaches the softphone only when its mute value differs from this one.
        /// </summary>
        private bool muted;

        /// <summary>
        /// These ICallManager members have empty bodies in this manager.
        /// </summary>
        public void SyncMuteAndHoldState() { }
        public void OnReconciliationCommandCompleted(ZoomIntegration_Part.ZoomAudioCmdData command, string callId) { }
        public void UpdateIntegrationState(bool updateAllStates, bool resetState = false) { }

        /// <summary>
        /// The callId overloads drop the id and forward to the parameterless versions, so this
        /// manager keeps a single set of call flags whatever id the caller passes.
        /// </summary>
        public Task<int> FromSoftphoneOnHookAsync(string callId) => FromSoftphoneOnHookAsync();
        public Task<int> FromSoftphoneOffHookAsync(string callId) => FromSoftphoneOffHookAsync();
        public Task<int> FromSoftphoneRingOnAsync(string callId) => FromSoftphoneRingOnAsync();
        public Task<int> FromSoftphoneRingOffAsync(string callId) => FromSoftphoneRingOffAsync();
        public Task<int> FromSoftphoneMicrophoneMuteAsync(string callId, bool mute) => FromSoftphoneMicrophoneMuteAsync(mute);
        public Task<int> FromSoftphoneHoldCallAsync(string callId) => FromSoftphoneHoldCallAsync();
        public Task<int> FromSoftphoneUnholdCallAsync(string callId) => FromSoftphoneUnholdCallAsync();
        // Class attributes
        private const string ClassName = "LegacyCallManager";
        /// <summary>
        /// Call state of the native Bluetooth path. The methods below set it to IncomingRing,
        /// AnswerRequested, InProgress or Ended, and SoftphoneOffHookGetAction reads it to choose
        /// which VoIP notification to send.
        /// </summary>
        private CallState _meetingState;
        /// <summary>
        /// The setter writes only a differing value, which for an enum amounts to a plain
        /// assignment.
        /// </summary>
        private CallState meetingState
        {
            get { return _meetingState; }
            set { if (_meetingState != value) { _meetingState = value; } }
        }
        private ILogger logger;
        private ISoftphone softphone;

        public ICallControl Headset => activeHeadset;
        /// <summary>
        /// Views of activeHeadset by device kind: the proprietary view is null for native Bluetooth
        /// devices, and the three native views are null otherwise. A cast to the wrong concrete
        /// class throws InvalidCastException.
        /// </summary>
        private IProprietaryCallControl ActiveHeadsetAsNonNativeBT => (activeHeadset.IsNativeBluetoothDevice) ? null : ((ProprietaryCallControl)activeHeadset);
        private VoipCallControl ActiveHeadsetAsVoipCallControl => (!activeHeadset.IsNativeBluetoothDevice) ? null : ((VoipCallControl)activeHeadset);
        private NAudio.CoreAudioApi.MMDevice ActiveHeadsetAsMMDevice => (!activeHeadset.IsNativeBluetoothDevice) ? null : ((VoipCallControl)activeHeadset).MMDevice;
        private Windows.ApplicationModel.Calls.VoipPhoneCall ActiveHeadsetAsVoipPhoneCall => (!activeHeadset.IsNativeBluetoothDevice) ? null : ((VoipCallControl)activeHeadset).VoipPhoneCall;

        /// <summary>
        /// Switches the active headset under the lock and brings the new one to the softphone's
        /// recorded call state. Passing the current device changes nothing; passing null detaches
        /// the old device and leaves UseNativeBt false.
        /// </summary>
        public async Task SetHeadsetAsync(ICallControl newDevice)
        {
            LoggingHelper.Log(logger, "newDevice: " + (newDevice?.Name ?? "<null>"), LegacyCallManager.ClassName, "SetHeadsetAsync");
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.SetHeadsetAsync");
            // A value of 1 means this method still holds the lock. It is replaced by the value
            // InitializeDeviceCallStateAsync returns, which shows whether that method already
            // released the lock, so the finally block releases at most once.
            var SemaphoreUsageCount = 1;

            try
            {
                if (!object.Equals(activeHeadset, newDevice))
                {
                    // The old native endpoint's volume handler is detached first, so its mute
                    // changes stop reaching the softphone after the switch.
                    if (activeHeadset?.IsNativeBluetoothDevice == true)
                    {
                        VoipCallControl oldNativeDevice = ActiveHeadsetAsVoipCallControl;
                        oldNativeDevice.VolumeNotification -= this.AudioEndpointVolume_OnVolumeNotification;
                    }

                    activeHeadset = newDevice;
                    // Set before initialization because SoftphoneHoldCallAsync and PrintStates
                    // branch on UseNativeBt and not on the device itself.
                    UseNativeBt = (newDevice != null && newDevice.IsNativeBluetoothDevice);

                    // If this throws while the lock is still held, the exception reaches the catch
                    // below with the count still 1, and the finally block releases the lock.
                    SemaphoreUsageCount = await InitializeDeviceCallStateAsync(false);

                    if (UseNativeBt)
                    {
                        // Hands VoipCallMuteStateChanged to VoipCallControl and subscribes to the
                        // new endpoint's volume notifications; these steps can run after
                        // InitializeDeviceCallStateAsync has already released the lock.
                        VoipCallControl.CheckAndSetVoipMuteStateChanged(VoipCallMuteStateChanged);

                        VoipCallControl nativeDevice = ActiveHeadsetAsVoipCallControl;
                        nativeDevice.VolumeNotification += AudioEndpointVolume_OnVolumeNotification;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown; the count alone decides whether the finally
                // block still releases.
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "SetHeadsetAsync");
            }
            finally
            {
                if (SemaphoreUsageCount > 0)
                {
                    SemaphoreUsageCount = semaphoreSlim.Release(logger, "LegacyCallManager.SetHeadsetAsync");
                }
            }
        }

        /// <summary>
        /// Drops the active headset. A proprietary device has a ringing call rejected, then all of
        /// its calls ended, then is torn down. legacyZoomState is left untouched, so a later
        /// SetHeadsetAsync replays it onto the next device.
        /// </summary>
        public async Task ResetHeadsetAsync()
        {
            LoggingHelper.Log(logger, "", LegacyCallManager.ClassName, "ResetHeadsetAsync");
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.ResetHeadsetAsync");
            try
            {
                if (activeHeadset != null && !activeHeadset.IsNativeBluetoothDevice)
                {
                    if (legacyZoomState.ring)
                    {
                        await ActiveHeadsetAsNonNativeBT.RejectIncomingCallAsync();
                    }

                    await ActiveHeadsetAsNonNativeBT.EndAllCallsAsync(ignoreOnHookEvents: false);
                    await ActiveHeadsetAsNonNativeBT.TeardownAsync();
                }
            }
            catch(Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "ResetHeadsetAsync");
            }
            finally
            {
                // This cleanup runs even when the device calls above throw, so the reference is
                // always cleared and the lock is always released.
                if (activeHeadset?.IsNativeBluetoothDevice == true)
                {
                    ActiveHeadsetAsVoipCallControl.VolumeNotification -= this.AudioEndpointVolume_OnVolumeNotification;
                }
                activeHeadset = null;
                UseNativeBt = false;
                semaphoreSlim.Release(logger, "LegacyCallManager.ResetHeadsetAsync");
            }
        }

        // ICallManager Properties
        public Microsoft.VisualStudio.Threading.AsyncManualResetEvent ActiveDeviceReady { get; set; }
        /// <summary>
        /// Settable by callers; nothing in this class reads or writes it.
        /// </summary>
        public ZoomState ZoomState { get; set; }
        /// <summary>
        /// Written by FromHeadsetLineBusyChanged before any early return.
        /// </summary>
        public bool IsDeviceBusy { get; private set; }
        /// <summary>
        /// Written by FromHeadsetIdleBusyChanged and read by FromHeadsetLineBusyChanged to suppress
        /// line-busy presence.
        /// </summary>
        public bool IsDeviceIdleBusy { get; private set; }
        /// <summary>
        /// Gates presence updates in the line-busy and idle-busy handlers.
        /// </summary>
        public bool SetPresenceEnabled { get; set; }
        public ISoftphone Softphone
        {
            get
            {
                return softphone;
            }
            set
            {
                // Blocking wait, because a property setter cannot await.
                SemaphoreLogExtension.Wait(semaphoreSlim, logger, "LegacyCallManager.Softphone setter");
                try
                {
                    softphone = value;
                    // Clearing the softphone puts the device into idle. SetActiveDeviceToIdleAsync
                    // takes no lock of its own, so it runs here while the lock is held, and the
                    // setter blocks on its result.
                    if (softphone == null)
                    {
                        SetActiveDeviceToIdleAsync().GetAwaiter().GetResult();
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log(logger, "setter exception: " + ex.Message, LegacyCallManager.ClassName, "Softphone");
                }
                finally
                {
                    semaphoreSlim.Release(logger, "LegacyCallManager.Softphone setter");
                }
            }
        }
        /// <summary>
        /// Set from the device kind by SetHeadsetAsync and cleared by ResetHeadsetAsync; the public
        /// setter also lets other code write it.
        /// </summary>
        public bool UseNativeBt { get; set; }
        /// <summary>
        /// True when meetingState is Ended; the on-hook, idle, hook-on-failed and ResetCallState
        /// paths set that value.
        /// </summary>
        public bool CallEnded { get => meetingState == CallState.Ended; }

        /// <summary>
        /// Resolves the logger from the container. It creates the lock with one free slot and the
        /// retry timer disarmed (Timeout.Infinite for both the due time and the period).
        /// </summary>
        public LegacyCallManager()
        {
            logger = IocContainer.Container.Resolve<ILogger>();

            legacyZoomState = new LegacyZoomState();
            semaphoreSlim = new SemaphoreSlim(1, 1);
            setHeadsetToOffHookTimer = new System.Threading.Timer(this.SetHeadsetToOffHook, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Brings the device to the call state the softphone last reported, taken from
        /// legacyZoomState, and returns whether the caller still holds the semaphore. Callers must
        /// hold the semaphore on entry. When the off-hook or ring step runs, the lock is released
        /// before the device action so that action runs without it. The caller then releases again
        /// only if the returned value is above zero, so an exception after the release is logged
        /// here and not thrown.
        /// </summary>
        private async Task<int> InitializeDeviceCallStateAsync(bool handleHookOnFailed)
        {
            // this method will bring a device from it's current (idle or otherwise) state to the state Zoom wants, based on
            // information in the ZoomState

            LoggingHelper.Log(logger, $"handleHookOnFailed={handleHookOnFailed}",
                LegacyCallManager.ClassName, "InitializeDeviceCallStateAsync");

            // Returning 1 tells the caller the lock is still held.
            if (activeHeadset == null)
            {
                LoggingHelper.Log(logger, "active device is Null!", LegacyCallManager.ClassName, "InitializeDeviceCallStateAsync");
                return 1;
            }

            PrintStates("InitializeDeviceCallStateAsync");

            int SemaphoreUsageCount = 1;

            try
            {
                // A proprietary device is first cleared of its calls, except on the hook-failure
                // retry, which keeps the device's existing calls.
                if (!activeHeadset.IsNativeBluetoothDevice && !handleHookOnFailed)
                {
                    await ActiveHeadsetAsNonNativeBT.EndAllCallsAsync(ignoreOnHookEvents: false);
                }

                // The off-hook action is chosen under the lock, and the lock is released before
                // the action is awaited. From here SemaphoreUsageCount holds the value Release
                // returned, and the ring step below releases only if that value is still above
                // zero.
                if (legacyZoomState.offHook)
                {
                    Func<Task> action = SoftphoneOffHookGetAction();
                    SemaphoreUsageCount = semaphoreSlim.Release(logger, "LegacyCallManager.InitializeDeviceCallStateAsync");
                    if (action != null)
                    {
                        await action();
                        // A native call that was Ended has just been started as an outgoing call
                        // by the chosen action, so it is marked active and its signal handler is
                        // installed.
                        if (activeHeadset != null && activeHeadset.IsNativeBluetoothDevice && meetingState == CallState.Ended)
                        {
                            ActiveHeadsetAsVoipCallControl.VoipPhoneCall.NotifyCallActive();

                            activeHeadset.SetSignalHandler();

                        }

                        meetingState = CallState.InProgress;
                    }
                }

                // Mute and hold are replayed only onto proprietary devices. The private
                // SoftphoneHoldCallAsync is used because FromSoftphoneHoldCallAsync would wait on
                // the lock that this method may still hold.
                if (!activeHeadset.IsNativeBluetoothDevice)
                {
                    if (legacyZoomState.mute)
                    {
                        await activeHeadset.SetMicrophoneMuteAsync(true);
                    }

                    if (legacyZoomState.hold)
                    {
                        await SoftphoneHoldCallAsync();
                    }
                }

                // Ring is replayed last. The lock is released first unless the off-hook step
                // already did so, because the ring action can stay pending until the call is
                // accepted or rejected.
                if (legacyZoomState.ring)
                {
                    Func<Task<bool>> action = SoftphoneRingOnGetAction(out string deviceId);
                    if (SemaphoreUsageCount > 0)
                    {
                        SemaphoreUsageCount = semaphoreSlim.Release(logger, "LegacyCallManager.InitializeDeviceCallStateAsync");
                    }
                    await SoftphoneRingOnDoActionAsync(action, deviceId);
                }

                // Without an off-hook call the hold flag is cleared, so later IsHoldStateInSync
                // checks expect the device to report NotOnHold or NoOngoingCalls.
                if (!legacyZoomState.offHook)
                {
                    legacyZoomState.hold = false;
                }
            }
            catch (Exception ex) when (SemaphoreUsageCount < 1)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "InitializeDeviceCallStateAsync");
            }

            return SemaphoreUsageCount;
        }

        /// <summary>
        /// Ends whatever the device is doing and marks meetingState Ended. It takes no lock, so it
        /// must be called with the lock held. Ended is set even when the device calls throw,
        /// because the catch only logs.
        /// </summary>
        private async Task SetActiveDeviceToIdleAsync()
        {
            if (activeHeadset == null)
            {
                LoggingHelper.Log(logger, "active device is Null!", LegacyCallManager.ClassName, "SetActiveDeviceToIdleAsync");
                return;
            }

            LoggingHelper.Log(logger, "activeHeadset is: " + activeHeadset.Name, LegacyCallManager.ClassName, "SetActiveDeviceToIdleAsync");

            try
            {
                if (!UseNativeBt)
                {
                    // The device's ring is rejected when either the softphone or the device
                    // reports ringing; the remaining calls are ended afterwards.
                    if (legacyZoomState.ring || ActiveHeadsetAsNonNativeBT.deviceState.Ring)
                    {
                        LoggingHelper.Log(logger, "Reject incoming call", LegacyCallManager.ClassName, "SetActiveDeviceToIdleAsync");
                        await ActiveHeadsetAsNonNativeBT.RejectIncomingCallAsync();
                    }
                    await ActiveHeadsetAsNonNativeBT.EndAllCallsAsync(ignoreOnHookEvents: false);
                }
                else
                {
                    // The native path ends its single call, passing the current meetingState.
                    await activeHeadset.EndCallAsync(meetingState);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "SetActiveDeviceToIdleAsync");
            }

            meetingState = CallState.Ended;
            LoggingHelper.Log(logger, "meetingState ended", LegacyCallManager.ClassName, "SetActiveDeviceToIdleAsync");
        }

        /// <summary>
        /// Timer callback armed by FromSoftphoneHookOnFailedAsync. It runs as async void on a
        /// thread-pool thread, so it takes the lock itself and logs errors instead of throwing
        /// them.
        /// </summary>
        private async void SetHeadsetToOffHook(object state)
        {
            LoggingHelper.Log(logger, "Init device according to call state(s)", LegacyCallManager.ClassName, "SetHeadsetToOffHook");
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.SetHeadsetToOffHook");

            int SemaphoreUsageCount = 1;

            try
            {
                // Disarms the timer, which also cancels any new due time set by another hook
                // failure while this callback was waiting for the lock.
                setHeadsetToOffHookTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // handleHookOnFailed true keeps the device's existing calls instead of ending them
                // first.
                SemaphoreUsageCount = await InitializeDeviceCallStateAsync(handleHookOnFailed: true);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "SetHeadsetToOffHook");
            }
            finally
            {
                if (SemaphoreUsageCount > 0)
                {
                    SemaphoreUsageCount = semaphoreSlim.Release(logger, "LegacyCallManager.SetHeadsetToOffHook");
                }
            }
        }

        /// <summary>
        /// Native endpoint volume callback, run without the lock; it passes a mute change to the
        /// softphone only when it differs from muted. Example: muted is false and a notification
        /// arrives with Muted true, so the softphone is told to mute and muted becomes true; a
        /// repeated true notification is then ignored.
        /// </summary>
        private void AudioEndpointVolume_OnVolumeNotification(NAudio.CoreAudioApi.AudioVolumeNotificationData data)
        {
            if (UseNativeBt && muted != data.Muted)
            {
                muted = data.Muted;
                LoggingHelper.Log(logger, "Mute state: " + data.Muted.ToString(), LegacyCallManager.ClassName, "AudioEndpointVolume_OnVolumeNotification");
                softphone.SetMicrophoneMute(muted);
            }
        }

        // ICallManager methods
        public async void FromHeadsetFlash()
        {
            // Flash button on the headset: it answers the softphone call only while the softphone
            // reports ringing and otherwise does nothing. The null check runs before the lock is
            // taken.
            if (softphone == null)
            {
                LoggingHelper.Log(logger, "Warning: softphone is Null!", LegacyCallManager.ClassName, "FromHeadsetFlash");
                return;
            }

            LoggingHelper.Log(logger, "", LegacyCallManager.ClassName, "FromHeadsetFlash");
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromHeadsetFlash");
            try
            {
                if (legacyZoomState.ring)
                {
                    softphone.AcceptCall();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromHeadsetFlash");
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromHeadsetFlash");
            }
        }

        public void FromHeadsetIdleBusyChanged(bool idleBusy)
        {
            // Stored even when there is no softphone or presence is disabled, because
            // FromHeadsetLineBusyChanged reads it.
            IsDeviceIdleBusy = idleBusy;

            if (softphone == null)
            {
                return;
            }
            if (!SetPresenceEnabled)
            {
                return;
            }
            LoggingHelper.Log(logger, $"idleBusy = {idleBusy}", LegacyCallManager.ClassName, "FromHeadsetIdleBusyChanged");
            try
            {
                softphone.UpdatePresenceForIdleBusy(idleBusy);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromHeadsetIdleBusyChanged");
            }
        }

        public void FromHeadsetLineBusyChanged(bool lineBusy)
        {
            // Stored before any early return. Presence rules: a busy line needs
            // SetPresenceEnabled, a free line is passed on regardless, and nothing is sent while
            // the device is idle-busy. Example: lineBusy false, presence disabled, not idle-busy,
            // so UpdatePresence(false) is sent.
            IsDeviceBusy = lineBusy;
            if (softphone == null)
            {
                return;
            }
            LoggingHelper.Log(logger, $"lineBusy = {lineBusy}", LegacyCallManager.ClassName, "FromHeadsetLineBusyChanged");
            if (lineBusy && !SetPresenceEnabled)
            {
                return;
            }
            if (IsDeviceIdleBusy)
            {
                return;
            }
            try
            {
                softphone.UpdatePresence(lineBusy);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromHeadsetLineBusyChanged");
            }
        }

        /// <summary>
        /// Handles the device's ongoing-call count, for proprietary devices only. It may end the
        /// softphone call, and it queues mute or hold commands where the device differs from the
        /// softphone's flags. Returns inside the try block still release the lock through finally.
        /// </summary>
        public async void FromHeadsetOngoingCallsUpdate(OngoingCallsEventArgs args)
        {
            LoggingHelper.Log(logger, $"new number of ongoingCalls is '{args.OngoingCalls}', CallEnded='{args.CallEnded}'",
                LegacyCallManager.ClassName, "FromHeadsetOngoingCallsUpdate");

            if (softphone == null)
            {
                LoggingHelper.Log(logger, "Warning: softphone is Null!", LegacyCallManager.ClassName, "FromHeadsetOngoingCallsUpdate");
                return;
            }
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromHeadsetOngoingCallsUpdate");
            try
            {
                if (activeHeadset == null)
                {
                    LoggingHelper.Log(logger, "Error: active device is Null!", LegacyCallManager.ClassName, "FromHeadsetOngoingCallsUpdate");
                    return;
                }
                if (activeHeadset.IsNativeBluetoothDevice)
                {
                    LoggingHelper.Log(logger, "Error: active device is native BT device!", LegacyCallManager.ClassName, "FromHeadsetOngoingCallsUpdate");
                    return;
                }

                // While queued softphone audio commands remain, the flags may still change, so no
                // comparison is made against them.
                if (softphone.AudioCmdRxQueueHasWorkLeft())
                {
                    LoggingHelper.Log(logger, "Still busy processing softphone audio commands. Skip onOngoingCalls update.",
                        LegacyCallManager.ClassName, "FromHeadsetOngoingCallsUpdate");
                    return;
                }

                PrintStates("FromHeadsetOngoingCallsUpdate");

                // An ended device call ends the softphone call, except while the softphone is
                // ringing, when the incoming call is left alone.
                if (args.CallEnded && !legacyZoomState.ring)
                {
                    softphone.EndCall();
                }

                // While calls are up, the softphone's flags win: a mismatch queues the softphone's
                // own mute or hold value. Mute is not queued again while the device already has
                // the same request pending.
                if (!args.CallEnded && args.OngoingCalls > 0)
                {
                    IProprietaryCallControl device = ActiveHeadsetAsNonNativeBT;

                    if (device != null)
                    {
                        if (!legacyZoomState.IsMuteStateInSync(device.deviceState))
                        {
                            if (legacyZoomState.mute && !device.deviceState.IsMuteRequested())
                            {
                                LoggingHelper.Log(logger, $"Mute state not in sync. Set mute state of the device to: {legacyZoomState.mute}", LegacyCallManager.ClassName, "FromHeadsetOngoingCallsUpdate");
                                softphone.SendAudioCommandToWorkQueue(ZoomAudioCmdData.Mute);
                            }
                            else if (!legacyZoomState.mute && !device.deviceState.IsUnmuteRequested())
                            {
                                LoggingHelper.Log(logger, $"Mute state not in sync. Set mute state of the device to: {legacyZoomState.mute}", LegacyCallManager.ClassName, "FromHeadsetOngoingCallsUpdate");
                                softphone.SendAudioCommandToWorkQueue(ZoomAudioCmdData.UnMute);
                            }
                        }

                        if (!legacyZoomState.IsHoldStateInSync(device.deviceState))
                        {
                            LoggingHelper.Log(logger, $"Hold state not in sync. Set hold state of the device to: {legacyZoomState.hold}", 
                                LegacyCallManager.ClassName, "FromHeadsetOngoingCallsUpdate");
                            softphone.SendAudioCommandToWorkQueue(legacyZoomState.hold ? ZoomAudioCmdData.Hold : ZoomAudioCmdData.UnHold);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromHeadsetOngoingCallsUpdate");
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromHeadsetOngoingCallsUpdate");
            }
        }

        /// <summary>
        /// Handles a device mute change for proprietary devices. Only a Muted or Unmuted state that
        /// differs from legacyZoomState.mute is passed to the softphone; other states, such as
        /// NoOngoingCalls, leave muteRequestedFromDevice null and nothing is sent.
        /// </summary>
        public async void FromHeadsetMuteUpdate(Jabra.NET.Sdk.Modules.EasyCallControl.Types.MuteState muteState)
        {
            LoggingHelper.Log(logger, $"new device mute state is '{muteState}'", LegacyCallManager.ClassName, "FromHeadsetMuteUpdate");

            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromHeadsetMuteUpdate");
            try
            {
                if (activeHeadset == null)
                {
                    LoggingHelper.Log(logger, "Error: active device is Null!", LegacyCallManager.ClassName, "FromHeadsetMuteUpdate");
                    return;
                }

                if (activeHeadset.IsNativeBluetoothDevice)
                {
                    LoggingHelper.Log(logger, "Error: active device is native BT device!", LegacyCallManager.ClassName, "FromHeadsetMuteUpdate");
                    return;
                }

                // A mismatch with the cached device state is only logged here; unlike the hold
                // handler, processing continues with the reported value.
                if (muteState != ActiveHeadsetAsNonNativeBT.deviceState.MuteState)
                {
                    LoggingHelper.Log(logger, "Error: deviceState has not been updated correctly. " +
                        $"mute is still = {ActiveHeadsetAsNonNativeBT.deviceState.MuteState}", LegacyCallManager.ClassName, "FromHeadsetMuteUpdate");
                }

                PrintStates("FromHeadsetMuteUpdate");

                bool? muteRequestedFromDevice = null;
                if (muteState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.MuteState.Muted ||
                    muteState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.MuteState.Unmuted)
                {
                    muteRequestedFromDevice = muteState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.MuteState.Muted;
                }

                if (muteRequestedFromDevice != null)
                {
                    bool mute = muteRequestedFromDevice.Value;

                    // The values already agree, so the method returns, and finally releases the
                    // lock.
                    if (mute == legacyZoomState.mute)
                    {
                        LoggingHelper.Log(logger, "Both softphone and device already " + (mute ? "muted" : "unmuted")
                            + ". Skip mute update.", LegacyCallManager.ClassName, "FromHeadsetMuteUpdate");
                        return;
                    }
                    else
                    {
                        LoggingHelper.Log(logger, "" + (mute ? "MUTE" : "UNMUTE") + " requested from device. Softphone currently "
                            + (legacyZoomState.mute ? "MUTED" : "UNMUTED"), LegacyCallManager.ClassName, "FromHeadsetMuteUpdate");
                    }
                }

                if (softphone == null)
                {
                    LoggingHelper.Log(logger, "Warning: softphone is null!", LegacyCallManager.ClassName, "FromHeadsetMuteUpdate");
                    return;
                }

                // Nothing is passed on while queued softphone audio commands remain, as in
                // FromHeadsetOngoingCallsUpdate.
                if (softphone.AudioCmdRxQueueHasWorkLeft())
                {
                    LoggingHelper.Log(logger, "Still busy processing softphone audio commands. Skip mute update.",
                        LegacyCallManager.ClassName, "FromHeadsetMuteUpdate");
                    return;
                }

                if (muteRequestedFromDevice != null && muteRequestedFromDevice.Value != legacyZoomState.mute)
                {
                    softphone.SetMicrophoneMute(muteRequestedFromDevice.Value);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromHeadsetMuteUpdate");
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromHeadsetMuteUpdate");
            }
        }

        /// <summary>
        /// Handles a device hold change for proprietary devices. All guards run before the lock is
        /// taken, and a hold state that disagrees with the cached device state is dropped.
        /// </summary>
        public async void FromHeadsetHoldUpdate(Jabra.NET.Sdk.Modules.EasyCallControl.Types.HoldState hold)
        {
            LoggingHelper.Log(logger, $"new device hold state is '{hold}'", LegacyCallManager.ClassName, "FromHeadsetHoldUpdate");

            if (activeHeadset == null)
            {
                LoggingHelper.Log(logger, "Error: active device is Null!", LegacyCallManager.ClassName, "FromHeadsetHoldUpdate");
                return;
            }

            if (activeHeadset.IsNativeBluetoothDevice)
            {
                LoggingHelper.Log(logger, "Error: active device is native BT device!", LegacyCallManager.ClassName, "FromHeadsetHoldUpdate");
                return;
            }

            if (hold != ActiveHeadsetAsNonNativeBT.deviceState.HoldState)
            {
                LoggingHelper.Log(logger, "Error: deviceState has not been updated correctly. " +
                    $"hold is still = {ActiveHeadsetAsNonNativeBT.deviceState.HoldState}", LegacyCallManager.ClassName, "FromHeadsetHoldUpdate");
                return;
            }

            if (softphone == null)
            {
                LoggingHelper.Log(logger, "Warning: softphone is Null!", LegacyCallManager.ClassName, "FromHeadsetHoldUpdate");
                return;
            }

            if (softphone.AudioCmdRxQueueHasWorkLeft())
            {
                LoggingHelper.Log(logger, "Still busy processing softphone audio commands. Skip hold update.",
                    LegacyCallManager.ClassName, "FromHeadsetHoldUpdate");
                return;
            }

            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromHeadsetHoldUpdate");
            try
            {
                // OnHold always asks the softphone to hold; NotOnHold unholds only if the
                // softphone is on hold. Any other state, such as NoOngoingCalls, matches no case
                // and is ignored.
                switch (hold)
                {
                    case Jabra.NET.Sdk.Modules.EasyCallControl.Types.HoldState.OnHold:
                        softphone.HoldCall();
                        break;
                    case Jabra.NET.Sdk.Modules.EasyCallControl.Types.HoldState.NotOnHold:
                        if (legacyZoomState.hold)
                        {
                            softphone.UnholdCall();
                        }
                        else
                        {
                            LoggingHelper.Log(logger, "Neither softphone nor headset on hold. Skip NotOnHold update.", LegacyCallManager.ClassName, "FromHeadsetHoldUpdate");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromHeadsetHoldUpdate");
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromHeadsetHoldUpdate");
            }
        }

        /// <summary>
        /// Device ring changes are only logged; incoming-call decisions arrive through the result
        /// of the ring-on action instead.
        /// </summary>
        public void FromHeadsetRingUpdate(bool ring)
        {
            LoggingHelper.Log(logger, $"new device ring state is '{ring}'", LegacyCallManager.ClassName, "FromHeadsetRingUpdate");
        }

        /// <summary>
        /// A swap request from the device is passed to the softphone as a flash, under the lock.
        /// </summary>
        public async void FromHeadsetSwapRequestUpdate()
        {
            LoggingHelper.Log(logger, "Swap request emitted by device", LegacyCallManager.ClassName, "FromHeadsetSwapRequestUpdate");
            if (softphone == null)
            {
                LoggingHelper.Log(logger, "Warning: softphone is Null!", LegacyCallManager.ClassName, "FromHeadsetSwapRequestUpdate");
                return;
            }
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromHeadsetSwapRequestUpdate");
            try
            {
                softphone.Flash();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromHeadsetSwapRequestUpdate");
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromHeadsetSwapRequestUpdate");
            }
        }


        #region Main Methods

        /// <summary>
        /// Records the on-hook before acting, so the flag is correct even if the device call fails;
        /// a failure returns delay 0.
        /// </summary>
        public async Task<int> FromSoftphoneOnHookAsync()
        {
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromSoftphoneOnHookAsync");
            var delay = 0;

            try
            {
                legacyZoomState.offHook = false;
                PrintStates("FromSoftphoneOnHookAsync");

                delay = await SoftphoneOnHookAsync();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromSoftphoneOnHookAsync");
                delay = 0;
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneOnHookAsync");
            }

            return delay;
        }

        /// <summary>
        /// Puts the device on hook without taking the lock; callers hold it. Proprietary example:
        /// the softphone is not ringing but the device is, giving a reject and 500 ms; otherwise an
        /// ongoing call gives end-all and 600 ms, and no call gives 0. The native path ends its
        /// call and returns 600. meetingState becomes Ended unless a device call throws.
        /// </summary>
        private async Task<int> SoftphoneOnHookAsync()
        {
            var delay = DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_ON_HOOK;

            if (activeHeadset == null)
            {
                LoggingHelper.Log(logger, "active device is Null!", LegacyCallManager.ClassName, "SoftphoneOnHookAsync");
                return 0;
            }

            LoggingHelper.Log(logger, "activeHeadset: " + activeHeadset.Name, LegacyCallManager.ClassName, "SoftphoneOnHookAsync");

            // if user invoked the HUNGUP from the device and software simultaneously, there may be an incoming call on the HUD, this will stop it.
            if (!UseNativeBt)
            {
                 
                if (!legacyZoomState.ring && ActiveHeadsetAsNonNativeBT.deviceState.Ring)
                {
                    LoggingHelper.Log(logger, "Reject incoming call", LegacyCallManager.ClassName, "SoftphoneOnHookAsync");
                    await ActiveHeadsetAsNonNativeBT.RejectIncomingCallAsync();

                    delay = DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_REJECT;
                }
                else if (ActiveHeadsetAsNonNativeBT.deviceState.OngoingCalls > 0)
                {
                    await ActiveHeadsetAsNonNativeBT.EndAllCallsAsync(ignoreOnHookEvents: true);
                }
                else
                {
                    LoggingHelper.Log(logger, "OnHook handling skipped since there is no ongoing call.", LegacyCallManager.ClassName, "SoftphoneOnHookAsync");
                    delay = 0;
                }
            }
            else
            {
                await activeHeadset.EndCallAsync(meetingState);
            }

            meetingState = CallState.Ended;
            LoggingHelper.Log(logger, "meetingState ended", LegacyCallManager.ClassName, "SoftphoneOnHookAsync");

            return delay;
        }

        /// <summary>
        /// Activates headset or softphone
        /// </summary>
        /// <returns>delay in ms</returns>
        public async Task<int> FromSoftphoneOffHookAsync()
        {
            // A value of 1 means the lock is still held. After the early release it holds
            // Release's return value, and finally releases again only when that value is nonzero,
            // for example when SoftphoneOffHookGetAction threw before the release.
            int count = 1;

            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromSoftphoneOffHookAsync");
            var delay = DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_OFF_HOOK;

            try
            {
                legacyZoomState.offHook = true;
                PrintStates("FromSoftphoneOffHookAsync");

                Func<Task> action = SoftphoneOffHookGetAction();

                // The action is chosen under the lock but awaited after the lock is released, so a
                // slow call start does not keep other handlers waiting; the state written after
                // the await is written without the lock.
                count = semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneOffHookAsync");
                if (action != null)
                {
                    await action();
                    // As in InitializeDeviceCallStateAsync: a native call that was Ended was just
                    // started as outgoing, so it is marked active and its signal handler is set.
                    if (activeHeadset != null && activeHeadset.IsNativeBluetoothDevice && meetingState == CallState.Ended)
                    {
                        ActiveHeadsetAsVoipCallControl.VoipPhoneCall.NotifyCallActive();
                        activeHeadset.SetSignalHandler();
                    }

                    // InProgress is set whenever an action ran, whichever branch produced it. The
                    // returned delay stays 600 even when there was no action.
                    meetingState = CallState.InProgress;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromSoftphoneOffHookAsync");
            }
            finally
            {
                LoggingHelper.Log(logger, $"count={count}", LegacyCallManager.ClassName, "FromSoftphoneOffHookAsync");
                if (count != 0)
                {
                    semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneOffHookAsync");
                }
            }

            return delay;
        }

        /// <summary>
        /// Chooses the off-hook action, or null when no headset is set or no branch applies.
        /// Native: AnswerRequested marks the call active; IncomingRing after the softphone stopped
        /// ringing accepts the call with audio; Ended starts an outgoing call. Proprietary: a ring
        /// reported only by the device is accepted, and a device with no ongoing calls starts an
        /// outgoing call.
        /// </summary>
        private Func<Task> SoftphoneOffHookGetAction()
        {
            if (activeHeadset == null)
            {
                LoggingHelper.Log(logger, "Error: active device is Null!", LegacyCallManager.ClassName, "SoftphoneOffHookGetAction");
                return null;
            }

            if (activeHeadset.IsNativeBluetoothDevice)
            {
                // The call object is captured now. The Ended branch instead reads activeHeadset
                // when its action runs, which may be after the lock has been released.
                Windows.ApplicationModel.Calls.VoipPhoneCall nativePhoneCall = ActiveHeadsetAsVoipPhoneCall;
                if (meetingState == CallState.AnswerRequested)
                {
                    LoggingHelper.Log(logger, "NotifyCallActive", LegacyCallManager.ClassName, "SoftphoneOffHookGetAction");

                    return () =>
                    {
                        nativePhoneCall.NotifyCallActive();
                        return Task.CompletedTask;
                    };
                }
                else if (!legacyZoomState.ring && meetingState == CallState.IncomingRing)
                {
                    LoggingHelper.Log(logger, "NotifyCallAccepted", LegacyCallManager.ClassName, "SoftphoneOffHookGetAction");
                    return () =>
                    {
                        nativePhoneCall.NotifyCallAccepted(Windows.ApplicationModel.Calls.VoipPhoneCallMedia.Audio);
                        return Task.CompletedTask;
                    };
                }
                else if (meetingState == CallState.Ended)
                {
                    LoggingHelper.Log(logger, "New outgoing voip call starting",
                        LegacyCallManager.ClassName, "SoftphoneOffHookGetAction");

                    return () => activeHeadset.InitControlAsync(meetingState, incoming: false);
                }
            }
            else
            {
                IProprietaryCallControl device = ActiveHeadsetAsNonNativeBT;
                if (!legacyZoomState.ring && device.deviceState.Ring)
                {
                    return () => device.AcceptIncomingCallAsync();
                }
                else if (device.deviceState.OngoingCalls < 1)
                {
                    return () => device.StartCallAsync(false);
                }
            }
            return null;
        }

        /// <summary>
        /// Records the ring and chooses the ring action under the lock, then runs the action
        /// without it. The action's result says whether the call was accepted, so it can stay
        /// pending until a decision, and other handlers can take the lock meanwhile. Returns 0 when
        /// there is no action; otherwise it returns 50, even if the action throws.
        /// </summary>
        public async Task<int> FromSoftphoneRingOnAsync()
        {
            Func<Task<bool>> action = null;
            string deviceId = "";

            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromSoftphoneRingOnAsync");
            int delay = DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_RING_ON;

            try
            {
                legacyZoomState.ring = true;
                PrintStates("FromSoftphoneRingOnAsync");

                action = SoftphoneRingOnGetAction(out deviceId);

            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromSoftphoneRingOnAsync");
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneRingOnAsync");
            }

            if (action == null)
            {
                return 0;
            }

            try
            {
                await SoftphoneRingOnDoActionAsync(action, deviceId);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception in SoftphoneRingOnDoActionAsync: " + ex.Message, LegacyCallManager.ClassName, "FromSoftphoneRingOnAsync");
                LoggingHelper.Log(logger, "Exception in SoftphoneRingOnDoActionAsync. activeHeadset: " + (activeHeadset != null ? activeHeadset.Id : "NULL"), LegacyCallManager.ClassName, "FromSoftphoneRingOnAsync");

            }

            return delay;
        }

        /// <summary>
        /// Returns the ring action and, through deviceId, the id of the headset it was chosen for,
        /// which is later logged next to the current headset's id. The native action reads
        /// activeHeadset when it runs and always reports true. The proprietary action is bound to
        /// the device instance now, so a later headset change does not redirect it.
        /// </summary>
        private Func<Task<bool>> SoftphoneRingOnGetAction(out string deviceId)
        {
            deviceId = "";
            if (activeHeadset == null)
            {
                LoggingHelper.Log(logger, "Error: active device is Null!", LegacyCallManager.ClassName, "SoftphoneRingOnGetAction");
                return null;
            }

            deviceId = activeHeadset.Id;


            if (activeHeadset.IsNativeBluetoothDevice)
            {
                LoggingHelper.Log(logger, "New incoming voip call", LegacyCallManager.ClassName, "SoftphoneRingOnGetAction");

                return async () =>
                {
                    await (activeHeadset?.InitControlAsync(meetingState, incoming: true) ?? Task.CompletedTask);
                    return true;
                };
            }
            else
            {
                LoggingHelper.Log(logger, "Signal incoming call", LegacyCallManager.ClassName, "SoftphoneRingOnGetAction");
                return ActiveHeadsetAsNonNativeBT.SignalIncomingCallAsync;
            }
        }

        /// <summary>
        /// Runs a ring action. Native: afterwards the signal handler is set and meetingState
        /// becomes IncomingRing, so a later off-hook picks NotifyCallAccepted. Proprietary: the
        /// device's accept or reject reaches the softphone only if the softphone is still ringing
        /// and the headset is still set and connected; once FromSoftphoneRingOffAsync has cleared
        /// the flag, the device's answer is only logged.
        /// </summary>
        private async Task SoftphoneRingOnDoActionAsync(Func<Task<bool>> action, string deviceId)
        {
            if (action == null)
            {
                LoggingHelper.Log(logger, "Error: action is NULL!", LegacyCallManager.ClassName, "SoftphoneRingOnDoActionAsync");
                return;
            }

            LoggingHelper.Log(logger, "id of initial active device: " + deviceId, LegacyCallManager.ClassName, "SoftphoneRingOnDoActionAsync");

            if (activeHeadset?.IsNativeBluetoothDevice ?? false)
            {
                await action();
                activeHeadset?.SetSignalHandler();

                meetingState = CallState.IncomingRing;
            }
            else
            {
                bool accepted = await action();
                if (softphone == null)
                {
                    LoggingHelper.Log(logger, "Warning: softphone is Null!", LegacyCallManager.ClassName, "SoftphoneRingOnDoActionAsync");
                    return;
                }
                string currentDeviceId = activeHeadset?.Id ?? "";
                LoggingHelper.Log(logger, "Incoming call " + (accepted ? "accepted" : "rejected") + ", id of current active device: " + currentDeviceId, LegacyCallManager.ClassName, "SoftphoneRingOnDoActionAsync");

                if (legacyZoomState.ring)
                {
                    // Any link in the connection chain may be null, and a missing link counts as
                    // not connected.
                    var isConnected = (activeHeadset != null ? ActiveHeadsetAsNonNativeBT?.MultiCallControl?.Connection?.IsConnected : null) ?? false;
                    if (accepted && activeHeadset != null && isConnected)
                    {
                        softphone?.AcceptCall();
                    }
                    else if (activeHeadset != null && isConnected)
                    {
                        softphone?.RejectCall();
                    }
                    else
                    {
                        LoggingHelper.Log(logger, "Warning: no active device or device changing or has changed. " +
                            $"isConnected: {isConnected}, activeHeadset: {(activeHeadset != null ? currentDeviceId : "NULL")}", LegacyCallManager.ClassName, "SoftphoneRingOnDoActionAsync");
                    }
                }
            }
        }

        /// <summary>
        /// Only clears the ring flag; a pending proprietary ring action stops passing its result to
        /// the softphone once the flag is false. Returns 0 on every normal path, including the null
        /// guards; 25 remains only when an exception is logged.
        /// </summary>
        public async Task<int> FromSoftphoneRingOffAsync()
        {
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromSoftphoneRingOffAsync");
            int delay = DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_RING_OFF;
            try
            {
                legacyZoomState.ring = false;
                PrintStates("FromSoftphoneRingOffAsync");

                if (softphone == null)
                {
                    LoggingHelper.Log(logger, "Warning: softphone is Null!", LegacyCallManager.ClassName, "FromSoftphoneRingOffAsync");
                    return 0;
                }
                if (activeHeadset == null)
                {
                    LoggingHelper.Log(logger, "Error: active device is NULL!", LegacyCallManager.ClassName, "FromSoftphoneRingOffAsync");
                    return 0;
                }

                // nothing to do here, because at this point we dont know whether to accept or reject the call
                LoggingHelper.Log(logger, "at this point we don't know whether to accept or reject the call (so we dont do anything)..", LegacyCallManager.ClassName, "FromSoftphoneRingOffAsync");

                delay = 0;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromSoftphoneRingOffAsync");
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneRingOffAsync");
            }
            return delay;
        }

       
        /// <summary>
        /// Records the softphone's mute and applies it to the device. Returns the delay the device
        /// reports when it is zero or more, else 25: a device returning 100 gives 100, and one
        /// returning -1 gives 25. No softphone or no headset gives 0.
        /// </summary>
        public async Task<int> FromSoftphoneMicrophoneMuteAsync(bool mute)
        {
            // Read before the lock is taken and used only in the log line.
            NAudio.CoreAudioApi.MMDevice mMDevice = (activeHeadset != null && UseNativeBt) ? ActiveHeadsetAsMMDevice : null;
            LoggingHelper.Log(logger, $"SetMicrophoneMute({mute}), mMDevice: {mMDevice}", LegacyCallManager.ClassName, "FromSoftphoneMicrophoneMuteAsync");

            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromSoftphoneMicrophoneMuteAsync");
            var delay = DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_MUTE_UNMUTE;
            try
            {
                legacyZoomState.mute = mute;
                PrintStates("FromSoftphoneMicrophoneMuteAsync");

                if (softphone == null)
                {
                    LoggingHelper.Log(logger, "Warning: softphone is Null!", LegacyCallManager.ClassName, "FromSoftphoneMicrophoneMuteAsync");
                    return 0;
                }
                if (activeHeadset == null)
                {
                    LoggingHelper.Log(logger, "Error: active device is NULL!", LegacyCallManager.ClassName, "FromSoftphoneMicrophoneMuteAsync");
                    return 0;
                }

                // Updated before the device call, so an endpoint notification caused by this
                // change matches muted and is not echoed back to the softphone.
                muted = mute;

                int muteDelay = await activeHeadset.SetMicrophoneMuteAsync(mute);
                if (muteDelay >= 0)
                {
                    delay = muteDelay;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromSoftphoneMicrophoneMuteAsync");
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneMicrophoneMuteAsync");
            }

            return delay;
        }

        /// <summary>
        /// Records hold and applies it to the device; an exception gives delay 0.
        /// </summary>
        public async Task<int> FromSoftphoneHoldCallAsync()
        {
            LoggingHelper.Log(logger, "", LegacyCallManager.ClassName, "FromSoftphoneHoldCallAsync");

            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromSoftphoneHoldCallAsync");
            var delay = DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOLD;
            try
            {
                legacyZoomState.hold = true;
                PrintStates("FromSoftphoneHoldCallAsync");

                await SoftphoneHoldCallAsync();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromSoftphoneHoldCallAsync");
                delay = 0;
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneHoldCallAsync");
            }

            return delay;
        }

        /// <summary>
        /// Device part of hold, run without taking the lock; callers hold it. It branches on
        /// UseNativeBt, which SetHeadsetAsync sets from the device kind.
        /// </summary>
        private async Task SoftphoneHoldCallAsync()
        {
            LoggingHelper.Log(logger, "hold call.", LegacyCallManager.ClassName, "SoftphoneHoldCallAsync");

            if (activeHeadset == null)
            {
                LoggingHelper.Log(logger, "Error: active device is NULL!", LegacyCallManager.ClassName, "SoftphoneHoldCallAsync");
                return;
            }

            if (UseNativeBt)
            {
                ActiveHeadsetAsVoipPhoneCall.NotifyCallHeld();
            }
            else
            {
                await ActiveHeadsetAsNonNativeBT.HoldCallAsync();
            }
        }
        /// <summary>
        /// Records unhold and resumes the device. A native call is marked active, and a proprietary
        /// device on hold resumes. A proprietary device with no hold and no calls gets a new call
        /// through the off-hook path, while one with a call that is not on hold is left alone.
        /// </summary>
        public async Task<int> FromSoftphoneUnholdCallAsync()
        {
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromSoftphoneUnholdCallAsync");
            var delay = DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_UNHOLD;
            int count = 1;

            LoggingHelper.Log(logger, "unhold (resume) call.", LegacyCallManager.ClassName, "FromSoftphoneUnholdCallAsync");
            try
            {
                legacyZoomState.hold = false;
                PrintStates("FromSoftphoneUnholdCallAsync");

                if (activeHeadset == null)
                {
                    LoggingHelper.Log(logger, "Error: active device is NULL!", LegacyCallManager.ClassName, "FromSoftphoneUnholdCallAsync");
                    return 0;
                }
                if (UseNativeBt)
                {
                    ActiveHeadsetAsVoipPhoneCall.NotifyCallActive();
                }
                else if (ActiveHeadsetAsNonNativeBT.deviceState.HoldState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.HoldState.OnHold)
                {
                    await ActiveHeadsetAsNonNativeBT.ResumeCallAsync();
                }
                else if (ActiveHeadsetAsNonNativeBT.deviceState.HoldState != Jabra.NET.Sdk.Modules.EasyCallControl.Types.HoldState.OnHold &&
                        ActiveHeadsetAsNonNativeBT.deviceState.OngoingCalls == 0)
                {
                    LoggingHelper.Log(logger, "no ongoing calls (on hold). Start outgoing call.", LegacyCallManager.ClassName, "FromSoftphoneUnholdCallAsync");

                    // FromSoftphoneOffHookAsync waits on the lock itself, so the lock is released
                    // first. count then holds Release's result, and finally skips the second
                    // release when that result is zero.
                    count = semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneUnholdCallAsync");
                    await FromSoftphoneOffHookAsync();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromSoftphoneUnholdCallAsync");
            }
            finally
            {
                if (count != 0)
                {
                    semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneUnholdCallAsync");
                }
            }

            return delay;
        }

        #endregion Main Methods

        #region notification methods
        public void FromSoftphoneOutgoingCall()
        {
           // we don't need it
        }
        #endregion notification methods

        #region helper methods

        /// <summary>
        /// After a failed hook, this ends a native call and arms the one-shot timer, so
        /// SetHeadsetToOffHook retries 300 ms after the device's last on-hook and never sooner than
        /// 25 ms. Example: an on-hook 100 ms ago gives 300 - 100 = 200 ms. One 400 ms ago gives 25
        /// ms, and so does one exactly 300 ms ago (0 ms, raised by Math.Max). Returns 500.
        /// </summary>
        public async Task<int> FromSoftphoneHookOnFailedAsync()
        {
            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.FromSoftphoneHookOnFailedAsync");
            int delay = DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOOK_ON_FAILED;
            try
            {
                PrintStates("FromSoftphoneHookOnFailedAsync");

                if (activeHeadset == null)
                {
                    LoggingHelper.Log(logger, "Error: active device is NULL!", LegacyCallManager.ClassName, "FromSoftphoneHookOnFailedAsync");
                    return 0;
                }

                if (activeHeadset.IsNativeBluetoothDevice)
                {
                    await activeHeadset.EndCallAsync(meetingState);
                    meetingState = CallState.Ended;
                }

                // LastOnHookReceivedTime is compared as Unix milliseconds.
                long timeElapsedSinceLastOnHook = DateTimeOffset.Now.ToUnixTimeMilliseconds() - activeHeadset.LastOnHookReceivedTime;
                long delayInMs = 0;

                if (timeElapsedSinceLastOnHook > SET_HEADSET_TO_OFF_HOOK_DELAY_MS)
                {
                    delayInMs = SET_HEADSET_TO_OFF_HOOK_MIN_DELAY_MS;
                }
                else
                {
                    delayInMs = SET_HEADSET_TO_OFF_HOOK_DELAY_MS - timeElapsedSinceLastOnHook;
                }

                LoggingHelper.Log(logger, $"Start setHeadsetToOffHookTimer to {delayInMs} ms", LegacyCallManager.ClassName, "FromSoftphoneHookOnFailedAsync");
                // Change replaces any retry still pending instead of adding another, so repeated
                // failures leave a single scheduled callback.
                setHeadsetToOffHookTimer.Change(Math.Max(SET_HEADSET_TO_OFF_HOOK_MIN_DELAY_MS, delayInMs), Timeout.Infinite);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, LegacyCallManager.ClassName, "FromSoftphoneHookOnFailedAsync");
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.FromSoftphoneHookOnFailedAsync");
            }

            return delay;
        }

        /// <summary>
        /// Softphone-reported call flags, all false on creation; each From* softphone command
        /// method sets its flag before acting on the device.
        /// </summary>
        private sealed class LegacyZoomState
        {
            public bool offHook;
            public bool ring;
            public bool mute;
            public bool hold;

            /// <summary>
            /// NoOngoingCalls counts as in sync with an unmuted softphone.
            /// </summary>
            public bool IsMuteStateInSync(MultiCallDeviceState d)
            {
                // Example: mute false with NoOngoingCalls is in sync, but mute true with
                // NoOngoingCalls is not.
                if (( mute && d.MuteState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.MuteState.Muted) ||
                    (!mute && d.MuteState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.MuteState.Unmuted) ||
                    (!mute && d.MuteState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.MuteState.NoOngoingCalls))
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// NoOngoingCalls counts as not on hold when matched against the softphone.
            /// </summary>
            public bool IsHoldStateInSync(MultiCallDeviceState d)
            {
                // Mirrors IsMuteStateInSync: hold true needs OnHold, and hold false accepts
                // NotOnHold or NoOngoingCalls.
                if ((hold && d.HoldState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.HoldState.OnHold) ||
                    (!hold && d.HoldState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.HoldState.NotOnHold) ||
                    (!hold && d.HoldState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.HoldState.NoOngoingCalls)
                )
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Clears all four flags at once.
            /// </summary>
            public void Reset()
            {
                offHook = ring = mute = hold = false;
            }
        }

        /// <summary>
        /// Logs the softphone flags, the proprietary device's cached state and, for native devices,
        /// meetingState. Every caller shown runs it while holding the lock.
        /// </summary>
        private void PrintStates(string method)
        {
            PrintZoomState(method);
            PrintDeviceState(method);
            LoggingHelper.Log(logger, $"UseNativeBt: {UseNativeBt}", LegacyCallManager.ClassName, "PrintStates");
            if (UseNativeBt)
            {
                LoggingHelper.Log(logger, $"meetingState: {meetingState}", LegacyCallManager.ClassName, "PrintStates");
            }
        }

        private void PrintZoomState(string method)
        {
            LoggingHelper.Log(logger, $"Current ZOOM state:", LegacyCallManager.ClassName, "PrintZoomState");
            LoggingHelper.Log(logger, $"  offHook      = {legacyZoomState.offHook}", LegacyCallManager.ClassName, "PrintZoomState");
            LoggingHelper.Log(logger, $"  ringer       = {legacyZoomState.ring}", LegacyCallManager.ClassName, "PrintZoomState");
            LoggingHelper.Log(logger, $"  mute         = {legacyZoomState.mute}", LegacyCallManager.ClassName, "PrintZoomState");
            LoggingHelper.Log(logger, $"  hold         = {legacyZoomState.hold}", LegacyCallManager.ClassName, "PrintZoomState");
        }

        /// <summary>
        /// Only proprietary devices keep a cached device state to log.
        /// </summary>
        private void PrintDeviceState(string method)
        {
            if (activeHeadset == null)
            {
                LoggingHelper.Log(logger, $"active device is NULL!", LegacyCallManager.ClassName, "PrintDeviceState");
                return;
            }
            if (activeHeadset.IsNativeBluetoothDevice)
            {
                LoggingHelper.Log(logger, $"Active device is native BT device!", LegacyCallManager.ClassName, "PrintDeviceState");
                return;
            }
            IProprietaryCallControl device = ActiveHeadsetAsNonNativeBT;

            LoggingHelper.Log(logger, $"Current DEVICE state (of " + device.CombinedName + ")", LegacyCallManager.ClassName, "PrintDeviceState");
            LoggingHelper.Log(logger, $"  ongoingCalls = {device.deviceState.OngoingCalls}", LegacyCallManager.ClassName, "PrintDeviceState");
            LoggingHelper.Log(logger, $"  mute         = {device.deviceState.MuteState}", LegacyCallManager.ClassName, "PrintDeviceState");
            LoggingHelper.Log(logger, $"  hold         = {device.deviceState.HoldState}", LegacyCallManager.ClassName, "PrintDeviceState");
            LoggingHelper.Log(logger, $"  ringer       = {device.deviceState.Ring}", LegacyCallManager.ClassName, "PrintDeviceState");
        }

        /// <summary>
        /// Moves any started meeting to Ended (a meeting that never started is already Ended), so a
        /// later off-hook still creates a new system call.
        /// </summary>
        public void ResetCallState()
        {
            LoggingHelper.Log(logger, "", LegacyCallManager.ClassName, "ResetCallState");
            if (meetingState != CallState.Ended)
            {
                meetingState = CallState.Ended;
            }
        }
        #endregion helper methods


        #region Windows.ApplicationModel.Calls.VoipCallCoordinator event handlers
        /// <summary>
        /// Windows call-UI resume, hold and reject events are passed to the softphone without
        /// taking the lock.
        /// </summary>
        public void VoipPhoneCall_ResumeRequested(Windows.ApplicationModel.Calls.CallStateChangeEventArgs args)
        {
            LoggingHelper.Log(logger, args.ToString() ?? "", LegacyCallManager.ClassName, "VoipPhoneCall_ResumeRequested");

            // The user has clicked the resume button in the call UX
            softphone?.UnholdCall();
        }

        public void VoipPhoneCall_HoldRequested(Windows.ApplicationModel.Calls.CallStateChangeEventArgs args)
        {
            LoggingHelper.Log(logger, args.ToString() ?? "", LegacyCallManager.ClassName, "VoipPhoneCall_HoldRequested");

            // The user has clicked the hold button in the call UX
            softphone?.HoldCall();
        }

        public void VoipPhoneCall_RejectRequested(Windows.ApplicationModel.Calls.CallRejectEventArgs args)
        {
            LoggingHelper.Log(logger, args.ToString() ?? "", LegacyCallManager.ClassName, "VoipPhoneCall_RejectRequested");

            // The user has clicked decline in the call notification
            softphone?.EndCall();
        }

        /// <summary>
        /// The lock is taken to read the ring flag together with the softphone methods that write
        /// it.
        /// </summary>
        public async void VoipPhoneCall_EndRequested(Windows.ApplicationModel.Calls.CallStateChangeEventArgs args)
        {
            if (this.softphone == null)
            {
                LoggingHelper.Log(logger, "Warning: softphone is Null!", LegacyCallManager.ClassName, "VoipPhoneCall_EndRequested");
                return;
            }

            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.VoipPhoneCall_EndRequested");
            try
            {
                LoggingHelper.Log(logger, "call state: " + args.State.ToString(), LegacyCallManager.ClassName, "VoipPhoneCall_EndRequested");

                // Do not end in case of an incoming call, since the user might hit answer in the next moment.
                if (!legacyZoomState.ring)
                {
                    softphone.EndCall();
                }
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.VoipPhoneCall_EndRequested");
            }
        }

        /// <summary>
        /// Answer from the Windows call UI. While ringing, meetingState becomes AnswerRequested
        /// before the softphone is told to accept, so a later softphone off-hook picks
        /// NotifyCallActive in SoftphoneOffHookGetAction. If a native call is already off hook, the
        /// call is marked active directly.
        /// </summary>
        public async void VoipPhoneCall_AnswerRequested(Windows.ApplicationModel.Calls.CallAnswerEventArgs args)
        {
            /*  In UWP, an app should attempt to honor the user's intent based on the UI state. 
                UI state can be saved in the Coordinator's Tag property. If the UWP app has custom audio needs,
                such as accepting the call but muting the microphone, then the UWP app (instead of LLA) can
                immediately accept the call and begin capturing or rendering audio, then show the application 
                view and accept the call in the application's UI. This is known as "preemptive acceptance".
             */

            if (this.softphone == null)
            {
                LoggingHelper.Log(logger, "Warning: softphone is Null!", LegacyCallManager.ClassName, "VoipPhoneCall_AnswerRequested");
                return;
            }

            await semaphoreSlim.WaitAsync(logger, "LegacyCallManager.VoipPhoneCall_AnswerRequested");
            try
            {
                LoggingHelper.Log(logger, "Call accepted click: " + args.AcceptedMedia.ToString(), LegacyCallManager.ClassName, "VoipPhoneCall_AnswerRequested");

                if (legacyZoomState.ring)
                {
                    // The user has clicked the accept button in the call UX
                    meetingState = CallState.AnswerRequested;
                    softphone.AcceptCall();
                }
                else if (legacyZoomState.offHook && UseNativeBt)
                {
                    var pcall = ActiveHeadsetAsVoipPhoneCall;
                    LoggingHelper.Log(logger, "ZoomState.offHook, phoneCall is " + (pcall != null ? "non-null, calling NotifyCallActive" : "null"), LegacyCallManager.ClassName, "VoipPhoneCall_AnswerRequested");
                    pcall?.NotifyCallActive();
                }
            }
            finally
            {
                semaphoreSlim.Release(logger, "LegacyCallManager.VoipPhoneCall_AnswerRequested");
            }
        }


        #endregion Windows.ApplicationModel.Calls.VoipCallCoordinator event handlers

        /// <summary>
        /// Mute from the system tray for native devices: sets the endpoint's mute. If that fires a
        /// volume notification, it reaches AudioEndpointVolume_OnVolumeNotification, and from there
        /// the softphone when it differs from muted.
        /// </summary>
        private void VoipCallMuteStateChanged(object sender, Windows.ApplicationModel.Calls.MuteChangeEventArgs args)
        {
            LoggingHelper.Log(logger, $"Muted from system tray microphone icon: {args.Muted}, " +
                $"activeHeadset={activeHeadset?.Name ?? "<null>"}, UseNativeBt={UseNativeBt}", LegacyCallManager.ClassName,
                "VoipCallMuteStateChanged");

            if (activeHeadset != null && UseNativeBt)
            {
                NAudio.CoreAudioApi.MMDevice mMDevice = ActiveHeadsetAsMMDevice;
                if (mMDevice != null)
                {
                    mMDevice.AudioEndpointVolume.Mute = args.Muted;
                }
            }
        }

        /// <summary>
        /// Passes the call through to proprietary devices only, without taking the lock; native
        /// devices and a null headset are skipped.
        /// </summary>
        public async Task IgnoreAllInitialDeviceUpdateEventsAsync()
        {
            LoggingHelper.Log(logger, "", LegacyCallManager.ClassName, "IgnoreAllInitialDeviceUpdateEventsAsync");
            if (activeHeadset != null && !activeHeadset.IsNativeBluetoothDevice)
            {
                await ActiveHeadsetAsNonNativeBT.IgnoreAllInitialDeviceUpdateEventsAsync();
            }
        }
    }
}
