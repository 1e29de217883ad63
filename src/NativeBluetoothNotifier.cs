/*
 * Starts Bluetooth Classic and Bluetooth LE device discovery and passes each added or removed
 * device to delegates supplied by the caller. Start stores the two delegates, subscribes to each
 * hub's add and remove events, and then starts each hub on its own background task without
 * awaiting it. Added devices reach the caller with their id, name, vendor and product ids, and a
 * flag that is false for Classic and true for LE. Removals from both hubs go through one shared
 * handler. Exceptions from the hubs or the delegates are logged and not rethrown.
 */
using System;
using System.Threading.Tasks;
using GNAudio.DeviceApis.Bluetooth;
using GNAudio.DeviceApis.Bluetooth.Classic.Discovery.Uwp;
using GNAudio.DeviceApis.Bluetooth.Le.Discovery.Uwp;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    public class NativeBluetoothNotifier : INativeBluetoothNotifier
    {
        private const string ClassName = nameof(NativeBluetoothNotifier);

        /// <summary>
        /// These are set in Start before either hub is created, so every hub event sees the
        /// delegates passed to that call.
        /// </summary>
        private Action<IBluetoothDevice, GNAudio.DeviceApis.DeviceAbstractions.IDeviceId, string, int, int, bool> deviceAddedAction = null;
        private Action<GNAudio.DeviceApis.DeviceAbstractions.IDeviceId> deviceRemovedAction = null;

        private ILogger logger;
        /// <summary>
        /// The tasks are kept only so that fault continuations can be attached. Start does not wait
        /// for them, so it returns before discovery is running.
        /// </summary>
        private Task classicHubTask;
        private Task leHubTask;

        public NativeBluetoothNotifier(ILogger logger)
        {
            this.logger = logger;
        }

        public void Start(
            System.Action<IBluetoothDevice,
            GNAudio.DeviceApis.DeviceAbstractions.IDeviceId, string, int, int, bool> deviceAddedDelegate,
            System.Action<GNAudio.DeviceApis.DeviceAbstractions.IDeviceId> deviceRemovedDelegate)
        {
            LoggingHelper.Log(logger, "", ClassName, nameof(Start));
            try
            {
                // The delegates are stored before the hubs exist because a hub may raise
                // DeviceAdded as soon as StartAsync runs.
                deviceAddedAction = deviceAddedDelegate;
                deviceRemovedAction = deviceRemovedDelegate;

                // Classic BT device hub
                var classicHub = new BluetoothClassicDeviceHub();
                classicHub.DeviceAdded += (sender, e) => OnClassicBtDeviceAdded(e.Device);
                classicHub.DeviceRemoved += (sender, e) => OnBtDeviceRemoved(e.Device.Id);

                // Start BT Classic discovery
                classicHubTask = Task.Run(async () =>
                {
                    // This catch handles StartAsync errors, so the task then completes normally
                    // and the fault continuation below does not run for them.
                    try
                    {
                        await classicHub.StartAsync();
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.Log(logger, $"Classic hub error: {ex.Message}", ClassName, nameof(Start));
                    }
                });

                // LE BT device hub
                var leHub = new BluetoothLeDeviceHub();
                leHub.DeviceAdded += (sender, e) => OnLeBtDeviceAdded(e.Device);
                leHub.DeviceRemoved += (sender, e) => OnBtDeviceRemoved(e.Device.Id);

                // Start BT LE discovery
                leHubTask = Task.Run(async () =>
                {
                    try
                    {
                        await leHub.StartAsync();
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.Log(logger, $"LE hub error: {ex.Message}", ClassName, nameof(Start));
                    }
                });
                // OnlyOnFaulted already limits this continuation to faulted tasks. It logs the
                // inner exception of the AggregateException, and the null-conditional operators
                // give empty text when there is none.
                classicHubTask.ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        LoggingHelper.Log(logger, $"Classic hub task faulted: {t.Exception?.InnerException?.Message}", ClassName, nameof(Start));
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);

                leHubTask.ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        LoggingHelper.Log(logger, $"LE hub task faulted: {t.Exception?.InnerException?.Message}", ClassName, nameof(Start));
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);

                // This is logged once both tasks are scheduled, not once discovery succeeds. The
                // outer catch sees only errors from this synchronous setup.
                LoggingHelper.Log(logger, "Native Bluetooth Notifier started successfully.", ClassName, nameof(Start));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, $"Exception: {ex.Message}", ClassName, nameof(Start));
            }
        }

        protected void OnClassicBtDeviceAdded(GNAudio.DeviceApis.Bluetooth.Classic.BluetoothDevice device)
        {
            LoggingHelper.Log(logger, $"deviceName = {device?.Name ?? "<null>"}, " + $"device.Id={device.Id.ToString() ?? "<null>"}", ClassName, nameof(OnClassicBtDeviceAdded));
            try
            {
                // The false flag marks a Classic device. Any exception here, including one from
                // reading the id values, is logged, and the device is not forwarded.
                deviceAddedAction(device, device.Id, device.Name, device.VendorId.Value, device.ProductId.Value, false);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, $"Exception: msg = {ex.Message}", ClassName, nameof(OnClassicBtDeviceAdded));
            }
        }

        protected void OnLeBtDeviceAdded(GNAudio.DeviceApis.Bluetooth.Le.BluetoothLeDevice device)
        {
            LoggingHelper.Log(logger, $"deviceName = {device?.Name ?? "<null>"}, " + $"device.Id={device.Id.ToString() ?? "<null>"}", ClassName, nameof(OnLeBtDeviceAdded));
            try
            {
                // The true flag marks an LE device. Apart from this flag, it is handled the same
                // way as the Classic path.
                deviceAddedAction(device, device.Id, device.Name, device.VendorId.Value, device.ProductId.Value, true);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, $"Exception: msg = {ex.Message}", ClassName, nameof(OnLeBtDeviceAdded));
            }
        }

        /// <summary>
        /// Both hubs use this handler, so the caller gets only the id and cannot tell which
        /// transport the device was removed from.
        /// </summary>
        protected void OnBtDeviceRemoved(GNAudio.DeviceApis.DeviceAbstractions.IDeviceId deviceId)
        {
            LoggingHelper.Log(logger, $"deviceId={deviceId.ToString() ?? "<null>"}", ClassName, nameof(OnBtDeviceRemoved));
            try
            {
                // An exception thrown by the caller's delegate is logged here and does not reach
                // the hub's event dispatch.
                deviceRemovedAction(deviceId);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, $"Exception: msg = {ex.Message}", ClassName, nameof(OnBtDeviceRemoved));
            }
        }
    }
}
