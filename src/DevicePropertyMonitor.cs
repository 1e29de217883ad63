using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Collections.Concurrent;
using Jabra.NET.Sdk.Core.Types;
using Jabra.NET.Sdk.Properties;
using ZoomIntegration_Part.JabraSDKInterfaceImplementation;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Monitors device properties using Jabra SDK's IPropertyFactory interface
    /// Automatically discovers available properties and subscribes to changes
    /// </summary>
    internal class DevicePropertyMonitor
    {
        private ILogger logger;

        // Constants for better maintainability
        private const string ClassName = "DevicePropertyMonitor";

        private IPropertyFactory propertyFactory;

        // Property names (these will be validated against what's actually available)
        private const string BATTERY_LEVEL_PROPERTY = "batteryLevel"; // battery level is based on mV level
        private const string BATTERY_LOW_PROPERTY = "isBatteryLow";
        private const string BLUETOOTH_LINK_QUALITY_PROPERTY = "bluetoothLinkQuality";
        private const string SOUND_LINK_ONLINE_PROPERTY = "soundLinkOnline";

        // Store subscriptions for proper disposal
        private readonly ConcurrentDictionary<string, List<System.IDisposable>> deviceSubscriptions = new ConcurrentDictionary<string, List<System.IDisposable>>();

        public DevicePropertyMonitor(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Sets the property factory for creating device properties
        /// </summary>
        public void SetPropertyFactory(IPropertyFactory factory)
        {
            // A null factory is rejected here, so the null check in StartMonitoringAsync only
            // catches a factory that was never set.
            propertyFactory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Starts monitoring all available device properties for the specified device
        /// </summary>
        /// <param name="device">The Jabra device to monitor</param>
        /// <param name="status">Status object to update when properties change</param>
        /// <param name="dongleDevice">Optional dongle device for RF quality monitoring</param>
        public async Task StartMonitoringAsync(IDevice device, ZoomBTDeviceStatus status, IDevice dongleDevice = null)
        {
            if (device == null || status == null)
            {
                // The exception names whichever argument is null, checking device first when both
                // are.
                throw new ArgumentNullException(device == null ? nameof(device) : nameof(status));
            }

            if (propertyFactory == null)
            {
                // SetPropertyFactory must run before any start. The factory is read here and again
                // in the RF step.
                throw new InvalidOperationException("PropertyFactory must be set before calling StartMonitoringAsync. Call SetPropertyFactory first.");
            }

            var deviceId = GetDeviceIdentifier(device);
            LoggingHelper.Log(logger, $"Starting monitoring for device: {device.Name} (ID: {deviceId})", ClassName, nameof(StartMonitoringAsync));

            // All failures are logged rather than thrown, so callers cannot tell from the returned
            // task whether monitoring started.
            try
            {
                // Get all available properties
                var availableProperties = propertyFactory.PropertyNames;
                
                // Define desired properties (battery only for headsets)
                var desiredProperties = new List<string>();
                
                // Battery properties only for headsets
                if (device.IsDongle() == false)
                {
                    desiredProperties.Add(BATTERY_LEVEL_PROPERTY);
                    desiredProperties.Add(BATTERY_LOW_PROPERTY);
                }
                
                // Find intersection with available properties
                var propertiesToMonitor = desiredProperties.Where(prop => 
                    availableProperties.Any(name => 
                        string.Equals(name, prop, StringComparison.OrdinalIgnoreCase))).ToArray();

                // A dongle gets no desired properties and skips this block. RF monitoring below
                // still runs for it, because that step only depends on dongleDevice.
                if (propertiesToMonitor.Any())
                {
                    // Create property map for monitoring
                    var propertyMap = await propertyFactory.CreateProperties(device, propertiesToMonitor);
                    
                    // Read initial values
                    await ReadInitialPropertyValuesAsync(device, propertyMap, status);

                    // Subscribe to property changes
                    await SubscribeToPropertyChangesAsync(device, propertyMap, status, deviceId);

                    LoggingHelper.Log(logger, $"Successfully started monitoring {propertyMap.Count} properties for {device.Name}", 
                        ClassName, nameof(StartMonitoringAsync));    
                }
                else
                {
                    LoggingHelper.Log(logger, $"No monitorable properties found for device {device.Name}", 
                        ClassName, nameof(StartMonitoringAsync));
                }
                
                // For headsets, also monitor RF quality via the dongle's bluetoothLinkQuality property
                // and sound link status via the headset's soundLinkOnline property
                if (DeviceHelper.SupportsRfQualityMonitoring(dongleDevice))
                {
                    await StartRfQualityMonitoringAsync(device, dongleDevice, status, deviceId);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, $"Error starting monitoring for device {device.Name}: {ex.Message}", 
                    ClassName, nameof(StartMonitoringAsync));
            }
        }

        /// <summary>
        /// Stops monitoring the specified device and disposes all of its subscriptions
        /// </summary>
        /// <param name="device">The Jabra device to stop monitoring</param>
        public void StopMonitoring(IDevice device)
        {
            if (device == null)
            {
                LoggingHelper.Log(logger, "Device is null", ClassName, nameof(StopMonitoring));
                return;
            }

            var deviceId = GetDeviceIdentifier(device);
            LoggingHelper.Log(logger, $"Stopping monitoring for device: {device.Name} (ID: {deviceId})", ClassName, nameof(StopMonitoring));

            try
            {
                // Removing the entry before disposing means a second StopMonitoring for the same
                // device finds nothing and only logs. A later StartMonitoringAsync then begins
                // with a fresh list.
                if (deviceSubscriptions.TryRemove(deviceId, out var subscriptions))
                {
                    int disposedCount = 0;
                    foreach (var subscription in subscriptions)
                    {
                        // Each dispose is guarded on its own so one failing subscription does not
                        // leave the rest active. The count includes null entries, since ?. skips
                        // them without throwing.
                        try
                        {
                            subscription?.Dispose();
                            disposedCount++;
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper.Log(logger, $"Error disposing subscription: {ex.Message}", 
                                ClassName, nameof(StopMonitoring));
                        }
                    }

                    LoggingHelper.Log(logger, $"Successfully stopped monitoring and disposed {disposedCount} subscriptions for {device.Name}", 
                        ClassName, nameof(StopMonitoring));
                }
                else
                {
                    LoggingHelper.Log(logger, $"No active subscriptions found for device {device.Name} (ID: {deviceId})", 
                        ClassName, nameof(StopMonitoring));
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, $"Error stopping monitoring for device {device.Name}: {ex.Message}", 
                    ClassName, nameof(StopMonitoring));
            }
        }

        /// <summary>
        /// Starts RF quality monitoring by observing bluetoothLinkQuality from the dongle
        /// and soundLinkOnline from the headset. When sound link comes online, refreshes 
        /// the RF quality subscription to ensure accurate readings.
        /// </summary>
        private async Task StartRfQualityMonitoringAsync(IDevice headsetDevice, IDevice dongleDevice, 
            ZoomBTDeviceStatus status, string deviceId)
        {
            try
            {                
                LoggingHelper.Log(logger, $"Starting RF quality monitoring for {headsetDevice.Name} via {dongleDevice.Name}", 
                    ClassName, nameof(StartRfQualityMonitoringAsync));

                // Create property map for bluetoothLinkQuality from the DONGLE
                // CreateProperties takes an array of names, so a single name is wrapped in one.
                var dongleProperties = await propertyFactory.CreateProperties(dongleDevice, new[] { BLUETOOTH_LINK_QUALITY_PROPERTY });

                // Subscribe to bluetoothLinkQuality changes from the dongle
                LoggingHelper.Log(logger, $"Observing bluetooth link quality on {dongleDevice.Name}", 
                    ClassName, nameof(StartRfQualityMonitoringAsync));

                // Initial subscription to RF quality
                var rfQualityWatcher = dongleProperties[BLUETOOTH_LINK_QUALITY_PROPERTY].Watch;
                // Only this first subscription prints telemetry after each update. A subscription
                // recreated on sound link online updates status without printing.
                var rfQualityDisposable = rfQualityWatcher.Subscribe(
                    value =>
                    {
                        LoggingHelper.Log(logger, $"[RFQualityChange] {dongleDevice.Name}: Received {BLUETOOTH_LINK_QUALITY_PROPERTY}: {value}");
                        UpdateStatusFromProperty(BLUETOOTH_LINK_QUALITY_PROPERTY, value, status, headsetDevice);
                        status.PrintTelemetryData();
                    },
                    ex => LoggingHelper.Log(logger, $"[RFQualityError] Error observing bluetoothLinkQuality on {dongleDevice.Name}: {ex.Message}")
                );

                // Store subscription for cleanup - manually add to existing list
                var subscriptions = deviceSubscriptions.GetOrAdd(deviceId, _ => new List<System.IDisposable>());
                // The RF subscription is stored before the sound link property is created. If that
                // later step throws, StopMonitoring can still dispose it.
                subscriptions.Add(rfQualityDisposable);

                // Create property map for soundLinkOnline from the HEADSET
                // The sound link property comes from the headset, while link quality comes from
                // the dongle.
                var headsetProperties = await propertyFactory.CreateProperties(headsetDevice, new[] { SOUND_LINK_ONLINE_PROPERTY });

                // Track sound link subscription separately (no recreation needed)
                var soundLinkWatcher = headsetProperties[SOUND_LINK_ONLINE_PROPERTY].Watch;
                var originalSoundLinkDisposable = soundLinkWatcher.Subscribe(
                    value =>
                    {
                        LoggingHelper.Log(logger, $"[SoundLinkChange] {headsetDevice.Name}: Received {SOUND_LINK_ONLINE_PROPERTY}: {value}");

                        // Check if soundLinkOnline indicates sound link is available
                        if (value.ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            LoggingHelper.Log(logger, 
                                $"[SoundLinkChange] {headsetDevice.Name}: Sound link is online - refreshing BT Link Quality subscription on {dongleDevice.Name}");

                            // Recreate subscription to get fresh RF quality reading from dongle
                            // Dispose old subscription
                            var previousRfQualityDisposable = rfQualityDisposable;
                            // Dispose the current RF subscription before resubscribing so two
                            // callbacks from the dongle never update the same status at once.
                            // Because the lambda captures the rfQualityDisposable variable itself,
                            // each later refresh disposes whichever subscription the last refresh
                            // created, not only the first one.
                            rfQualityDisposable?.Dispose();
                            
                            // Recreate subscription to bluetoothLinkQuality from dongle
                            rfQualityDisposable = rfQualityWatcher.Subscribe(
                                rfValue =>
                                {
                                    LoggingHelper.Log(logger, $"[RFQualityChange] {dongleDevice.Name}: Received {BLUETOOTH_LINK_QUALITY_PROPERTY}: {rfValue}");
                                    UpdateStatusFromProperty(BLUETOOTH_LINK_QUALITY_PROPERTY, rfValue, status, headsetDevice);
                                },
                                ex => LoggingHelper.Log(logger, $"[RFQualityError] Error observing bluetoothLinkQuality on {dongleDevice.Name}: {ex.Message}")
                            );

                            // Update stored subscription
                            var currentSubscriptions = deviceSubscriptions.GetOrAdd(deviceId, _ => new List<System.IDisposable>());
                            // Swap the old handle for the new one in the device list so
                            // StopMonitoring disposes the live RF subscription. Otherwise it would
                            // dispose one that is already gone.
                            currentSubscriptions.Remove(previousRfQualityDisposable);
                            currentSubscriptions.Add(rfQualityDisposable);
                        }
                    },
                    ex => LoggingHelper.Log(logger, $"[SoundLinkError]Error observing soundLinkOnline on {headsetDevice.Name}: {ex.Message}")
                );

                // This shares the list instance fetched for the RF subscription, so both watches
                // for the headset are released together by StopMonitoring.
                subscriptions.Add(originalSoundLinkDisposable);
                LoggingHelper.Log(logger, $"Successfully started RF quality monitoring for {headsetDevice.Name}", 
                    ClassName, nameof(StartRfQualityMonitoringAsync));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, $"Error starting RF quality monitoring: {ex.Message}", 
                    ClassName, nameof(StartRfQualityMonitoringAsync));
            }
        }

        /// <summary>
        /// Reads initial values from all monitored properties
        /// </summary>
        private async Task ReadInitialPropertyValuesAsync(IDevice device, IPropertyMap propertyMap, ZoomBTDeviceStatus status)
        {
            foreach (var kvp in propertyMap)
            {
                string propertyName = kvp.Key;
                
                try
                {
                    // The initial values are read before subscribing, so status has a value even
                    // if the device never raises a change. Each property is read under its own
                    // try, so one failure does not skip the others.
                    var initialValue = await kvp.Value.Get();
                    UpdateStatusFromProperty(propertyName, initialValue, status, device);

                    LoggingHelper.Log(logger, $"Initial {propertyName}: {initialValue}", ClassName, nameof(ReadInitialPropertyValuesAsync));
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log(logger, $"Unable to read {propertyName}: {ex.Message}", 
                        ClassName, nameof(ReadInitialPropertyValuesAsync));
                }
            }
        }

        /// <summary>
        /// Subscribes to changes for all monitored properties
        /// </summary>
        private async Task SubscribeToPropertyChangesAsync(IDevice device, IPropertyMap propertyMap, ZoomBTDeviceStatus status, string deviceId)
        {
            // Initialize subscription list for this device
            var deviceSubscriptionList = deviceSubscriptions.GetOrAdd(deviceId, _ => new List<System.IDisposable>());

            // Each property is subscribed independently; a throw on one is logged and the loop
            // continues. Only the successful subscriptions are stored.
            foreach (var kvp in propertyMap)
            {
                string propertyName = kvp.Key;
                var property = kvp.Value;

                try
                {
                    // Subscribe to property changes
                    var subscription = property.Watch
                        .Subscribe(
                            (PropertyValue newValue) =>
                            {
                                // Log property change
                                LoggingHelper.Log(logger, $"[PropertyChange] {device.Name} - {propertyName}: {newValue}");

                                // Update status
                                UpdateStatusFromProperty(propertyName, newValue, status, device);
                            },

                            (Exception ex) =>
                            {
                                LoggingHelper.Log(logger, $"[PropertyError] {device.Name} - {propertyName}: {ex.Message}");
                            }
                        );
                    
                    // Store subscription for cleanup
                    deviceSubscriptionList.Add(subscription);
                    
                    LoggingHelper.Log(logger, $"Subscribed to property changes: {propertyName}", 
                        ClassName, nameof(SubscribeToPropertyChangesAsync));
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log(logger, $"Unable to subscribe to {propertyName}: {ex.Message}", 
                        ClassName, nameof(SubscribeToPropertyChangesAsync));
                }
            }

            // The stored count covers every subscription in this device's list, including ones
            // added earlier for the same device. It can therefore differ from propertyMap.Count.
            LoggingHelper.Log(logger, $"Successfully subscribed to {propertyMap.Count} property changes and stored {deviceSubscriptionList.Count} subscriptions for {device.Name}", 
                ClassName, nameof(SubscribeToPropertyChangesAsync));
        }

        /// <summary>
        /// Updates the status object based on property changes
        /// </summary>
        private void UpdateStatusFromProperty(string propertyName, PropertyValue propertyValue, ZoomBTDeviceStatus status, IDevice device)
        {
            try
            {
                // The name is lowered once and compared to each lowered constant, so a map key
                // that differs only in case still reaches the right branch.
                string nameLower = propertyName.ToLowerInvariant();
                
                // Handle specific properties
                if (nameLower == BATTERY_LEVEL_PROPERTY.ToLowerInvariant())
                {
                    // Battery level - based on mV level
                    if (propertyValue is IntegerPropertyValue intValue)
                    {
                        // The raw integer is assigned without scaling. Per the constant's comment,
                        // it reflects a mV-based level.
                        status.BatteryLevel = intValue.Value;
                    }
                    else
                    {
                        // A value of the wrong type leaves the previous BatteryLevel in place and
                        // only logs.
                        LoggingHelper.Log(logger, $"Warning: unexpected property value type for {BATTERY_LEVEL_PROPERTY}: {propertyValue?.GetType().Name ?? "null"}", ClassName, nameof(UpdateStatusFromProperty));
                    }
                }
                else if (nameLower == BATTERY_LOW_PROPERTY.ToLowerInvariant())
                {
                    // Battery low (based on threshold)
                    if (propertyValue is BooleanPropertyValue boolValue)
                    {
                        status.IsBatteryLow = boolValue.Value;
                    }
                    else
                    {
                        LoggingHelper.Log(logger, $"Warning: unexpected property value type for {BATTERY_LOW_PROPERTY}: {propertyValue?.GetType().Name ?? "null"}", ClassName, nameof(UpdateStatusFromProperty));
                    }
                }
                else if (nameLower == BLUETOOTH_LINK_QUALITY_PROPERTY.ToLowerInvariant())
                {
                    // bluetoothLinkQuality - on dongle, we update RF quality in status
                    status.RFQuality = ParseBluetoothQuality(propertyValue);
                }
                else
                {
                    // soundLinkOnline reaches this branch only if passed in, because its
                    // subscription handles the value itself and never calls this method.
                    LoggingHelper.Log(logger, $"Unhandled property: {propertyName}", ClassName, nameof(UpdateStatusFromProperty));
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger, $"Error updating status for {propertyName}: {ex.Message}", ClassName, nameof(UpdateStatusFromProperty));
            }
        }


        /// <summary>
        /// Parses Bluetooth link quality values to enum
        /// </summary>
        private BlueToothRFQuality ParseBluetoothQuality(PropertyValue propertyValue)
        {
            if (propertyValue == null)
            {
                LoggingHelper.Log(logger, "Unexpected RF quality value: NULL, defaulting to Off", ClassName, nameof(ParseBluetoothQuality));
                return BlueToothRFQuality.Off;
            }

            if (propertyValue is StringPropertyValue stringVal)
            {
                // A null string value falls through to the default case and maps to Off.
                string qualityValue = stringVal.Value?.ToLowerInvariant();
                // "high" maps to Good and "low" to Bad, ignoring case. Anything else, including an
                // empty string, maps to Off.
                switch (qualityValue)
                {
                    case "high":
                        return BlueToothRFQuality.Good;
                    case "low":
                        return BlueToothRFQuality.Bad;
                    case "off":
                        return BlueToothRFQuality.Off; // Can't really tell whether the headset radio received is turned off/is out of reach
                    default:
                        LoggingHelper.Log(logger, $"Unexpected RF quality value: '{qualityValue}', defaulting to Off", ClassName, nameof(ParseBluetoothQuality));
                        return BlueToothRFQuality.Off;
                }
            }

            LoggingHelper.Log(logger, $"Unexpected RF quality value type: {propertyValue.GetType().Name}, defaulting to Off", ClassName, nameof(ParseBluetoothQuality));
            return BlueToothRFQuality.Off;
        }

        /// <summary>
        /// Gets a consistent device identifier
        /// </summary>
        private string GetDeviceIdentifier(IDevice device)
        {
            // The key prefers Id, then SerialNumber. Devices with neither share the key
            // "UnknownDevice", so their subscriptions land in one list and are stopped together.
            return device.Id?.ToString() ?? device.SerialNumber ?? "UnknownDevice";
        }

        /// <summary>
        /// Debug method to log all available properties
        /// </summary>
        private async void ReadAndPrintDeviceAllProperties(IDevice device, IPropertyFactory jabraSdkPropsFactory)
        {
            // Sorting a copy leaves the factory's own name collection unchanged.
            var propertyList = jabraSdkPropsFactory.PropertyNames.ToList();
            // The sort ignores case so names differing only in case sit together in the log.
            propertyList.Sort(StringComparer.OrdinalIgnoreCase);

            LoggingHelper.Log(logger, $"Properties read from '{device.Name}':", ClassName, nameof(ReadAndPrintDeviceAllProperties));

            foreach (var propName in propertyList)
            {
                try
                {
                    LoggingHelper.Log(logger, $"  * {propName}");
                }
                catch (Exception exception)
                {
                    LoggingHelper.Log(logger, $"  * {propName}: Unable to retrieve - {exception.Message}");
                }
            }
        }

        internal void printStaticDeviceInfo(IDevice device)
        {
            LoggingHelper.Log(logger, $"> Device attached/detected: {device.Name}");
            LoggingHelper.Log(logger, $"   Device ID   : {device.Id}");
            LoggingHelper.Log(logger, $"   Serial#     : {device.SerialNumber}");
            // X4 pads to four hex digits, for example 42 logs as 0x002A.
            LoggingHelper.Log(logger, $"   Product ID  : 0x{device.ProductId:X4}");
            LoggingHelper.Log(logger, $"   DeviceType  : {device.Type}");
            LoggingHelper.Log(logger, $"   IsConnected : {device.IsConnected}");
        }
    }
}
