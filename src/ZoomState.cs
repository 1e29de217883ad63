/*
 * Tracks each ongoing softphone call as a ZoomCallState keyed by call id, keeps a bounded queue of
 * ended call ids, and derives overall ring, connected, mute and held states from those calls.
 * Public setters add or update a call's flags under one SemaphoreSlim and then refresh the cached
 * counters their flag affects. SetHookOn removes a call and refreshes every counter. Query methods
 * take the same lock to pick a matching call id or to copy the call list. The IsXxxInSync methods
 * compare the derived mute and held states with the state a multicall device reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using Jabra.NET.Sdk.Modules.EasyCallControl;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// This class is used to keep track of the the state of all calls happening in Zoom Interpreter application.
    /// </summary>
    public class ZoomState
    {
        private const string ClassName = nameof(ZoomState);

        private ILogger _logger;

        /// <summary>
        /// A call enters this dictionary on its first ring, hook-off or hold update and leaves it
        /// only through SetHookOn or Reset. SetMute never adds a call.
        /// </summary>
        private readonly ConcurrentDictionary<string, ZoomCallState> _ongoingCalls;

        // Keeping track of the last N ended calls:
        private readonly Queue<string> _endedCallIds;
        /// <summary>
        /// AddToEndedCalls drops the oldest ids once the queue grows past this cap, so at most 20
        /// ended ids are kept.
        /// </summary>
        private const int MAX_ENDED_CALLS = 20;

        /// <summary>
        /// DetermineSoftphoneMuteState returns this value whenever no calls are tracked.
        /// </summary>
        private const bool DEFAULT_MUTE_STATE = false;

        // Semaphore for protecting the mutable variables read and written asynchronously:
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// These cached counters are recomputed from _ongoingCalls inside the setters. SetRing,
        /// SetHookOff and SetHold each refresh only their own counter plus _totalCallsCount, while
        /// SetHookOn recounts all four and Reset zeroes all four.
        /// </summary>
        private int _incomingCallsCount;

        private int _sipConnectedCallsCount;

        private int _heldCallsCount;
        private int _totalCallsCount;

        public ZoomState(ILogger logger)
        {
            _logger = logger;
            _ongoingCalls = new ConcurrentDictionary<string, ZoomCallState>();
            _endedCallIds = new Queue<string>();
        }

        // States: Ringing, OffHook, Mute, Hold

        public int IncomingCallsCount
        {
            // The counter properties return the cached value without taking _lock, which is what
            // lets IsSoftphoneIdle read them while it already holds the lock.
            get { return _incomingCallsCount; }
        }

        public int SIPConnectedCallsCount
        {
            get { return _sipConnectedCallsCount; }
        }

        public int HeldCallsCount
        {
            get { return _heldCallsCount; }
        }

        public int OngoingCallsCount
        {
            get { return _totalCallsCount; }
        }

        public bool Connected
        {
            get
            {
                _lock.Wait();
                try
                {
                    // A call counts as connected when it is off hook, not held and not ringing.
                    // The result is true if any tracked call matches.
                    return _ongoingCalls.Values.Any(call => call.OffHook && !call.Hold && !call.Ring);
                }
                finally
                {
                    _lock.Release();
                }
            }
        }

        public bool Muted
        {
            get
            {
                // DetermineSoftphoneMuteState takes _lock itself, so this getter must not take it
                // first.
                return DetermineSoftphoneMuteState();
            }
         
        }

        public bool Ringing
        { 
            // This reads the cached counter, so it reflects the ring count as of the last SetRing,
            // SetHookOn or Reset.
            get { return _incomingCallsCount > 0; }
        }

        public bool Held
        {
            get
            {
                return DetermineSoftphoneHeldState();
            }
        }

        public void SetRingOn(string callId)
        {
            SetRing(callId, true);
        }

        public void SetRingOff(string callId)
        {
            SetRing(callId, false);
        }

        /// <summary>
        /// Returns Unknown when callId is not tracked, or when the ended call was neither connected
        /// nor ended right after ringing stopped.
        /// </summary>
        public EndedCallType SetHookOn(string callId)
        {
            _lock.Wait();

            try
            {
                EndedCallType endCallType = EndedCallType.Unknown;

                if(_ongoingCalls.TryRemove(callId, out ZoomCallState removedCallState))
                {
                    // SetHookOn already holds _lock here, which AddToEndedCalls depends on.
                    AddToEndedCalls(callId);

                    // Check if the ended call was a connected call type or an incoming call type:
                    if (removedCallState.OffHook && !removedCallState.Hold && !removedCallState.Ring)
                    {
                        endCallType = EndedCallType.ConnectedCall;
                    }
                    else
                    {
                        // Check if the ended call was a connected call type or an incoming call type
                        if (removedCallState.GetOperationCount() >= 1)
                        {
                            CallStateOperation lastOperation = removedCallState.GetLastOperation();
                            LoggingHelper.Log(_logger,
                                $"Last operation for callId={callId}: {lastOperation}",
                                ClassName,
                                memberName: nameof(SetHookOn));

                            if (lastOperation.PropertyName.Equals("Ring") &&
                                lastOperation.OldValue == true &&
                                lastOperation.NewValue == false)
                            {
                                endCallType = EndedCallType.IncomingCall;
                            }
                        }
                    }

                    LoggingHelper.Log(_logger, $"Call (with CallId={callId} and CallType={endCallType}) has ended and has been removed from ongoing calls collection.",
                        ClassName,
                        memberName: nameof(SetHookOn));
                }
                else
                {
                    LoggingHelper.Log(_logger, $"No ongoing call found with callId={callId} when trying to set hook on.",
                        ClassName,
                        memberName: nameof(SetHookOn));
                }

                // All four counters are recounted because the removed call could have carried any
                // flag.
                _sipConnectedCallsCount = _ongoingCalls.Values.Count(c => c.OffHook);
                _incomingCallsCount = _ongoingCalls.Values.Count(c => c.Ring);
                _heldCallsCount = _ongoingCalls.Values.Count(c => c.Hold);
                _totalCallsCount = _ongoingCalls.Count;

                return endCallType;
            }
            finally
            {
                _lock.Release();
            }
        }

        public void SetHookOff(string callId)
        {
            _lock.Wait();


            try
            {
                // The new state is used only when callId is unknown. An existing call keeps its
                // Ring, Hold and Mute flags and only gains OffHook.
                var callState = new ZoomCallState(callId);
                callState.OffHook = true;               
                _ongoingCalls.AddOrUpdate(callId, callState,
                    (key, existingState) =>
                    {
                        existingState.OffHook = true;
                        return existingState;
                    }
                );

                // The ring and held counters are left unchanged, since only OffHook and membership
                // can change here.
                _sipConnectedCallsCount = _ongoingCalls.Values.Count(c => c.OffHook);
                _totalCallsCount = _ongoingCalls.Count;
            }
            finally
            {
                _lock.Release();
            }
        }

        public void SetMute(string callId, bool mute)
        {
            _lock.Wait();

            try
            {
                // The indexer throws KeyNotFoundException for an untracked callId, so muting never
                // creates a call.
                ZoomCallState initialExistingState = _ongoingCalls[callId];
                // A new object replaces the stored one instead of changing it in place. TryUpdate
                // swaps it in only while the stored value still equals initialExistingState. No
                // counter tracks mute, so none is refreshed.
                ZoomCallState updatedState = new ZoomCallState(callId)
                {
                    Ring = initialExistingState.Ring,
                    OffHook = initialExistingState.OffHook,
                    Hold = initialExistingState.Hold,
                    Mute = mute,
                };

                _ongoingCalls.TryUpdate(callId, updatedState, initialExistingState);
            }
            finally
            {
                _lock.Release();
            }
        }

        public void SetHold(string callId, bool hold)
        {
            _lock.Wait();

            try
            {
                // An unknown callId is added with only Hold set. A hold for a call not seen before
                // therefore creates a held call that is neither ringing nor off hook.
                _ongoingCalls.AddOrUpdate(callId, new ZoomCallState(callId) { Hold = hold },
                    (key, existingCallState) =>
                    {
                        existingCallState.Hold = hold;
                        return existingCallState;
                    }
                );

                _heldCallsCount = _ongoingCalls.Values.Count(c => c.Hold);
                _totalCallsCount = _ongoingCalls.Count;
            }
            finally
            {
                _lock.Release();
            }
        }

        public bool IsIncomingCall(string callId)
        {
            _lock.Wait();

            try
            {
                // Returns true only for a ringing call that is neither off hook nor held. Unknown
                // ids return false.
                if (_ongoingCalls.TryGetValue(callId, out ZoomCallState existingCallState))
                {
                    if (!existingCallState.OffHook && !existingCallState.Hold && existingCallState.Ring)
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                _lock.Release();
            }
        }

        public List<ZoomCallState> GetAllOngoingCalls()
        {
            _lock.Wait();
            try
            {
                // Returns clones rather than the stored objects. int.Parse sorts ids numerically,
                // so "9" comes before "10", and it throws FormatException if any id is not an
                // integer.
                return _ongoingCalls.Values
                    .Select(c => c.Clone())
                    .OrderBy(c => int.Parse(c.CallId))  // Chronological order, ascending
                    .ToList();
            }
            finally
            {
                _lock.Release();
            }
        }

        public string GetAnyConnectedCallId()
        {
            _lock.Wait();

            try
            {
                // Returns the first connected call in the dictionary's enumeration order, which
                // ConcurrentDictionary does not define, or null when no call is connected.
                return _ongoingCalls.Values.FirstOrDefault(c => c.OffHook && !c.Hold && !c.Ring)?.CallId;
            }
            finally
            {
                _lock.Release();
            }
        }

        public string GetConnectedCallId()
        {
            _lock.Wait();

            try
            {
                // Unlike GetAnyConnectedCallId, this returns null both when no call is connected
                // and when two or more are. Two off-hook calls that are neither held nor ringing
                // give null.
                var connectedCallsList = _ongoingCalls.Values.Where(c => c.OffHook && !c.Hold && !c.Ring).ToList();
                if (connectedCallsList.Count == 1)
                {
                    return connectedCallsList[0].CallId;
                }
                return null;
            }
            finally
            {
                _lock.Release();
            }
        }

        public string GetIncomingCallId()
        {
            _lock.Wait();

            try
            {
                // Uses the same incoming test as IsIncomingCall and returns the first match or
                // null.
                return _ongoingCalls.Values.FirstOrDefault(c => c.Ring && !c.OffHook && !c.Hold)?.CallId;
            }
            finally
            {
                _lock.Release();
            }
        }

        public string GetMutedCallId()
        {
            _lock.Wait();

            try
            {
                // Returns the first match in enumeration order, or null. The unmuted, held and
                // unheld lookups below work the same way.
                return _ongoingCalls.Values.FirstOrDefault(c => c.Mute == true)?.CallId;
            }
            finally
            {
                _lock.Release();
            }
        }

        public string GetUnmutedCallId()
        {
            _lock.Wait();

            try
            {
                return _ongoingCalls.Values.FirstOrDefault(c => c.Mute == false)?.CallId;
            }
            finally
            {
                _lock.Release();
            }
        }

        public string GetHeldCallId()
        {
            _lock.Wait();

            try
            {
                return _ongoingCalls.Values.FirstOrDefault(c => c.Hold == true)?.CallId;
            }
            finally
            {
                _lock.Release();
            }
        }

        public string GetUnheldCallId()
        {
            _lock.Wait();

            try
            {
                return _ongoingCalls.Values.FirstOrDefault(c => c.Hold == false)?.CallId;
            }
            finally
            {
                _lock.Release();
            }
        }

        // Methods for multicall DEVICE synchronization---------------------------------------------

        public bool IsSoftphoneIdle()
        {
            _lock.Wait();

            try
            {
                // Idle means no ringing, off-hook or held calls according to the cached counters.
                // Reading those properties here is possible only because they do not take _lock.
                return (IncomingCallsCount == 0 && SIPConnectedCallsCount == 0 && HeldCallsCount == 0);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Takes _lock through DetermineSoftphoneMuteState. A device reporting NoOngoingCalls counts as in
        /// sync only while the softphone is unmuted.
        /// </summary>
        public bool IsMuteStateInSync(MultiCallDeviceState otherState)
        {
            // A muted softphone checked against a device that reports NoOngoingCalls gives false.
            bool isMuted = DetermineSoftphoneMuteState();
            if ((isMuted && otherState.MuteState == MuteState.Muted) || (!isMuted && otherState.MuteState == MuteState.Unmuted) || (!isMuted && otherState.MuteState == MuteState.NoOngoingCalls))
            {
                return true;
            }
            return false;
        }

        public bool IsHoldStateInSync(MultiCallDeviceState otherState)
        {
            // Same rule as mute: NoOngoingCalls matches only a softphone that is not held.
            bool isOnHold = DetermineSoftphoneHeldState();
            // A held softphone matches only a device reporting OnHold.
            if ((isOnHold && otherState.HoldState == HoldState.OnHold) || (!isOnHold && otherState.HoldState == HoldState.NotOnHold) || (!isOnHold && otherState.HoldState == HoldState.NoOngoingCalls))
            {
                return true;
            }
            return false;
        }

        public void Reset()
        {
            _lock.Wait();

            try
            {
                // Calls, ended ids and all counters are cleared in one locked step. An exception
                // is logged rather than rethrown, and the lock is still released in finally.
                _ongoingCalls.Clear();
                _endedCallIds.Clear();

                _incomingCallsCount = 0;
                _sipConnectedCallsCount = 0;
                _heldCallsCount = 0;
                _totalCallsCount = 0;


                LoggingHelper.Log(_logger, "ZoomState reset succussfully.", ClassName, nameof(Reset));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(_logger, $"ERROR while resetting ZoomState: {ex.Message}", ClassName, nameof(Reset));
            }
            finally
            {
                _lock.Release();
            }
        }

        // Private methods---------------------------------------------------------------------------

        private void SetRing(string callId, bool ring)
        {
            _lock.Wait();

            try
            {
                // A new call gets only Ring set, and an existing call keeps its other flags.
                // Turning ringing off leaves the call tracked, since only SetHookOn removes it.
                _ongoingCalls.AddOrUpdate(callId, new ZoomCallState(callId) { Ring = ring },
                    (key, existingCallState) =>
                    {
                        existingCallState.Ring = ring;
                        return existingCallState;
                    }
                );

                _incomingCallsCount = _ongoingCalls.Values.Count(c => c.Ring);
                _totalCallsCount = _ongoingCalls.Count;
            }
            finally
            {
                _lock.Release();
            }
        }

        private bool DetermineSoftphoneMuteState()
        {
            // SemaphoreSlim is not reentrant, so callers of this method must not hold _lock or the
            // nested Wait would block forever.
            _lock.Wait();

            try
            {
                bool muteState = false;
                int ongoingCallsCountSnapshot = _ongoingCalls.Count;

                if (ongoingCallsCountSnapshot == 0)
                {
                    LoggingHelper.Log(_logger,
                        $"No active calls found. Return default value ({DEFAULT_MUTE_STATE}) instead.",
                        className: ClassName,
                        memberName: nameof(DetermineSoftphoneMuteState));

                    return DEFAULT_MUTE_STATE;
                }
                else if (ongoingCallsCountSnapshot == 1)
                {
                    // With exactly one call, that call's Mute flag decides the result whatever its
                    // ring, hook or hold state.
                    muteState = _ongoingCalls.ElementAt(0).Value.Mute;
                }
                else
                {
                    bool foundConnectedCall = false;
                    bool foundIncomingCall = false;

                    bool connectedCallMute = false;
                    bool incomingCallMute = false;

                    int mutedCallsCount = 0;

                    // Scans all calls once. If several calls are connected or incoming, the last
                    // one enumerated sets connectedCallMute or incomingCallMute.
                    foreach (var ongoingCall in _ongoingCalls.Values)
                    {
                        if (ongoingCall.OffHook && !ongoingCall.Ring && !ongoingCall.Hold)
                        {
                            foundConnectedCall = true;
                            connectedCallMute = ongoingCall.Mute;
                        }

                        // Unlike IsIncomingCall, this incoming test ignores Hold.
                        if (!ongoingCall.OffHook && ongoingCall.Ring)
                        {
                            foundIncomingCall = true;
                            incomingCallMute = ongoingCall.Mute;
                        }

                        if (ongoingCall.Mute == true)
                        {
                            mutedCallsCount++;
                        }
                    }

                    // All calls muted gives true and no calls muted gives false. Only mixed states
                    // fall through to the connected call, then the incoming call. With a connected
                    // unmuted call, a held muted call and a ringing muted call, 2 of 3 are muted,
                    // a connected call exists, and the result is false. Mixed states with neither
                    // a connected nor an incoming call keep false.
                    if (ongoingCallsCountSnapshot == mutedCallsCount)
                    {
                        muteState = true;
                    }
                    else if (mutedCallsCount == 0)
                    {
                        muteState = false;
                    }
                    else if (foundConnectedCall)
                    {
                        muteState = connectedCallMute;

                    }
                    else if (foundIncomingCall)
                    {
                        muteState = incomingCallMute;
                    }
                }

                LoggingHelper.LogDebug(_logger,
                    $"Softphone's mute state = {muteState}",
                    className: ClassName,
                    memberName: nameof(DetermineSoftphoneMuteState));

                return muteState;
            }
            finally
            {
                _lock.Release();
            }
        }

        private bool DetermineSoftphoneHeldState()
        {
            _lock.Wait();

            try
            {
                if (_ongoingCalls.Count == 0)
                {
                    return false;
                }

                if (_ongoingCalls.Count == 1)
                {
                    return _ongoingCalls.Values.First().Hold;
                }

                if (_ongoingCalls.Count > 1)
                {
                    // With several calls, all held gives true and none held gives false. Next, any
                    // connected unheld call gives false, then any off-hook held call that is not
                    // ringing gives true. A held off-hook call plus a ringing call gives true. A
                    // call held through SetHold alone, which is not off hook, plus a ringing call
                    // falls through to false.
                    if (_ongoingCalls.Values.All(c => c.Hold))
                    {
                        return true;
                    }
                    if (_ongoingCalls.Values.All(c => !c.Hold))
                    {
                        return false;
                    }
                    if (_ongoingCalls.Values.Any(c => c.Ring == false && c.OffHook && !c.Hold))
                    {
                        return false;
                    }
                    if (_ongoingCalls.Values.Any(c => c.Ring == false && c.OffHook && c.Hold))
                    {
                        return true;
                    }
                }

                return false;
            }
            finally
            {
                _lock.Release();
            }
        }

        private void AddToEndedCalls(string callId)
        {
            try
            {
                // SetHookOn calls this method while holding _lock, so it takes no lock itself. The
                // 21st id raises the count to 21, and the loop dequeues the oldest, leaving 20.
                _endedCallIds.Enqueue(callId);

                LoggingHelper.Log(_logger, $"Call with callId={callId} has ended (adding it to the ended calls queue).", ClassName, nameof(AddToEndedCalls));

                while (_endedCallIds.Count > MAX_ENDED_CALLS)
                {
                    _endedCallIds.Dequeue();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(_logger, $"ERROR while adding/removing callId {callId} to/from the ended calls queue: {ex.Message}", ClassName, nameof(AddToEndedCalls));
            }
        }
    }
}
