/*
 * Keeps a vendor headset in step with Zoom's calls in multi-call mode. Zoom's commands come in
 * through the FromSoftphone methods, which record each in ZoomState and pick headset actions under
 * semaphoreSlim. They run those actions in order after releasing the lock, then return how long to
 * wait before Zoom's next command. The headset's events come in through the FromHeadset methods,
 * which check them against ZoomState and turn them into softphone calls. activeHeadset,
 * headsetRingingCallId, answeredOnHeadset and ZoomState are shared by both sides, while
 * syncSemaphore lets one mute and hold sync run at a time. UpdateIntegrationState rebuilds the
 * picture from Zoom's call table by queuing commands, and OnReconciliationCommandCompleted counts
 * them off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using Microsoft.VisualStudio.Threading;
using Windows.ApplicationModel.Calls;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// The multi-call manager: keeps Zoom's calls, per call id, in ZoomState and holds the active
    /// vendor headset's MultiCallDeviceState in step with them. Native Bluetooth headsets never
    /// reach it (CallManagerSelector takes the legacy manager for them).
    /// </summary>
    public class CallManager : ICallManager
    {
        private const string ClassName = nameof(CallManager);
        /// <summary>
        /// Milliseconds returned by the FromSoftphone methods as the wait before Zoom's next
        /// command, one per kind of command; mute and unmute wait least.
        /// </summary>
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_ON_HOOK = 600;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_OFF_HOOK = 600;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_REJECT = 500;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_RING_ON = 50;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOLD = 50;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_UNHOLD = 50;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOOK_ON_FAILED = 500;
        private const int DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_MUTE_UNMUTE = 25;

        /// <summary>
        /// Has one permit, and SemaphoreSlim is not re-entrant. Code holding it must not wait for
        /// anything that itself waits for it, which is why device actions are collected and run
        /// only after release.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Kept apart from semaphoreSlim, so a mute and hold sync, which runs outside that lock,
        /// still never overlaps another sync.
        /// </summary>
        private readonly SemaphoreSlim syncSemaphore = new SemaphoreSlim(1, 1);
        private readonly ILogger logger;
        /// <summary>
        /// Any kind of headset. The vendor kind is reached through ActiveDevice, which is null for
        /// the others.
        /// </summary>
        private ICallControl activeHeadset;
        private ISoftphone softphone;

        // The call the headset rings for, and calls answered on the headset whose off-hook from
        // Zoom is still to come.
        private string headsetRingingCallId;
        private readonly HashSet<string> answeredOnHeadset = new HashSet<string>();

        // Commands queued by UpdateIntegrationState that have not run yet.
        private int pendingReconciliationCommands;

        public CallManager()
        {
            // The container must be built before a CallManager is made; ZoomState starts empty.
            logger = IocContainer.Container.Resolve<ILogger>();
            ZoomState = new ZoomState(logger);
        }

        // ICallManager Properties
        public AsyncManualResetEvent ActiveDeviceReady { get; set; }
        public ZoomState ZoomState { get; set; }
        /// <summary>
        /// This and IsDeviceIdleBusy only record the last line-busy and idle-busy values the
        /// headset reported.
        /// </summary>
        public bool IsDeviceBusy { get; private set; }
        public bool IsDeviceIdleBusy { get; private set; }
        public bool SetPresenceEnabled { get; set; }
        /// <summary>
        /// Also set by SetHeadsetAsync from the new device, so a value set from outside lasts only
        /// until the next headset change.
        /// </summary>
        public bool UseNativeBt { get; set; }
        public ICallControl Headset => activeHeadset;
        /// <summary>
        /// Read from ZoomState only; the headset's own call count plays no part.
        /// </summary>
        public bool CallEnded => ZoomState.OngoingCallsCount == 0;

        public ISoftphone Softphone
        {
            get
            {
                return softphone;
            }
            set
            {
                // A null softphone sends the device to idle.
                SemaphoreLogExtension.Wait(semaphoreSlim, logger, "CallManager.Softphone setter");
                // The idle action is built under the lock and invoked after release. Its Task is
                // not awaited, so the setter returns before the headset is idle.
                Func<Task> toIdle = null;
                try
                {
                    softphone = value;
                    if (softphone == null)
                    {
                        toIdle = SetActiveDeviceToIdleGetAction();
                    }
                }
                finally
                {
                    semaphoreSlim.Release(logger, "CallManager.Softphone setter");
                }
                toIdle?.Invoke();
            }
        }

        /// <summary>
        /// The active headset as a vendor headset; null when there is none.
        /// </summary>
        private IProprietaryCallControl ActiveDevice => activeHeadset as IProprietaryCallControl;

        #region Headset
        /// <summary>
        /// Brings a new headset to Zoom's calls: what it has is ended, a call is started when Zoom
        /// has one off hook, it rings for Zoom's incoming call, then takes Zoom's mute and hold.
        /// </summary>
        public async Task SetHeadsetAsync(ICallControl newDevice)
        {
            LoggingHelper.Log(logger, "newDevice: " + (newDevice?.Name ?? "<null>"), ClassName);
            var actions = new List<Func<Task>>();
            await semaphoreSlim.WaitAsync(logger, "CallManager.SetHeadsetAsync");
            try
            {
                // Equals is true for the same device, and for null set twice. Nothing is then
                // touched or queued, so setting the current headset again leaves its calls alone.
                if (object.Equals(activeHeadset, newDevice))
                {
                    return;
                }
                activeHeadset = newDevice;
                UseNativeBt = newDevice != null && newDevice.IsNativeBluetoothDevice;
                // Both belong to the previous headset; a ring or answer pending there must not
                // match calls on the new one.
                headsetRingingCallId = null;
                answeredOnHeadset.Clear();

                var device = ActiveDevice;
                if (device != null)
                {
                    PrintStates("SetHeadsetAsync");
                    // The actions run in this order: clear the headset's calls, start one if Zoom
                    // has any connected, ring for Zoom's incoming call, then sync. Only one call
                    // is started even when Zoom has several connected; later commands compare
                    // DeviceCallCount with Zoom's count.
                    actions.Add(() => device.EndAllCallsAsync(ignoreOnHookEvents: true));
                    if (ZoomState.SIPConnectedCallsCount > 0)
                    {
                        actions.Add(() => device.StartCallAsync());
                    }
                    // When a ring is queued, headsetRingingCallId is set at once. The sync queued
                    // after it then returns without changing anything until the ring is answered
                    // or rejected.
                    AddRingAction(device, ZoomState.GetIncomingCallId(), actions);
                    AddMuteAndHoldSyncActions(device, actions);
                }
            }
            catch (Exception ex)
            {
                // Actions collected before the exception still run after the lock is released.
                LoggingHelper.Log(logger, "Exception: " + ex.Message, ClassName);
            }
            finally
            {
                semaphoreSlim.Release(logger, "CallManager.SetHeadsetAsync");
            }
            await RunActionsAsync(actions, "SetHeadsetAsync");
        }

        /// <summary>
        /// Leaves the headset idle and tears it down; the active headset is cleared even when that
        /// fails.
        /// </summary>
        public async Task ResetHeadsetAsync()
        {
            LoggingHelper.Log(logger, "", ClassName);
            await semaphoreSlim.WaitAsync(logger, "CallManager.ResetHeadsetAsync");
            try
            {
                var device = ActiveDevice;
                if (device != null)
                {
                    // Unlike the other methods, this one awaits the device while holding the lock,
                    // so headset events that need the lock wait until the teardown ends. The ring
                    // is rejected when either this manager or the device itself has it ringing.
                    if (headsetRingingCallId != null || device.deviceState.Ring)
                    {
                        await device.RejectIncomingCallAsync();
                    }
                    await device.EndAllCallsAsync(ignoreOnHookEvents: true);
                    await device.TeardownAsync();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, ClassName);
            }
            finally
            {
                // In finally, so the fields are cleared whatever the device did.
                activeHeadset = null;
                headsetRingingCallId = null;
                answeredOnHeadset.Clear();
                semaphoreSlim.Release(logger, "CallManager.ResetHeadsetAsync");
            }
        }

        /// <summary>
        /// Runs without taking the lock.
        /// </summary>
        public async Task IgnoreAllInitialDeviceUpdateEventsAsync()
        {
            LoggingHelper.Log(logger, "", ClassName);
            var device = ActiveDevice;
            if (device != null)
            {
                await device.IgnoreAllInitialDeviceUpdateEventsAsync();
            }
        }

        public void ResetCallState()
        {
            LoggingHelper.Log(logger, "", ClassName);
            // Only Zoom's recorded calls are cleared; the headset and the ring and answer fields
            // are left as they are.
            ZoomState.Reset();
        }

        /// <summary>
        /// Called under the lock from the Softphone setter. The ring flag is read and the fields
        /// are cleared now, and the returned action only talks to the device. Returns null when
        /// there is no vendor headset.
        /// </summary>
        private Func<Task> SetActiveDeviceToIdleGetAction()
        {
            var device = ActiveDevice;
            if (device == null)
            {
                return null;
            }
            bool ringing = headsetRingingCallId != null || device.deviceState.Ring;
            headsetRingingCallId = null;
            answeredOnHeadset.Clear();
            return async () =>
            {
                if (ringing)
                {
                    await device.RejectIncomingCallAsync();
                }
                await device.EndAllCallsAsync(ignoreOnHookEvents: true);
            };
        }
        #endregion

        #region From Zoom (per call id)
        public Task<int> FromSoftphoneRingOnAsync(string callId)
        {
            return FromSoftphoneAsync("FromSoftphoneRingOnAsync", callId, DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_RING_ON, (device, actions) =>
            {
                // Recorded even without a vendor headset. AddRingAction queues nothing when the
                // headset already rings for another call. For a second incoming call, the headset
                // keeps ringing for the first, and the delay is 0 because actions is empty.
                ZoomState.SetRingOn(callId);
                AddRingAction(device, callId, actions);
                return actions.Count > 0 ? DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_RING_ON : 0;
            });
        }

        /// <summary>
        /// Only recorded: whether the ring was answered or rejected comes with the off-hook or
        /// on-hook that follows.
        /// </summary>
        public Task<int> FromSoftphoneRingOffAsync(string callId)
        {
            return FromSoftphoneAsync("FromSoftphoneRingOffAsync", callId, 0, (device, actions) =>
            {
                ZoomState.SetRingOff(callId);
                return 0;
            });
        }

        /// <summary>
        /// A call answered in Zoom is accepted on the headset when it still rings for it (holding
        /// or ending the headset's other call as Zoom did); otherwise a call is started on the
        /// headset when it has fewer calls than Zoom has off hook.
        /// </summary>
        public Task<int> FromSoftphoneOffHookAsync(string callId)
        {
            return FromSoftphoneAsync("FromSoftphoneOffHookAsync", callId, DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_OFF_HOOK, (device, actions) =>
            {
                // Recorded before the device check, so Zoom's state is kept even with no vendor
                // headset.
                ZoomState.SetHookOff(callId);
                if (device == null)
                {
                    return 0;
                }

                // The branches, in order: a headset with no calls accepts. When Zoom has a held
                // call, the headset holds its own call and accepts. When Zoom counts one connected
                // call after this off-hook, Zoom no longer has the headset's other call, so the
                // headset ends it and accepts. Otherwise the ring is accepted next to the existing
                // call.
                if (headsetRingingCallId == callId)
                {
                    headsetRingingCallId = null;
                    if (device.deviceState.OngoingCalls == 0)
                    {
                        actions.Add(device.AcceptIncomingCallAsync);
                    }
                    else if (ZoomState.HeldCallsCount > 0)
                    {
                        actions.Add(device.HoldAndAcceptIncomingCallAsync);
                    }
                    else if (ZoomState.SIPConnectedCallsCount == 1)
                    {
                        actions.Add(device.EndAndAcceptIncomingCallAsync);
                    }
                    else
                    {
                        actions.Add(device.AcceptIncomingCallAsync);
                    }
                }
                else if (answeredOnHeadset.Remove(callId))
                {
                    LoggingHelper.Log(logger, $"Call {callId} was answered on the headset", ClassName);
                }
                else if (DeviceCallCount(device) < ZoomState.SIPConnectedCallsCount)
                {
                    actions.Add(() => device.StartCallAsync());
                }
                else
                {
                    // The headset already has as many calls as Zoom, so there is nothing to do and
                    // no wait.
                    return 0;
                }
                AddMuteAndHoldSyncActions(device, actions);
                return DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_OFF_HOOK;
            });
        }

        /// <summary>
        /// A ringing call that ends is rejected on the headset; a connected one is ended there
        /// (all of the headset's calls when Zoom has none left). Once the headset's ring is over,
        /// it takes the mute and hold of Zoom's calls.
        /// </summary>
        public Task<int> FromSoftphoneOnHookAsync(string callId)
        {
            return FromSoftphoneAsync("FromSoftphoneOnHookAsync", callId, DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_ON_HOOK, (device, actions) =>
            {
                // The id is taken out of answeredOnHeadset first, so a call ended before its
                // off-hook came back cannot keep SyncDeviceMuteAndHoldAsync skipping.
                EndedCallType endedCallType = ZoomState.SetHookOn(callId);
                answeredOnHeadset.Remove(callId);
                if (device == null)
                {
                    return 0;
                }

                // Zoom ended the call the headset still rings for, so the headset's ring is
                // rejected.
                if (headsetRingingCallId == callId)
                {
                    LoggingHelper.Log(logger, $"Reject incoming call {callId} ({endedCallType})", ClassName);
                    headsetRingingCallId = null;
                    actions.Add(device.RejectIncomingCallAsync);
                    AddMuteAndHoldSyncActions(device, actions);
                    return DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_REJECT;
                }
                if (endedCallType == EndedCallType.IncomingCall)
                {
                    // The ring was rejected on the headset: it takes Zoom's state again.
                    AddMuteAndHoldSyncActions(device, actions);
                    return 0;
                }

                // Zoom has no calls left, so every call on the headset is ended, however many it
                // has.
                if (ZoomState.OngoingCallsCount == 0)
                {
                    actions.Add(() => device.EndAllCallsAsync(ignoreOnHookEvents: true));
                }
                else if (endedCallType == EndedCallType.ConnectedCall || DeviceCallCount(device) > ZoomState.SIPConnectedCallsCount)
                {
                    actions.Add(() => device.EndCallAsync(CallState.InProgress, ignoreOnHookEvents: true));
                }
                else
                {
                    // The ended call was neither ringing on the headset nor connected, and the
                    // headset has no extra call, so there is nothing to do and no wait.
                    return 0;
                }
                AddMuteAndHoldSyncActions(device, actions);
                return DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_ON_HOOK;
            });
        }

        public Task<int> FromSoftphoneMicrophoneMuteAsync(string callId, bool mute)
        {
            return FromSoftphoneAsync("FromSoftphoneMicrophoneMuteAsync", callId, DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_MUTE_UNMUTE, (device, actions) =>
            {
                // The sync compares the combined ZoomState.Muted with the headset. Muting one call
                // of several changes the headset only when the combined value changes.
                ZoomState.SetMute(callId, mute);
                AddMuteAndHoldSyncActions(device, actions);
                return DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_MUTE_UNMUTE;
            });
        }

        public Task<int> FromSoftphoneHoldCallAsync(string callId)
        {
            return FromSoftphoneAsync("FromSoftphoneHoldCallAsync", callId, DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOLD, (device, actions) =>
            {
                // The same holds for hold: the headset follows ZoomState.Held, not the single call
                // given here.
                ZoomState.SetHold(callId, true);
                AddMuteAndHoldSyncActions(device, actions);
                return DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOLD;
            });
        }

        public Task<int> FromSoftphoneUnholdCallAsync(string callId)
        {
            return FromSoftphoneAsync("FromSoftphoneUnholdCallAsync", callId, DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_UNHOLD, (device, actions) =>
            {
                ZoomState.SetHold(callId, false);
                AddMuteAndHoldSyncActions(device, actions);
                return DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_UNHOLD;
            });
        }

        /// <summary>
        /// Brings the headset back to Zoom's calls after Zoom failed to hang up.
        /// </summary>
        public Task<int> FromSoftphoneHookOnFailedAsync()
        {
            // There is no call id, so the log shows empty parentheses and nothing is recorded in
            // ZoomState.
            return FromSoftphoneAsync("FromSoftphoneHookOnFailedAsync", null, DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOOK_ON_FAILED, (device, actions) =>
            {
                if (device == null)
                {
                    return 0;
                }
                // Zoom's failed hang-up leaves its call counted as connected. If the headset now
                // has fewer calls than that count, one is started again.
                if (DeviceCallCount(device) < ZoomState.SIPConnectedCallsCount)
                {
                    actions.Add(() => device.StartCallAsync());
                }
                AddMuteAndHoldSyncActions(device, actions);
                return DELAY_HANDLING_NEXT_SOFTPHONE_CMD_AFTER_SETTING_DEVICE_HOOK_ON_FAILED;
            });
        }

        public void FromSoftphoneOutgoingCall()
        {
            // The off-hook that follows brings the call to the headset.
            LoggingHelper.Log(logger, "", ClassName);
        }

        /// <summary>
        /// Records Zoom's command and chooses the headset's actions under the lock, then runs them
        /// after releasing it, since a device action can take long and raises events that need the
        /// lock. Returns the delay before Zoom's next command; 0 after an exception.
        /// </summary>
        private async Task<int> FromSoftphoneAsync(string method, string callId, int delay, Func<IProprietaryCallControl, List<Func<Task>>, int> record)
        {
            // record gets ActiveDevice, which can be null; AddRingAction and
            // AddMuteAndHoldSyncActions ignore a null device. Whatever record returns replaces the
            // delay passed in.
            var actions = new List<Func<Task>>();
            await semaphoreSlim.WaitAsync(logger, $"CallManager.{method}({callId})");
            try
            {
                delay = record(ActiveDevice, actions);
                PrintStates(method);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, ClassName, method);
                delay = 0;
            }
            finally
            {
                semaphoreSlim.Release(logger, $"CallManager.{method}({callId})");
            }
            // Runs even after an exception in record, with whatever actions were added before it.
            await RunActionsAsync(actions, method);
            return delay;
        }

        private async Task RunActionsAsync(List<Func<Task>> actions, string method)
        {
            // Each action is awaited before the next, in the order queued. A failing one is
            // logged, and the rest still run.
            foreach (var action in actions)
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log(logger, "Exception in device action: " + ex.Message, ClassName, method);
                }
            }
        }

        /// <summary>
        /// Rings the headset for an incoming call unless it already rings. The ring lasts until the
        /// user answers or rejects on the headset, so only its start is awaited; the answer goes to
        /// Zoom while that call still rings there.
        /// </summary>
        private void AddRingAction(IProprietaryCallControl device, string callId, List<Func<Task>> actions)
        {
            // No ring is queued without a headset or an incoming call, or while the headset
            // already rings for a call.
            if (device == null || callId == null || headsetRingingCallId != null)
            {
                return;
            }
            // Set under the caller's lock before the action runs, so commands handled before the
            // ring even starts already see the headset as ringing.
            headsetRingingCallId = callId;
            actions.Add(() =>
            {
                // Not awaited: the action completes at once, so later actions such as the sync run
                // while the headset rings.
                SignalIncomingCallAndPassAnswerAsync(device, callId);
                return Task.CompletedTask;
            });
        }

        private async Task SignalIncomingCallAndPassAnswerAsync(IProprietaryCallControl device, string callId)
        {
            // Returns once the user answers or rejects on the headset, and the lock is taken only
            // after that.
            bool accepted = await device.SignalIncomingCallAsync();
            await semaphoreSlim.WaitAsync(logger, "CallManager.SignalIncomingCallAndPassAnswerAsync");
            try
            {
                LoggingHelper.Log(logger, $"Incoming call {callId} {(accepted ? "accepted" : "rejected")} on the headset", ClassName);
                // The answer is dropped if anything changed during the ring: Zoom answered or
                // ended the call (the off-hook and on-hook handlers clear headsetRingingCallId),
                // the headset changed, the softphone went, or ZoomState no longer has the call as
                // incoming.
                if (headsetRingingCallId != callId || ActiveDevice != device || softphone == null || !ZoomState.IsIncomingCall(callId))
                {
                    LoggingHelper.Log(logger, $"Call {callId} no longer rings on this headset; nothing passed to Zoom", ClassName);
                    return;
                }
                headsetRingingCallId = null;
                if (accepted)
                {
                    // Added before AcceptCall so that FromSoftphoneOffHookAsync recognises the
                    // off-hook Zoom sends back and does not answer it with a second call on the
                    // headset. Syncs also wait until then.
                    answeredOnHeadset.Add(callId);
                    softphone.AcceptCall(callId);
                }
                else
                {
                    // headsetRingingCallId was cleared above, so the on-hook Zoom sends back finds
                    // no ringing id and goes to the IncomingCall branch of
                    // FromSoftphoneOnHookAsync.
                    softphone.RejectCall(callId);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, ClassName);
            }
            finally
            {
                semaphoreSlim.Release(logger, "CallManager.SignalIncomingCallAndPassAnswerAsync");
            }
        }

        /// <summary>
        /// The headset's calls, counting one it was asked to start and has not reported yet.
        /// </summary>
        private static int DeviceCallCount(IProprietaryCallControl device)
        {
            // For example, one ongoing call plus an off-hook requested and not yet reported counts
            // as two, so an off-hook from Zoom with two connected calls does not start a third.
            return device.deviceState.OngoingCalls + (device.deviceState.IsOffHookRequested() ? 1 : 0);
        }

        private void AddMuteAndHoldSyncActions(IProprietaryCallControl device, List<Func<Task>> actions)
        {
            if (device != null)
            {
                actions.Add(() => SyncDeviceMuteAndHoldAsync(device));
            }
        }

        /// <summary>
        /// Brings the headset to Zoom's combined mute and hold state, one sync at a time, and
        /// skips a mute or unmute already requested. While a ring is being answered, Zoom's state
        /// is between two calls and the headset is left as it is.
        /// </summary>
        private async Task SyncDeviceMuteAndHoldAsync(IProprietaryCallControl device)
        {
            await syncSemaphore.WaitAsync(logger, "CallManager.SyncDeviceMuteAndHoldAsync");
            try
            {
                // Skipped when the headset changed, while a ring or an answer is pending, or when
                // Zoom has no connected call.
                if (device != ActiveDevice || headsetRingingCallId != null || answeredOnHeadset.Count > 0 || ZoomState.SIPConnectedCallsCount == 0)
                {
                    return;
                }
                bool muted = ZoomState.Muted;
                bool held = ZoomState.Held;
                var deviceState = device.deviceState;

                // For example, Zoom muted and the headset unmuted with no mute already requested
                // sends a mute. If a mute is already requested, it is not sent again.
                if (muted != (deviceState.MuteState == MuteState.Muted) && !(muted ? deviceState.IsMuteRequested() : deviceState.IsUnmuteRequested()))
                {
                    await device.SetMicrophoneMuteAsync(muted);
                }
                // Hold has no requested-state check, so a hold or resume is asked for each time
                // the states differ.
                if (held && deviceState.HoldState != HoldState.OnHold)
                {
                    await device.HoldCallAsync();
                }
                else if (!held && deviceState.HoldState == HoldState.OnHold)
                {
                    await device.ResumeCallAsync();
                }
            }
            finally
            {
                syncSemaphore.Release(logger, "CallManager.SyncDeviceMuteAndHoldAsync");
            }
        }
        #endregion

        #region Reconciliation
        /// <summary>
        /// Reads Zoom's calls and queues, for each, the commands that bring ZoomState and the
        /// headset to it; the last one to run ends the round with SyncMuteAndHoldState. With
        /// updateAllStates false only mute and hold are synced.
        /// </summary>
        public void UpdateIntegrationState(bool updateAllStates, bool resetState = false)
        {
            LoggingHelper.Log(logger, $"updateAllStates={updateAllStates}, resetState={resetState}", ClassName);
            if (resetState)
            {
                // Reset before Zoom's table is read, so the replayed commands rebuild ZoomState
                // from nothing.
                ZoomState.Reset();
            }
            // With updateAllStates false or no softphone, Zoom is not read and only the headset's
            // mute and hold are synced.
            if (!updateAllStates || softphone == null)
            {
                SyncMuteAndHoldState();
                return;
            }

            if (softphone.ApiWrapper.GetMultiCallInfo(out MultiCallAudioInfo[] callInfos) != ZoomSdkErrorCode.Success)
            {
                LoggingHelper.Log(logger, "Zoom's calls could not be read", ClassName);
                // Nothing is queued and no sync runs when the table cannot be read.
                return;
            }

            var commands = new List<(ZoomAudioCmdData, string)>();
            // For example, a call a that is held and muted gives OffHook a, Hold a and Mute a, and
            // a ringing call b gives RingOn b. Every status other than RingOn counts as off hook,
            // and an unmuted call adds no UnMute.
            foreach (var call in callInfos)
            {
                if (call.AudioStatus == ZoomAudioCmdData.RingOn)
                {
                    commands.Add((ZoomAudioCmdData.RingOn, call.CallId));
                }
                else
                {
                    commands.Add((ZoomAudioCmdData.OffHook, call.CallId));
                    if (call.AudioStatus == ZoomAudioCmdData.Hold)
                    {
                        commands.Add((ZoomAudioCmdData.Hold, call.CallId));
                    }
                }
                if (call.Mute)
                {
                    commands.Add((ZoomAudioCmdData.Mute, call.CallId));
                }
            }

            // Raised by the whole count before anything is queued, so a command that finishes
            // early cannot bring the count to zero while others are still to be queued.
            Interlocked.Add(ref pendingReconciliationCommands, commands.Count);
            foreach (var (command, callId) in commands)
            {
                // A command the queue does not take is counted off at once, so the round still
                // ends; if no command is taken, the last refusal triggers the sync.
                if (!softphone.SendMultiCallAudioCommandToWorkQueue(command, callId))
                {
                    OnReconciliationCommandCompleted(command, callId);
                }
            }
            if (commands.Count == 0)
            {
                // No calls means no completions will come, so the sync runs here.
                SyncMuteAndHoldState();
            }
        }

        /// <summary>
        /// Counts off a command queued by UpdateIntegrationState; after the last one the headset's
        /// mute and hold are synced once. Corrections queued outside a round are not counted.
        /// </summary>
        public void OnReconciliationCommandCompleted(ZoomAudioCmdData command, string callId)
        {
            // When the count is already zero, nothing is decremented and left is -1, so
            // completions outside a round never trigger a sync. In a round of three, the third
            // completion gives 0 and the sync runs once.
            int left = pendingReconciliationCommands > 0 ? Interlocked.Decrement(ref pendingReconciliationCommands) : -1;
            LoggingHelper.Log(logger, $"{command} for call {callId} ran, {Math.Max(left, 0)} left", ClassName);
            if (left == 0)
            {
                SyncMuteAndHoldState();
            }
        }

        /// <summary>
        /// async void: the caller continues at the first await and does not learn when the sync
        /// ends.
        /// </summary>
        public async void SyncMuteAndHoldState()
        {
            LoggingHelper.Log(logger, "", ClassName);
            var device = ActiveDevice;
            if (device != null)
            {
                await SyncDeviceMuteAndHoldAsync(device);
            }
        }
        #endregion

        #region From the headset
        /// <summary>
        /// A hang-up on the headset ends Zoom's connected call; otherwise the headset's mute and
        /// hold are checked against Zoom's and corrections are queued for the call concerned.
        /// Nothing is checked while Zoom's commands are still queued.
        /// </summary>
        public async void FromHeadsetOngoingCallsUpdate(OngoingCallsEventArgs args)
        {
            LoggingHelper.Log(logger, $"new number of ongoingCalls is '{args.OngoingCalls}', CallEnded='{args.CallEnded}'", ClassName);
            // Checked before the lock is taken.
            if (softphone == null)
            {
                LoggingHelper.Log(logger, "Warning: softphone is Null!", ClassName);
                return;
            }

            await semaphoreSlim.WaitAsync(logger, "CallManager.FromHeadsetOngoingCallsUpdate");
            try
            {
                var device = ActiveDevice;
                if (device == null)
                {
                    LoggingHelper.Log(logger, "Error: no active vendor headset!", ClassName);
                    return;
                }
                // While Zoom's commands are queued, ZoomState is about to change. Comparing the
                // headset against it now would queue corrections for an out-of-date state.
                if (softphone.AudioCmdRxQueueHasWorkLeft())
                {
                    LoggingHelper.Log(logger, "Still busy processing softphone audio commands. Skip onOngoingCalls update.", ClassName);
                    return;
                }
                PrintStates("FromHeadsetOngoingCallsUpdate");

                // The headset hung up, so Zoom ends one connected call, whichever ZoomState gives.
                // With no connected call, nothing happens.
                if (args.CallEnded)
                {
                    string connectedCallId = ZoomState.GetAnyConnectedCallId();
                    if (connectedCallId != null)
                    {
                        softphone.EndCall(connectedCallId);
                    }
                }
                else if (args.OngoingCalls > 0 && headsetRingingCallId == null && answeredOnHeadset.Count == 0)
                {
                    if (!ZoomState.IsMuteStateInSync(device.deviceState))
                    {
                        bool mute = ZoomState.Muted;
                        // The connected call, or else the first ongoing one; it can be null when
                        // Zoom has no ongoing call.
                        string callId = ZoomState.GetAnyConnectedCallId() ?? ZoomState.GetAllOngoingCalls().FirstOrDefault()?.CallId;
                        // Only once until the headset reports the state asked for.
                        if (mute ? !device.deviceState.IsMuteRequested() : !device.deviceState.IsUnmuteRequested())
                        {
                            LoggingHelper.Log(logger, $"Mute state not in sync. Set mute state of the device to: {mute}", ClassName);
                            softphone.SendMultiCallAudioCommandToWorkQueue(mute ? ZoomAudioCmdData.Mute : ZoomAudioCmdData.UnMute, callId);
                        }
                    }
                    if (!ZoomState.IsHoldStateInSync(device.deviceState))
                    {
                        bool held = ZoomState.Held;
                        // A hold goes to a held call, and an unhold to the connected call or else
                        // an unheld one. Unlike mute, a hold correction is queued each time the
                        // states differ.
                        string callId = held ? ZoomState.GetHeldCallId() : ZoomState.GetAnyConnectedCallId() ?? ZoomState.GetUnheldCallId();
                        LoggingHelper.Log(logger, $"Hold state not in sync. Set hold state of the device to: {held}", ClassName);
                        softphone.SendMultiCallAudioCommandToWorkQueue(held ? ZoomAudioCmdData.Hold : ZoomAudioCmdData.UnHold, callId);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, ClassName);
            }
            finally
            {
                semaphoreSlim.Release(logger, "CallManager.FromHeadsetOngoingCallsUpdate");
            }
        }

        /// <summary>
        /// Mutes or unmutes Zoom's connected call; a state Zoom already has is an echo and dropped.
        /// </summary>
        public async void FromHeadsetMuteUpdate(MuteState muteState)
        {
            LoggingHelper.Log(logger, $"new device mute state is '{muteState}'", ClassName);
            await semaphoreSlim.WaitAsync(logger, "CallManager.FromHeadsetMuteUpdate");
            try
            {
                // No ongoing calls on the headset says nothing about mute, so the event is
                // dropped. It is also dropped without a vendor headset or a softphone.
                if (muteState == MuteState.NoOngoingCalls || ActiveDevice == null || softphone == null)
                {
                    return;
                }
                bool mute = muteState == MuteState.Muted;
                string callId = ZoomState.GetAnyConnectedCallId();
                // A state equal to Zoom's combined mute is dropped, so the headset confirming a
                // sync is not sent back to Zoom. Without a connected call there is nothing to
                // mute.
                if (mute == ZoomState.Muted || callId == null)
                {
                    LoggingHelper.Log(logger, $"Zoom already {(mute ? "muted" : "unmuted")} or no connected call. Skip mute update.", ClassName);
                    return;
                }
                if (softphone.AudioCmdRxQueueHasWorkLeft())
                {
                    LoggingHelper.Log(logger, "Still busy processing softphone audio commands. Skip mute update.", ClassName);
                    return;
                }
                // Sent for one connected call only.
                softphone.SetMicrophoneMute(callId, mute);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, ClassName);
            }
            finally
            {
                semaphoreSlim.Release(logger, "CallManager.FromHeadsetMuteUpdate");
            }
        }

        /// <summary>
        /// Holds Zoom's connected call, or resumes the held one when Zoom has all its calls held.
        /// </summary>
        public async void FromHeadsetHoldUpdate(HoldState hold)
        {
            LoggingHelper.Log(logger, $"new device hold state is '{hold}'", ClassName);
            await semaphoreSlim.WaitAsync(logger, "CallManager.FromHeadsetHoldUpdate");
            try
            {
                var device = ActiveDevice;
                // An event whose state no longer matches the device's current hold state is out of
                // date and dropped.
                if (device == null || softphone == null || hold != device.deviceState.HoldState)
                {
                    return;
                }
                if (softphone.AudioCmdRxQueueHasWorkLeft())
                {
                    LoggingHelper.Log(logger, "Still busy processing softphone audio commands. Skip hold update.", ClassName);
                    return;
                }

                string connectedCallId = ZoomState.GetAnyConnectedCallId();
                if (hold == HoldState.OnHold && connectedCallId != null)
                {
                    softphone.HoldCall(connectedCallId);
                }
                else if (hold == HoldState.NotOnHold && connectedCallId == null && ZoomState.GetHeldCallId() is string heldCallId)
                {
                    softphone.UnholdCall(heldCallId);
                }
                else
                {
                    LoggingHelper.Log(logger, $"Zoom already in hold state {hold}. Skip hold update.", ClassName);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, "Exception: " + ex.Message, ClassName);
            }
            finally
            {
                semaphoreSlim.Release(logger, "CallManager.FromHeadsetHoldUpdate");
            }
        }

        public void FromHeadsetFlash()
        {
            // Runs without the lock. A flash with no incoming call in Zoom does nothing.
            string incomingCallId = ZoomState.GetIncomingCallId();
            LoggingHelper.Log(logger, $"incoming call: {incomingCallId ?? "<none>"}", ClassName);
            if (incomingCallId != null)
            {
                softphone?.AcceptCall(incomingCallId);
            }
        }

        /// <summary>
        /// Holds Zoom's connected call and resumes the held one.
        /// </summary>
        public void FromHeadsetSwapRequestUpdate()
        {
            string connectedCallId = ZoomState.GetAnyConnectedCallId();
            string heldCallId = ZoomState.GetHeldCallId();
            LoggingHelper.Log(logger, $"connected: {connectedCallId ?? "<none>"}, held: {heldCallId ?? "<none>"}", ClassName);
            // A swap needs a held call; with no connected call it only resumes the held one.
            if (softphone == null || heldCallId == null)
            {
                return;
            }
            if (connectedCallId != null)
            {
                // The hold is sent before the unhold.
                softphone.HoldCall(connectedCallId);
            }
            softphone.UnholdCall(heldCallId);
        }

        public void FromHeadsetRingUpdate(bool ring)
        {
            // Only logged; the ring's outcome comes from SignalIncomingCallAsync in
            // SignalIncomingCallAndPassAnswerAsync.
            LoggingHelper.Log(logger, $"new device ring state is '{ring}'", ClassName);
        }

        public void FromHeadsetIdleBusyChanged(bool idleBusy)
        {
            // Stored before the checks, so FromHeadsetLineBusyChanged can consult it even while
            // presence is off.
            IsDeviceIdleBusy = idleBusy;
            if (softphone == null || !SetPresenceEnabled)
            {
                return;
            }
            LoggingHelper.Log(logger, $"idleBusy = {idleBusy}", ClassName);
            softphone.UpdatePresenceForIdleBusy(idleBusy);
        }

        public void FromHeadsetLineBusyChanged(bool lineBusy)
        {
            IsDeviceBusy = lineBusy;
            // Busy is sent only with presence enabled, free is sent even without it, and nothing
            // is sent while the headset reports idle busy. For example, presence off, idle busy
            // false and lineBusy false gives UpdatePresence(false).
            if (softphone == null || (lineBusy && !SetPresenceEnabled) || IsDeviceIdleBusy)
            {
                return;
            }
            LoggingHelper.Log(logger, $"lineBusy = {lineBusy}", ClassName);
            softphone.UpdatePresence(lineBusy);
        }
        #endregion

        #region Windows call UI (native Bluetooth headsets use the legacy manager)
        /// <summary>
        /// Requests from the Windows call UI only produce a log line here.
        /// </summary>
        public void VoipPhoneCall_ResumeRequested(CallStateChangeEventArgs args) => LogNativeOnly("VoipPhoneCall_ResumeRequested");
        public void VoipPhoneCall_HoldRequested(CallStateChangeEventArgs args) => LogNativeOnly("VoipPhoneCall_HoldRequested");
        public void VoipPhoneCall_RejectRequested(CallRejectEventArgs args) => LogNativeOnly("VoipPhoneCall_RejectRequested");
        public void VoipPhoneCall_EndRequested(CallStateChangeEventArgs args) => LogNativeOnly("VoipPhoneCall_EndRequested");
        public void VoipPhoneCall_AnswerRequested(CallAnswerEventArgs args) => LogNativeOnly("VoipPhoneCall_AnswerRequested");

        private void LogNativeOnly(string method)
        {
            LoggingHelper.Log(logger, "Native Bluetooth headsets are handled by the legacy call manager; ignored", ClassName, method);
        }
        #endregion

        /// <summary>
        /// Called by methods holding semaphoreSlim. It logs each of Zoom's ongoing calls, then the
        /// ring id, then the device's own state.
        /// </summary>
        private void PrintStates(string method)
        {
            LoggingHelper.Log(logger, $"Current ZOOM state ({method}):", ClassName, "PrintStates");
            foreach (var call in ZoomState.GetAllOngoingCalls())
            {
                LoggingHelper.Log(logger, $"  call {call.CallId}: offHook={call.OffHook}, ringer={call.Ring}, mute={call.Mute}, hold={call.Hold}", ClassName, "PrintStates");
            }
            LoggingHelper.Log(logger, $"  headset rings for: {headsetRingingCallId ?? "<none>"}", ClassName, "PrintStates");
            if (ActiveDevice == null)
            {
                LoggingHelper.Log(logger, "active device is NULL!", ClassName, "PrintStates");
                return;
            }
            ActiveDevice.deviceState.PrintState(logger, ActiveDevice.CombinedName);
        }
    }
}
