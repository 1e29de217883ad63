using Autofac;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using Microsoft.VisualStudio.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Calls;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Selects and delegates to the appropriate ICallManager.
    ///
    /// - Multi-call clients use CallManager.
    /// - Legacy/single-call clients and native Bluetooth devices use LegacyCallManager.
    ///
    /// SetUseLegacy() records the client preference and applies the selection. Setting
    /// UseNativeBt re-evaluates the selection once a manager has been chosen, which may
    /// switch between CallManager and LegacyCallManager.
    /// </summary>
    public class CallManagerSelector : ICallManager
    {
        private const string ClassName = "CallManagerSelector";
        private readonly ILogger logger;
        private CallManager multiCall;
        private LegacyCallManager legacy;

        private ICallManager selectedCallManager;
        private bool selectionMade;

        // Client preference for the legacy manager.
        // Preserved so we can re-evaluate when conditions change.
        private bool clientPrefersLegacy;

        // Cached configuration properties. These are stored here and transferred to the
        // selected inner manager as soon as it is created. This allows callers to set
        // configuration (e.g. Softphone, ActiveDeviceReady, UseNativeBt) at any time,
        // including before or after SetUseLegacy() is called.
        private ISoftphone cachedSoftphone;
        private AsyncManualResetEvent cachedActiveDeviceReady;
        private bool cachedUseNativeBt;
        private bool cachedSetPresenceEnabled;

        /// <summary>
        /// The logger comes from the shared container, so the container must be built before this
        /// class is created.
        /// </summary>
        public CallManagerSelector()
        {
            logger = IocContainer.Container.Resolve<ILogger>();
        }

        /// <summary>
        /// True when LegacyCallManager is selected, false when CallManager is selected in multi-call mode.
        /// </summary>
        public bool UseLegacy { get; private set; }

        /// <summary>
        /// Called after we have determined whether the multi-call client can be supported.
        ///
        /// Selects LegacyCallManager when:
        ///   - The client prefers the legacy manager, OR
        ///   - A native Bluetooth device is active.
        ///
        /// The selection result is stored in UseLegacy.
        /// </summary>
        public bool SetUseLegacy(bool useLegacy)
        {
            clientPrefersLegacy = useLegacy;
            return ApplySelection();
        }

        /// <summary>
        /// Re-evaluates manager selection from current state. Safe to call any number of times;
        /// only switches managers when the result changes.
        /// </summary>
        private bool ApplySelection()
        {
            // Native Bluetooth overrides the client preference: with cachedUseNativeBt true the
            // legacy manager is chosen even when SetUseLegacy(false) was called.
            bool shouldBeLegacy = clientPrefersLegacy || cachedUseNativeBt;

            // A manager is rebuilt only when the legacy decision flips or nothing is selected yet;
            // repeated calls with the same inputs return false and leave the current manager and
            // its state untouched.
            if (selectionMade && shouldBeLegacy == UseLegacy && selectedCallManager != null)
            {
                LoggingHelper.Log(logger, string.Format("ApplySelection({0}) - no change, keeping {1}", shouldBeLegacy, selectedCallManager.GetType().Name), ClassName, "ApplySelection");
                return false;
            }

            // UseLegacy and selectionMade are set before SelectManager so that re-entrant reads
            // during selection already see the new decision.
            UseLegacy = shouldBeLegacy;
            selectionMade = true;
            SelectManager(shouldBeLegacy);
            return true;
        }

        private void SelectManager(bool useLegacy)
        {
            if (useLegacy)
            {
                // Each manager is created at most once and kept, so switching back reuses the
                // earlier instance with whatever call state it still holds.
                if (legacy == null)
                {
                    LoggingHelper.Log(logger, "Creating LegacyCallManager (legacy/single-call client or native Bluetooth device active)", ClassName, "SelectManager");
                    legacy = new LegacyCallManager();
                }
                selectedCallManager = legacy;
            }
            else
            {
                if (multiCall == null)
                {
                    LoggingHelper.Log(logger, "Creating CallManager (multi-call client)", ClassName, "SelectManager");
                    multiCall = new CallManager();
                }
                selectedCallManager = multiCall;
            }

            LoggingHelper.Log(logger, "Selected " + selectedCallManager.GetType().Name, ClassName, "SelectManager");
            // Cached values are pushed after every switch, so the newly selected manager matches
            // what callers last set, whatever the order of calls.
            ApplyCachedConfiguration();
        }

        private void ApplyCachedConfiguration()
        {
            // A null cached event is not pushed, so a manager keeps its own ActiveDeviceReady
            // until a caller supplies one.
            if (cachedActiveDeviceReady != null)
            {
                selectedCallManager.ActiveDeviceReady = cachedActiveDeviceReady;
            }
            selectedCallManager.Softphone = cachedSoftphone;
            selectedCallManager.UseNativeBt = cachedUseNativeBt;
            selectedCallManager.SetPresenceEnabled = cachedSetPresenceEnabled;
        }

        private ICallManager Current
        {
            get
            {
                // Selecting here does not set selectionMade, so a later UseNativeBt change does
                // not re-evaluate until SetUseLegacy runs; SetUseLegacy will then still pass
                // through ApplySelection and may switch.
                if (selectedCallManager == null)
                {
                    LoggingHelper.Log(logger, "Manager accessed before SetUseLegacy() - defaulting to legacy manager", ClassName, "Current");
                    UseLegacy = true;
                    SelectManager(true); // Default to legacy as safest choice
                }
                return selectedCallManager;
            }
        }

        // ICallManager properties — cache the value so it can be transferred to the selected
        // manager at the right time, and delegate to the selected manager once chosen.
        public AsyncManualResetEvent ActiveDeviceReady
        {
            get
            {
                // Before selection the getters report the cached value; afterwards they report the
                // inner manager, which may differ if it changed the value itself.
                return selectedCallManager == null ? cachedActiveDeviceReady : selectedCallManager.ActiveDeviceReady;
            }
            set
            {
                cachedActiveDeviceReady = value;
                if (selectedCallManager != null)
                {
                    selectedCallManager.ActiveDeviceReady = value;
                }
            }
        }

        public ISoftphone Softphone
        {
            get
            {
                return selectedCallManager == null ? cachedSoftphone : selectedCallManager.Softphone;
            }
            set
            {
                cachedSoftphone = value;
                if (selectedCallManager != null)
                {
                    selectedCallManager.Softphone = value;
                }
            }
        }

        public bool UseNativeBt
        {
            get
            {
                return selectedCallManager == null ? cachedUseNativeBt : selectedCallManager.UseNativeBt;
            }
            set
            {
                cachedUseNativeBt = value;
                // Once a manager is chosen, re-evaluate; a newly selected manager already
                // received UseNativeBt via cachedUseNativeBt. A manager defaulted to before
                // SetUseLegacy gets the value directly.
                if ((!selectionMade || !ApplySelection()) && selectedCallManager != null)
                {
                    selectedCallManager.UseNativeBt = value;
                }
            }
        }

        public bool SetPresenceEnabled
        {
            get
            {
                return selectedCallManager == null ? cachedSetPresenceEnabled : selectedCallManager.SetPresenceEnabled;
            }
            set
            {
                cachedSetPresenceEnabled = value;
                if (selectedCallManager != null)
                {
                    selectedCallManager.SetPresenceEnabled = value;
                }
            }
        }

        // ICallManager delegated members
        // ---------------------------------------------------------------
        // The CallManagerSelector delegates to the selected inner manager.

        public ICallControl Headset
        {
            // Any delegated member reached before SetUseLegacy forces a legacy selection through
            // Current.
            get { return Current.Headset; }
        }
        public Task SetHeadsetAsync(ICallControl d)  { return Current.SetHeadsetAsync(d); }
        public Task ResetHeadsetAsync()               { return Current.ResetHeadsetAsync(); }
        public ZoomState ZoomState
        {
            get { return Current.ZoomState; }
            set { Current.ZoomState = value; }
        }
        public bool IsDeviceBusy       { get { return Current.IsDeviceBusy; } }
        public bool IsDeviceIdleBusy   { get { return Current.IsDeviceIdleBusy; } }
        public bool CallEnded          { get { return Current.CallEnded; } }

        public void VoipPhoneCall_ResumeRequested(CallStateChangeEventArgs a) { Current.VoipPhoneCall_ResumeRequested(a); }
        public void VoipPhoneCall_HoldRequested  (CallStateChangeEventArgs a) { Current.VoipPhoneCall_HoldRequested(a); }
        public void VoipPhoneCall_RejectRequested(CallRejectEventArgs      a) { Current.VoipPhoneCall_RejectRequested(a); }
        public void VoipPhoneCall_EndRequested   (CallStateChangeEventArgs a) { Current.VoipPhoneCall_EndRequested(a); }
        public void VoipPhoneCall_AnswerRequested(CallAnswerEventArgs      a) { Current.VoipPhoneCall_AnswerRequested(a); }

        public void FromHeadsetFlash()                              { Current.FromHeadsetFlash(); }
        public void FromHeadsetOngoingCallsUpdate(OngoingCallsEventArgs a) { Current.FromHeadsetOngoingCallsUpdate(a); }
        public void FromHeadsetMuteUpdate(MuteState m)              { Current.FromHeadsetMuteUpdate(m); }
        public void FromHeadsetHoldUpdate(HoldState h)              { Current.FromHeadsetHoldUpdate(h); }
        public void FromHeadsetRingUpdate(bool r)                   { Current.FromHeadsetRingUpdate(r); }
        public void FromHeadsetSwapRequestUpdate()                  { Current.FromHeadsetSwapRequestUpdate(); }
        public void FromHeadsetIdleBusyChanged(bool b)              { Current.FromHeadsetIdleBusyChanged(b); }
        public void FromHeadsetLineBusyChanged(bool b)              { Current.FromHeadsetLineBusyChanged(b); }

        public Task<int> FromSoftphoneOnHookAsync(string c)                    { return Current.FromSoftphoneOnHookAsync(c); }
        public Task<int> FromSoftphoneOffHookAsync(string c)                   { return Current.FromSoftphoneOffHookAsync(c); }
        public Task<int> FromSoftphoneRingOnAsync(string c)                    { return Current.FromSoftphoneRingOnAsync(c); }
        public Task<int> FromSoftphoneRingOffAsync(string c)                   { return Current.FromSoftphoneRingOffAsync(c); }
        public Task<int> FromSoftphoneMicrophoneMuteAsync(string c, bool m)    { return Current.FromSoftphoneMicrophoneMuteAsync(c, m); }
        public Task<int> FromSoftphoneHoldCallAsync(string c)                  { return Current.FromSoftphoneHoldCallAsync(c); }
        public Task<int> FromSoftphoneUnholdCallAsync(string c)                { return Current.FromSoftphoneUnholdCallAsync(c); }
        public void      FromSoftphoneOutgoingCall()                            { Current.FromSoftphoneOutgoingCall(); }
        public Task<int> FromSoftphoneHookOnFailedAsync()                      { return Current.FromSoftphoneHookOnFailedAsync(); }

        public Task IgnoreAllInitialDeviceUpdateEventsAsync() { return Current.IgnoreAllInitialDeviceUpdateEventsAsync(); }
        public void ResetCallState()                           { Current.ResetCallState(); }
        public void UpdateIntegrationState(bool all, bool reset = false) { Current.UpdateIntegrationState(all, reset); }
        public void SyncMuteAndHoldState()                     { Current.SyncMuteAndHoldState(); }
        public void OnReconciliationCommandCompleted(ZoomAudioCmdData c, string id) { Current.OnReconciliationCommandCompleted(c, id); }
    }
}
