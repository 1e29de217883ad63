/*
 * Keeps the headset list, dongle list and active-headset fields, and updates them from handlers
 * that the notifiers' callbacks only queue. Only Dispose touches this state outside the work
 * queue. Each added or removed device or link changes the entries and then calls
 * UpdateActiveHeadsetAsync, which may deactivate the current headset and activate another.
 * Activation builds a call control, hands it to the call manager, registers the endpoint with Zoom
 * and, for vendor entries, starts status monitoring. Deactivation undoes these steps in reverse.
 * StartAsync must run before any events are handled, and Dispose runs at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Autofac;
using GNAudio.DeviceApis.Bluetooth;
using Jabra.NET.Sdk.Core.Types;
using Windows.ApplicationModel.Calls;
using ZoomIntegration_Part.JabraSDKInterfaceImplementation;
using ZoomIntegration_Part.Utilities;
using BtDeviceId = GNAudio.DeviceApis.DeviceAbstractions.IDeviceId;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Finds the headsets (vendor headsets through DeviceNotifier, native Bluetooth ones through
    /// NativeBluetoothNotifier), keeps one entry per headset and makes one of them the call
    /// manager's active headset, registered with Zoom. For an active vendor headset the status
    /// Zoom shows (battery, radio link) follows its properties. Device events are handled one at a
    /// time on a work queue.
    /// </summary>
    public class HeadsetProvider : IHeadsetProvider
    {
        /// <summary>
        /// Serves as the log tag and as the prefix of each queued work item's name.
        /// </summary>
        private const string ClassName = nameof(HeadsetProvider);

        private readonly ILogger logger;
        private readonly ICallManager callManager;
        private readonly IWorkQueue workQueue;

        /// <summary>
        /// Entries in arrival order; the order matters because UpdateActiveHeadsetAsync falls back
        /// to the first eligible entry.
        /// </summary>
        private readonly List<AudioDeviceInfo> headsets = new List<AudioDeviceInfo>();
        /// <summary>
        /// Dongles now present, in arrival order; OnDeviceAddedAsync assigns a new vendor headset
        /// to the last one.
        /// </summary>
        private readonly List<IDevice> dongles = new List<IDevice>();
        /// <summary>
        /// Filled when a vendor headset arrives with a dongle present and removed with the headset;
        /// not touched when the dongle itself goes away.
        /// </summary>
        private readonly Dictionary<AudioDeviceInfo, IDevice> dongleOfHeadset = new Dictionary<AudioDeviceInfo, IDevice>();

        private DeviceNotifier deviceNotifier;
        private NativeBluetoothNotifier nativeBluetoothNotifier;
        private AudioEndpointNotifier audioEndpointNotifier;

        /// <summary>
        /// activeInfo and activeControl are set together in ActivateAsync and cleared together in
        /// DeactivateAsync; status and propertyMonitor exist only while the active entry is a
        /// vendor DeviceInfo.
        /// </summary>
        private AudioDeviceInfo activeInfo;
        private CallControl activeControl;
        private ZoomBTDeviceStatus status;
        private DevicePropertyMonitor propertyMonitor;
        /// <summary>
        /// DeactivateAsync does not reset this, so a native-to-none-to-vendor sequence still
        /// refreshes the integration state on activation.
        /// </summary>
        private bool lastActiveWasNativeBt;
        private bool disposed;

        private ISoftphone Softphone => callManager.Softphone;

        public HeadsetProvider()
        {
            logger = IocContainer.Container.Resolve<ILogger>();
            callManager = IocContainer.Container.Resolve<ICallManager>();
            workQueue = IocContainer.Container.Resolve<IWorkQueue>();
            workQueue.Owner = ClassName;
        }

        public async Task StartAsync()
        {
            LoggingHelper.Log(logger, "", ClassName);
            // The queue starts before any notifier exists, so work queued from their callbacks has
            // a running queue.
            workQueue.Start();

            audioEndpointNotifier = new AudioEndpointNotifier(logger);
            audioEndpointNotifier.DeviceStateChanged += (sender, args) => Queue(() => OnAudioEndpointStateChangedAsync(args), "AudioEndpointStateChanged");

            deviceNotifier = new DeviceNotifier(logger);
            // The vendor notifier's start is awaited, but the native Bluetooth notifier's start is
            // not.
            await deviceNotifier.StartAsync(
                device => Queue(() => OnDeviceAddedAsync(device), "DeviceAdded"),
                device => Queue(() => OnDeviceRemovedAsync(device), "DeviceRemoved"));

            nativeBluetoothNotifier = new NativeBluetoothNotifier(logger);
            nativeBluetoothNotifier.Start(
                (btDevice, deviceId, name, vendorId, productId, isLe) => Queue(() => OnBtDeviceAddedAsync(btDevice, deviceId, name, vendorId, productId, isLe), "BtDeviceAdded"),
                deviceId => Queue(() => OnBtDeviceRemovedAsync(deviceId), "BtDeviceRemoved"));
        }

        /// <summary>
        /// Stops handling device events, leaves the active headset and disposes its call control.
        /// The notifiers have no stop; what they still report is dropped.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // Set first, so Queue drops callbacks that arrive during teardown.
            disposed = true;
            LoggingHelper.Log(logger, "", ClassName);
            workQueue.Dispose();
            // Dispose is synchronous, so it blocks on the async deactivation.
            DeactivateAsync().GetAwaiter().GetResult();
            audioEndpointNotifier?.Dispose();
        }

        /// <summary>
        /// Every notifier callback goes through here; a name such as "DeviceAdded" becomes the work
        /// item "HeadsetProvider.DeviceAdded".
        /// </summary>
        private void Queue(Func<Task> action, string name)
        {
            if (!disposed)
            {
                workQueue.AddWork(action, $"{ClassName}.{name}");
            }
        }

        #region Vendor headsets and dongles
        /// <summary>
        /// Dongles are only recorded, and headsets without easy call control get no entry; any
        /// other headset becomes a DeviceInfo whose id joins the hex product id and the serial, so
        /// product id 26 with serial S1 gives "001A:S1".
        /// </summary>
        private async Task OnDeviceAddedAsync(IDevice device)
        {
            if (device.IsDongle())
            {
                LoggingHelper.Log(logger, $"Dongle added: {device.Name}", ClassName);
                dongles.Add(device);
                return;
            }
            if (!deviceNotifier.SupportsEasyCallControl(device))
            {
                LoggingHelper.Log(logger, $"{device.Name} has no call control, skipped", ClassName);
                return;
            }

            // The dongle present when the headset arrived is the one it came through.
            IDevice dongle = dongles.LastOrDefault();
            // The dongle name comes first and the headset name second; both are used for the audio
            // endpoint lookup.
            string[] nameStrings = { dongle?.Name ?? "", device.Name };
            (Guid guid, string friendlyName) = DeviceHelper.LookupAudioDeviceGuidAndName(nameStrings, logger);
            var info = new DeviceInfo(device.Name, nameStrings, friendlyName, guid, device.VendorId, device.ProductId,
                $"{device.ProductId:X4}:{device.SerialNumber}", device, deviceNotifier);
            // Without a dongle there is no mapping, so StartStatusAsync later reports the headset
            // as not connected through a dongle.
            if (dongle != null)
            {
                dongleOfHeadset[info] = dongle;
            }
            AddHeadset(info);
            await UpdateActiveHeadsetAsync();
        }

        private async Task OnDeviceRemovedAsync(IDevice device)
        {
            if (device.IsDongle())
            {
                LoggingHelper.Log(logger, $"Dongle removed: {device.Name}", ClassName);
                dongles.Remove(device);
                // Dongle data is cleared only when the removed dongle, compared by Id, is the one
                // mapped to the active headset and status is running.
                if (status != null && activeInfo != null && dongleOfHeadset.TryGetValue(activeInfo, out IDevice dongle) && dongle.Id.Equals(device.Id))
                {
                    status.ClearDongleData();
                }
                return;
            }

            // Devices that never got an entry, such as skipped headsets, find no match and are
            // ignored.
            var info = headsets.FirstOrDefault(h => h.Match(device.Id));
            if (info != null)
            {
                RemoveHeadset(info);
                await UpdateActiveHeadsetAsync();
            }
        }
        #endregion

        #region Native Bluetooth headsets
        private async Task OnBtDeviceAddedAsync(IBluetoothDevice btDevice, BtDeviceId deviceId, string name, int vendorId, int productId, bool isLe)
        {
            // A second link (Classic or LE) of a headset already found joins its entry.
            var existing = headsets.OfType<NativeBtDeviceInfo>().FirstOrDefault(h => NativeBtDeviceInfo.EqualBtAddresses(btDevice.Address, h));
            // If Set returns false, the link falls through and gets an entry of its own below.
            if (existing != null && existing.Set(name, existing.NameStrings, null, Guid.Empty, vendorId, productId, deviceId, btDevice, isLe))
            {
                LoggingHelper.Log(logger, $"{name}: {(isLe ? "LE" : "Classic")} link joins its entry", ClassName);
                return;
            }

            string[] nameStrings = { name };
            (Guid guid, string friendlyName) = DeviceHelper.LookupAudioDeviceGuidAndName(nameStrings, logger, btDevice.Address.ToString());
            AddHeadset(new NativeBtDeviceInfo(name, nameStrings, friendlyName, guid, vendorId, productId, deviceId, btDevice, isLe));
            await UpdateActiveHeadsetAsync();
        }

        private async Task OnBtDeviceRemovedAsync(BtDeviceId deviceId)
        {
            var info = headsets.OfType<NativeBtDeviceInfo>().FirstOrDefault(h => h.Match(deviceId));
            if (info == null)
            {
                return;
            }
            // Only the removed link is dropped; the entry stays active while another link remains.
            info.Remove(deviceId);
            if (!info.HasBtConnection())
            {
                RemoveHeadset(info);
                await UpdateActiveHeadsetAsync();
            }
        }
        #endregion

        #region Entries
        /// <summary>
        /// This only records the entry; each caller then runs UpdateActiveHeadsetAsync to pick the
        /// active headset.
        /// </summary>
        private void AddHeadset(AudioDeviceInfo info)
        {
            LoggingHelper.Log(logger, $"{info.Name} ({(info.IsNativeBluetoothDevice ? "native Bluetooth" : "vendor")}), endpoint '{info.DeviceFriendlyName}' {info.Guid}", ClassName);
            info.GuidChanged += OnGuidChanged;
            headsets.Add(info);
        }

        private void RemoveHeadset(AudioDeviceInfo info)
        {
            LoggingHelper.Log(logger, info.Name, ClassName);
            info.GuidChanged -= OnGuidChanged;
            headsets.Remove(info);
            dongleOfHeadset.Remove(info);
        }

        /// <summary>
        /// A native entry of a headset that is also present as a vendor headset is not used: the
        /// vendor entry is preferred.
        /// </summary>
        private AudioDeviceInfo VendorEntryOf(AudioDeviceInfo info)
        {
            // Vendor entries always get null, so they are never shadowed.
            return info.IsNativeBluetoothDevice ? headsets.OfType<DeviceInfo>().FirstOrDefault(d => info.IsSameDevice(d.Device, logger)) : null;
        }

        private async Task OnAudioEndpointStateChangedAsync(AudioEndpointChangedEventArgs args)
        {
            // Only transitions to Active can make a missing endpoint findable.
            if (args.NewState != NAudio.CoreAudioApi.DeviceState.Active)
            {
                return;
            }
            // Retries the lookup for every entry that still lacks an endpoint Guid, adding the
            // Bluetooth address for native entries.
            foreach (var info in headsets.Where(h => h.Guid == Guid.Empty).ToList())
            {
                string address = (info as NativeBtDeviceInfo)?.BtAddress?.ToString();
                (Guid guid, string friendlyName) = DeviceHelper.LookupAudioDeviceGuidAndName(info.NameStrings, logger, address);
                info.DeviceFriendlyName = friendlyName;
                info.Guid = guid;
            }
        }

        /// <summary>
        /// The active headset's endpoint is known only now: its call control, Zoom and the status Zoom
        /// is told get it.
        /// </summary>
        private void OnGuidChanged(object sender, GuidChangedEventArgs args)
        {
            // Inactive entries keep their new Guid until activation, when RegisterWithZoom uses
            // it.
            if (args.DeviceInfo != activeInfo)
            {
                return;
            }
            (activeControl as VoipCallControl)?.SetAudioEndpoint(activeInfo.Name, activeInfo.GuidToString);
            RegisterWithZoom(activeInfo);
            if (status != null)
            {
                status.DeviceGUID = activeInfo.GuidToString;
            }
        }
        #endregion

        #region Active headset
        /// <summary>
        /// The current headset stays if it is still listed and not shadowed. Otherwise its vendor
        /// entry is chosen, or else the first entry with no vendor entry. Example: native N is
        /// active when vendor V for the same headset arrives; VendorEntryOf(N) is V, so N is
        /// deactivated and V activated. When nothing is eligible, wanted is null and the headset is
        /// only deactivated.
        /// </summary>
        private async Task UpdateActiveHeadsetAsync()
        {
            AudioDeviceInfo wanted = activeInfo;
            if (wanted == null || !headsets.Contains(wanted) || VendorEntryOf(wanted) != null)
            {
                wanted = (wanted != null ? VendorEntryOf(wanted) : null) ?? headsets.FirstOrDefault(h => VendorEntryOf(h) == null);
            }
            if (wanted == activeInfo)
            {
                return;
            }

            // Deactivation always comes first, so at most one call control is live and subscribed.
            await DeactivateAsync();
            if (wanted != null)
            {
                await ActivateAsync(wanted);
            }
        }

        private async Task ActivateAsync(AudioDeviceInfo info)
        {
            LoggingHelper.Log(logger, $"Make {info.Name} the active headset", ClassName);
            // Reset here and set only after the headset is handed over and initial device updates
            // are ignored, so anything waiting on it sees a ready device.
            callManager.ActiveDeviceReady?.Reset();

            var control = info.CreateSoftphoneCallControl(logger);
            control.WaitActiveDeviceSetAsync = Softphone.WaitActiveDeviceSetAsync;
            control.CallControlEvent += OnCallControlEvent;
            // Set before the first await, so OnCallControlEvent already accepts events from this
            // control during initialization.
            activeInfo = info;
            activeControl = control;

            // A native Bluetooth headset gets its Windows call from the call manager when a call needs one.
            if (!info.IsNativeBluetoothDevice)
            {
                await control.InitControlAsync();
                control.SetSignalHandler();
            }

            callManager.UseNativeBt = control.IsNativeBluetoothDevice;
            if (lastActiveWasNativeBt && !control.IsNativeBluetoothDevice)
            {
                // Zoom's commands went to the legacy manager while a native Bluetooth headset was
                // active; the multi-call manager reads Zoom's calls again.
                callManager.UpdateIntegrationState(true, true);
            }
            lastActiveWasNativeBt = control.IsNativeBluetoothDevice;
            // Not awaited directly; see the next line.
            Task setting = callManager.SetHeadsetAsync(control);
            // A ring for Zoom's incoming call lasts until the user answers it on the headset; the
            // activation goes on once the headset rings, so the headset's answer reaches the call manager.
            IObservable<bool> ringState = (control as IProprietaryCallControl)?.MultiCallControl.RingState;
            // Without a ring state this waits for SetHeadsetAsync. Otherwise it waits for
            // whichever comes first: that task or the first true ring value. If the ring wins, the
            // setting keeps running unawaited.
            await (ringState == null ? setting : Task.WhenAny(setting, ringState.FirstAsync(ringing => ringing).ToTask()));
            await callManager.IgnoreAllInitialDeviceUpdateEventsAsync();
            callManager.ActiveDeviceReady?.Set();

            // Registration happens after the ready signal; only vendor entries get Zoom status.
            RegisterWithZoom(info);
            if (info is DeviceInfo deviceInfo)
            {
                await StartStatusAsync(deviceInfo);
            }
        }

        private async Task DeactivateAsync()
        {
            if (activeControl == null)
            {
                return;
            }
            LoggingHelper.Log(logger, $"{activeInfo.Name} is no longer the active headset", ClassName);
            // Must run while activeInfo is still set, since StopStatus casts it to reach the
            // monitored device.
            StopStatus();
            await callManager.ResetHeadsetAsync();
            callManager.UseNativeBt = false;
            activeControl.CallControlEvent -= OnCallControlEvent;
            activeControl.Dispose();
            activeControl = null;
            activeInfo = null;
        }

        private void RegisterWithZoom(AudioDeviceInfo info)
        {
            // Counts every attempt, at activation and on each Guid change of the active entry; the
            // result is false when there is no softphone.
            info.RegistrationAttempts++;
            info.RegisteredSuccessfully = Softphone?.RegisterAudioDevice(info.DeviceFriendlyName, info.Guid, info.VidToString, info.PidToString) ?? false;
            LoggingHelper.Log(logger, $"{info.Name} registered: {info.RegisteredSuccessfully} (attempt {info.RegistrationAttempts})", ClassName);
        }

        /// <summary>
        /// Passes what the active headset (or its Windows call) reports to the call manager.
        /// </summary>
        private void OnCallControlEvent(object sender, CallControlEventArg args)
        {
            // Events from a control that has since been replaced or disposed are dropped.
            if (sender != activeControl)
            {
                return;
            }
            switch (args.EventType)
            {
                case CallControlEvent.OngoingCalls:
                    callManager.FromHeadsetOngoingCallsUpdate((OngoingCallsEventArgs)args.Value);
                    break;
                case CallControlEvent.AnswerRequested:
                    callManager.VoipPhoneCall_AnswerRequested((CallAnswerEventArgs)args.Value);
                    break;
                case CallControlEvent.EndRequested:
                    callManager.VoipPhoneCall_EndRequested((CallStateChangeEventArgs)args.Value);
                    break;
                case CallControlEvent.RejectRequested:
                    callManager.VoipPhoneCall_RejectRequested((CallRejectEventArgs)args.Value);
                    break;
                case CallControlEvent.HoldRequested:
                    callManager.VoipPhoneCall_HoldRequested((CallStateChangeEventArgs)args.Value);
                    break;
                case CallControlEvent.ResumeRequested:
                    callManager.VoipPhoneCall_ResumeRequested((CallStateChangeEventArgs)args.Value);
                    break;
                case CallControlEvent.Mute:
                    // Mute and Hold read the state from the sending control's device state, not
                    // from args; Ringer carries a bool.
                    callManager.FromHeadsetMuteUpdate(((IProprietaryCallControl)sender).deviceState.MuteState);
                    break;
                case CallControlEvent.Hold:
                    callManager.FromHeadsetHoldUpdate(((IProprietaryCallControl)sender).deviceState.HoldState);
                    break;
                case CallControlEvent.Ringer:
                    callManager.FromHeadsetRingUpdate((bool)args.Value);
                    break;
                case CallControlEvent.Swap:
                    callManager.FromHeadsetSwapRequestUpdate();
                    break;
            }
        }
        #endregion

        #region Status for Zoom
        /// <summary>
        /// Zoom is notified once with the initial status. The property monitor then writes changes
        /// into that status, and OnStatusChanged forwards them.
        /// </summary>
        private async Task StartStatusAsync(DeviceInfo info)
        {
            dongleOfHeadset.TryGetValue(info, out IDevice dongle);
            status = new ZoomBTDeviceStatus(info.Id, logger)
            {
                DeviceName = info.Name,
                DongleName = dongle?.Name,
                DeviceGUID = info.GuidToString,
                HeadsetProductID = info.PidToString,
                DongleProductID = dongle != null ? string.Format("0x{0:X4}", dongle.ProductId) : null,
                IsInRange = true
            };
            // The connection state is true only when a dongle is mapped to this headset.
            status.UpdateConnectionState(dongle != null);
            status.StatusChanged += OnStatusChanged;
            Softphone?.ApiWrapper.NotifyBluetoothDeviceStatus(status);

            propertyMonitor = new DevicePropertyMonitor(logger);
            propertyMonitor.SetPropertyFactory(deviceNotifier.GetPropertyFactory());
            await propertyMonitor.StartMonitoringAsync(info.Device, status, dongle);
        }

        /// <summary>
        /// Stops monitoring, clears the headset data and unsubscribes; the status object is then
        /// dropped without being disposed.
        /// </summary>
        private void StopStatus()
        {
            if (status == null)
            {
                return;
            }
            propertyMonitor.StopMonitoring(((DeviceInfo)activeInfo).Device);
            status.ClearHeadsetData();
            status.StatusChanged -= OnStatusChanged;
            status = null;
            propertyMonitor = null;
        }

        private void OnStatusChanged(object sender, ZoomBTDeviceStatusChangedEventArgs args)
        {
            LoggingHelper.Log(logger, $"{args.PropertyName} = {args.NewValue}", ClassName);
            // Each property change sends the whole current status, not just the changed property.
            Softphone?.ApiWrapper.NotifyBluetoothDeviceStatus(args.CurrentStatus);
        }
        #endregion
    }
}
