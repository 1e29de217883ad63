using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Shared call state for one device, with every field read and written under a single lock so
    /// callers on different threads see consistent values.
    /// </summary>
    public class MultiCallDeviceState
    {
        #region Data Members
        // === Private member variables ===
        private int _ongoingCalls; // Number of ongoing calls
        private bool _ring; // Indicates whether the phone is ringing
        private MuteState _muteState; // Current mute status of the device
        private HoldState _holdState; // Current status of call hold
        private bool _offHookRequested; // Tracks whether an off-hook request has been made

        // =========================
        // MUTE-REQUEST QUEUEING RULES:

        // - Goal: Ensure mute or unmute requests are sent **only once** until their corresponding
        //   state (`MuteState.Muted` or `MuteState.Unmuted`) is reported back by the device.

        // - These flags prevent redundant Mute/Unmute requests before a device state update is received.

        // - Device State Handling:
        //   - When a device reports `MuteState.Muted` → reset `_muteRequested`.
        //   - When a device reports `MuteState.Unmuted` → reset `_unmuteRequested`.

        // - This ensures that a single Mute request is queued even under rapid toggling of the mute button,
        //   and that new requests are allowed only after the device has confirmed the previous state.
        // =========================
        private bool _muteRequested; // Tracks whether a MUTE request has been queued
        private bool _unmuteRequested; // Tracks whether an UNMUTE request has been queued

        private readonly object _lock = new object(); // Lock object for synchronizing access to state variables
        #endregion
        public MultiCallDeviceState()
        {
            // Starts idle: no calls, not ringing, and the mute and hold states report
            // NoOngoingCalls rather than Unmuted or NotOnHold.
            _ongoingCalls = 0;
            _ring = false;
            _muteState = MuteState.NoOngoingCalls;
            _holdState = HoldState.NoOngoingCalls;
            _offHookRequested = false;
            _muteRequested = false;
            _unmuteRequested = false;
        }

        // === Thread-safe property accessors ===
        public int OngoingCalls
        {
            get
            {
                lock (_lock)
                {
                    return _ongoingCalls;
                }
            }
            // Only a rise in the count clears the off-hook flag, so a new call consumes a pending
            // off-hook request; lowering the count, for example from 2 to 1, leaves the flag as it
            // is.
            set
            {
                lock (_lock)
                {
                    // Reset offHookRequested flag on outgoing or incoming calls
                    if (value > _ongoingCalls)
                    {
                        _offHookRequested = false;
                    }
                    _ongoingCalls = value;
                }
            }
        }

        public bool Ring
        {
            get
            {
                lock (_lock)
                {
                    return _ring;
                }
            }
            set
            {
                lock (_lock)
                {
                    _ring = value;
                }
            }
        }

        public MuteState MuteState
        {
            get
            {
                lock (_lock)
                {
                    return _muteState;
                }
            }
            // A reported Muted clears only the mute flag and a reported Unmuted clears only the
            // unmute flag, so the opposite pending request stays blocked until its own
            // confirmation arrives. Other values such as NoOngoingCalls clear neither flag.
            set
            {
                lock (_lock)
                {
                    if (value == MuteState.Muted)
                    {
                        _muteRequested = false;
                    }
                    if (value == MuteState.Unmuted)
                    {
                        _unmuteRequested = false;
                    }
                    _muteState = value;
                }
            }
        }

        public HoldState HoldState
        {
            get
            {
                lock (_lock)
                {
                    return _holdState;
                }
            }
            set
            {
                lock (_lock)
                {
                    _holdState = value;
                }
            }
        }

        // === Additional methods for thread-safe flag handling ===
        public bool IsOffHookRequested()
        {
            lock (_lock)
            {
                return _offHookRequested;
            }
        }

        public void SetOffHookRequested()
        {
            lock (_lock)
            {
                _offHookRequested = true;
            }
        }

        /// <summary>
        /// Callers check this before sending a mute request, and it stays true until the device
        /// reports Muted.
        /// </summary>
        public bool IsMuteRequested()
        {
            lock (_lock)
            {
                return _muteRequested;
            }
        }

        public void SetMuteRequested()
        {
            lock (_lock)
            {
                _muteRequested = true;
            }
        }

        /// <summary>
        /// Stays true until the device reports Unmuted, so repeated unmute presses send one
        /// request.
        /// </summary>
        public bool IsUnmuteRequested()
        {
            lock (_lock)
            {
                return _unmuteRequested;
            }
        }

        public void SetUnmuteRequested()
        {
            lock (_lock)
            {
                _unmuteRequested = true;
            }
        }


        // Checks whether the device is currently idle (no active calls, not ringing, not on hold and not muted)
        // Also ensures that no off-hook request is pending.
        public bool IsDeviceIdle()
        {
            // A pending off-hook request counts as busy even with zero calls, which covers the gap
            // before the call count goes up.
            lock (_lock)
            {
                return (_ongoingCalls == 0 &&
                        !_ring &&
                        _holdState != HoldState.OnHold &&
                        _muteState != MuteState.Muted &&
                        !_offHookRequested);
            }
        }
        /// <summary>
        /// Reads all fields under one lock so the logged values form a single snapshot;
        /// IsDeviceIdle takes the same lock again, which is allowed because the Monitor lock is
        /// reentrant on the same thread.
        /// </summary>
        public void PrintState(ILogger logger, string contextMessage = null)
        {
            lock (_lock)
            {
                string className = nameof(MultiCallDeviceState);

                if (!string.IsNullOrEmpty(contextMessage))
                {
                    LoggingHelper.Log(logger, $"===== MultiCallDeviceState Debug Info [{contextMessage}] =====", className, nameof(PrintState));
                }
                else
                {
                    LoggingHelper.Log(logger, "===== MultiCallDeviceState Debug Info =====", className, nameof(PrintState));
                }

                LoggingHelper.Log(logger, $"  OngoingCalls: {_ongoingCalls}", className, nameof(PrintState));
                LoggingHelper.Log(logger, $"  Ring: {_ring}", className, nameof(PrintState));
                LoggingHelper.Log(logger, $"  MuteState: {_muteState}", className, nameof(PrintState));
                LoggingHelper.Log(logger, $"  HoldState: {_holdState}", className, nameof(PrintState));
                LoggingHelper.Log(logger, $"  OffHookRequested: {_offHookRequested}", className, nameof(PrintState));
                LoggingHelper.Log(logger, $"  MuteRequested: {_muteRequested}", className, nameof(PrintState));
                LoggingHelper.Log(logger, $"  UnmuteRequested: {_unmuteRequested}", className, nameof(PrintState));
                LoggingHelper.Log(logger, $"  IsDeviceIdle: {IsDeviceIdle()}", className, nameof(PrintState));
                LoggingHelper.Log(logger, "===== End MultiCallDeviceState Debug Info =====", className, nameof(PrintState));
            }
        }
    }
}
