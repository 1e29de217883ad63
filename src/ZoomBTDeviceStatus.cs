/*
 * Holds the latest telemetry and identity strings for one Bluetooth headset and its dongle, and
 * notifies listeners through StatusChanged whenever a value actually changes. All mutable
 * telemetry fields are read and written under one private lock. Each property setter compares,
 * stores, stamps LastUpdated in UTC and raises the event while still holding that lock, so
 * handlers run synchronously on the writer's thread. The two Clear methods reset groups of fields
 * at once, CreateSnapshot copies the values into a detached instance, and the validation and print
 * helpers read the same fields under the lock and write through LoggingHelper.
 */
using System;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Represents the current status and telemetry data of a Bluetooth device.
    /// Raises an event when any property changes.
    /// </summary>
    public class ZoomBTDeviceStatus
    {
        #region reference
        /// <summary>
        /// Fixed at construction, passed unchanged into every snapshot, and exposed read-only
        /// through PrimaryDeviceId.
        /// </summary>
        private readonly string _primaryDeviceId;
        /// <summary>
        /// Shared by reference with snapshots and handed to LoggingHelper for the validation, clear
        /// and print messages.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Class tag given to LoggingHelper by ValidateStringLengths and ClearHeadsetData; the
        /// print methods log without it.
        /// </summary>
        private const string ClassName = "ZoomBTDeviceStatus";

        /// <summary>
        /// LastUpdated -  Timestamp of the last status update
        /// </summary>
        public DateTime LastUpdated { get; private set; }

        /// <summary>
        /// Eve StatusChanged  -  Event raised when any property is updated
        /// </summary>
        public event EventHandler<ZoomBTDeviceStatusChangedEventArgs> StatusChanged;
        #endregion
        #region telemetry

        /// <summary>
        /// Starts at 0 and is reset to 0 by ClearHeadsetData; no range is enforced, so the setter
        /// accepts any int, and the print methods append a percent sign.
        /// </summary>
        private int _batteryLevel;
        private bool _isBatteryLow;
        /// <summary>
        /// Starts at BlueToothRFQuality.Off from the constructor and is forced back to Off by both
        /// Clear methods.
        /// </summary>
        private BlueToothRFQuality _rfQuality;
        private bool _isInRange;   // primary device status state

        /// <summary>
        /// Written by the IsConnectedByDongle setter and by UpdateConnectionState, and forced to
        /// false by both Clear methods.
        /// </summary>
        private bool _isConnectedByDongle;  //maintain proper connecting state
        /// <summary>
        /// The DeviceName setter writes only this field, so assigning null to DeviceName makes the
        /// getter report the dongle name afterwards.
        /// </summary>
        private string _deviceName;
        private string _dongleName;
        private string _deviceGUID;
        private string _deviceModelName;
        private string _dongleFWVersion;
        private string _headsetFWVersion;
        private string _dongleProductID;
        private string _headsetProductID;

        /// <summary>
        /// Single lock for all telemetry fields; C# lock is reentrant on the same thread, which
        /// lets the print methods call the locking getters while already holding it and lets event
        /// handlers read properties back during a notification.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Battery level percentage
        /// </summary>
        public int BatteryLevel
        {
            get
            {
                lock (_lock)
                {
                    return _batteryLevel;
                }
            }
            set
            {
                lock (_lock)
                {
                    // Only a real change updates LastUpdated and raises StatusChanged: setting 80
                    // when the level is already 80 does nothing, while going from 80 to 75 stamps
                    // the time and sends ("BatteryLevel", "75").
                    if (_batteryLevel != value)
                    {
                        _batteryLevel = value;
                        LastUpdated = DateTime.UtcNow;
                        // The event is raised inside the lock, so handlers run on this thread
                        // before the setter returns, and other threads wait on _lock until they
                        // finish.
                        OnStatusChanged(nameof(BatteryLevel), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Indicates if battery level is low
        /// </summary>
        public bool IsBatteryLow
        {
            get
            {
                lock (_lock)
                {
                    return _isBatteryLow;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_isBatteryLow != value)
                    {
                        _isBatteryLow = value;
                        LastUpdated = DateTime.UtcNow;
                        OnStatusChanged(nameof(IsBatteryLow), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Is headset connected by dongle
        /// </summary>
        public bool IsConnectedByDongle
        {
            get
            {
                lock (_lock)
                {
                    return _isConnectedByDongle;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_isConnectedByDongle != value)
                    {
                        _isConnectedByDongle = value;
                        LastUpdated = DateTime.UtcNow;
                        // Same state change as UpdateConnectionState, except that this path also
                        // stamps LastUpdated.
                        OnStatusChanged(nameof(IsConnectedByDongle), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Radio Frequency quality indicator
        /// </summary>
        public BlueToothRFQuality RFQuality
        {
            get
            {
                lock (_lock)
                {
                    return _rfQuality;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_rfQuality != value)
                    {
                        _rfQuality = value;
                        LastUpdated = DateTime.UtcNow;
                        // Enum values reach subscribers in their ToString form, for example "Off".
                        OnStatusChanged(nameof(RFQuality), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Indicates if device is in range
        /// </summary>
        public bool IsInRange
        {
            get
            {
                lock (_lock)
                {
                    return _isInRange;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_isInRange != value)
                    {
                        _isInRange = value;
                        LastUpdated = DateTime.UtcNow;
                        OnStatusChanged(nameof(IsInRange), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Device friendly name. Falls back to the dongle name when no headset name is set
        /// </summary>
        public string DeviceName
        {
            get
            {
                lock (_lock)
                {
                    // The headset name wins, and the dongle name is used only when the headset
                    // name is null. An empty headset name does not fall back.
                    return _deviceName ?? _dongleName;
                }
            }
            set
            {
                lock (_lock)
                {
                    // String comparison here is by value, so assigning an equal but separate
                    // string raises nothing; null and empty differ, so switching between them does
                    // raise an event.
                    if (_deviceName != value)
                    {
                        _deviceName = value;
                        LastUpdated = DateTime.UtcNow;
                        // The event reports the raw value assigned, so setting null sends "<null>"
                        // even though the getter then returns the dongle name.
                        OnStatusChanged(nameof(DeviceName), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Dongle name
        /// </summary>
        public string DongleName
        {
            get
            {
                lock (_lock)
                {
                    return _dongleName;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_dongleName != value)
                    {
                        _dongleName = value;
                        LastUpdated = DateTime.UtcNow;
                        // Changing the dongle name raises only a DongleName event, even when the
                        // headset name is null and this therefore changes what DeviceName returns.
                        OnStatusChanged(nameof(DongleName), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Device unique identifier
        /// </summary>
        public string DeviceGUID
        {
            get
            {
                lock (_lock)
                {
                    return _deviceGUID;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_deviceGUID != value)
                    {
                        _deviceGUID = value;
                        LastUpdated = DateTime.UtcNow;
                        OnStatusChanged(nameof(DeviceGUID), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Device model name
        /// </summary>
        public string DeviceModelName
        {
            get
            {
                lock (_lock)
                {
                    return _deviceModelName;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_deviceModelName != value)
                    {
                        _deviceModelName = value;
                        LastUpdated = DateTime.UtcNow;
                        OnStatusChanged(nameof(DeviceModelName), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Dongle firmware version
        /// </summary>
        public string DongleFWVersion
        {
            get
            {
                lock (_lock)
                {
                    return _dongleFWVersion;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_dongleFWVersion != value)
                    {
                        _dongleFWVersion = value;
                        LastUpdated = DateTime.UtcNow;
                        OnStatusChanged(nameof(DongleFWVersion), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Headset firmware version
        /// </summary>
        public string HeadsetFWVersion
        {
            get
            {
                lock (_lock)
                {
                    return _headsetFWVersion;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_headsetFWVersion != value)
                    {
                        _headsetFWVersion = value;
                        LastUpdated = DateTime.UtcNow;
                        OnStatusChanged(nameof(HeadsetFWVersion), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Dongle product ID
        /// </summary>
        public string DongleProductID
        {
            get
            {
                lock (_lock)
                {
                    return _dongleProductID;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_dongleProductID != value)
                    {
                        _dongleProductID = value;
                        LastUpdated = DateTime.UtcNow;
                        OnStatusChanged(nameof(DongleProductID), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Headset product ID
        /// </summary>
        public string HeadsetProductID
        {
            get
            {
                lock (_lock)
                {
                    return _headsetProductID;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_headsetProductID != value)
                    {
                        _headsetProductID = value;
                        LastUpdated = DateTime.UtcNow;
                        OnStatusChanged(nameof(HeadsetProductID), ConvertToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// store device ID for filtered properties when selected to monitor
        /// </summary>
        public string PrimaryDeviceId => _primaryDeviceId;
        #endregion

        #region Construcor for Initialize the object

        /// <summary>
        /// Creates a new instance of ZoomBTDeviceStatus with default values
        /// </summary>
        public ZoomBTDeviceStatus(string primaryDeviceId, ILogger logger)
        {
            _primaryDeviceId = primaryDeviceId;
            _logger = logger;
            // RF quality and range start at their disconnected values; battery level stays 0 and
            // every string stays null until a setter writes it.
            _rfQuality = BlueToothRFQuality.Off;
            _isInRange = false;
            // CreateSnapshot overwrites this stamp with the source's LastUpdated right after
            // construction.
            LastUpdated = DateTime.UtcNow;
        }
        #endregion

        #region Seting of flag per connect/disconnect events
        /// <summary>
        /// assign dongle/headset connection flag - Called independently without conditional points
        /// </summary>
        public void UpdateConnectionState(bool isConnectedViaDongle)
        {
            // This leaves LastUpdated untouched, unlike the property setters.
            lock (_lock)
            {
                // Comparing before writing means repeated calls with the same flag raise no event.
                if (_isConnectedByDongle != isConnectedViaDongle)
                {
                    _isConnectedByDongle = isConnectedViaDongle;
                    OnStatusChanged(nameof(IsConnectedByDongle), ConvertToString(isConnectedViaDongle));
                }
            }
        }
        #endregion

        #region Snapshot
        /// <summary>
        /// Creates a snapshot (deep copy) of the current device status
        /// </summary>
        public ZoomBTDeviceStatus CreateSnapshot()
        {
            // Copying under the lock means the snapshot reflects a single moment, with no setter
            // or Clear call interleaved.
            lock (_lock)
            {
                // The object initializer can assign private fields because it runs inside the same
                // class, and it bypasses the setters, so building the snapshot raises no events
                // and the new instance starts with no StatusChanged subscribers; strings are
                // immutable, so copying their references is enough.
                var snapshot = new ZoomBTDeviceStatus(_primaryDeviceId, _logger)
                {
                    _batteryLevel = _batteryLevel,
                    _isBatteryLow = _isBatteryLow,
                    _rfQuality = _rfQuality,
                    _isInRange = _isInRange,
                    _isConnectedByDongle = _isConnectedByDongle,
                    _deviceName = _deviceName,
                    _dongleName = _dongleName,
                    _deviceGUID = _deviceGUID,
                    _deviceModelName = _deviceModelName,
                    _dongleFWVersion = _dongleFWVersion,
                    _headsetFWVersion = _headsetFWVersion,
                    _dongleProductID = _dongleProductID,
                    _headsetProductID = _headsetProductID,
                    LastUpdated = LastUpdated
                };
                // Later changes to this instance do not reach the snapshot, and setters called on
                // the snapshot notify only the snapshot's own subscribers.
                return snapshot;
            }
        }
        #endregion

        #region Validation Data Utility
        /// <summary>
        /// Validates string lengths against SDK limits
        /// </summary>
        public bool ValidateStringLengths()
        {
            lock (_lock)
            {
                // Every check runs even after an earlier one fails, so all overlong fields are
                // logged in one call, and the result is true only if none of them failed.
                bool isValid = true;

                // Null or empty strings are skipped; a length of 100 or more fails, so 99
                // characters pass while exactly 100 is logged and rejected.
                if (!string.IsNullOrEmpty(_deviceName) && _deviceName.Length >= 100)
                {
                    LoggingHelper.Log(_logger,
                        $"DeviceName too long: {_deviceName.Length} chars (max {100})",
                        ClassName, nameof(ValidateStringLengths));
                    isValid = false;
                }

                if (!string.IsNullOrEmpty(_deviceGUID) && _deviceGUID.Length >= 100)
                {
                    LoggingHelper.Log(_logger,
                        $"DeviceGUID too long: {_deviceGUID.Length} chars (max {100})",
                        ClassName, nameof(ValidateStringLengths));
                    isValid = false;
                }

                if (!string.IsNullOrEmpty(_deviceModelName) && _deviceModelName.Length >= 100)
                {
                    LoggingHelper.Log(_logger,
                        $"DeviceModelName too long: {_deviceModelName.Length} chars (max {100})",
                        ClassName, nameof(ValidateStringLengths));
                    isValid = false;
                }

                if (!string.IsNullOrEmpty(_dongleFWVersion) && _dongleFWVersion.Length >= 100)
                {
                    LoggingHelper.Log(_logger,
                        $"DongleFWVersion too long: {_dongleFWVersion.Length} chars (max {100})",
                        ClassName, nameof(ValidateStringLengths));
                    isValid = false;
                }

                if (!string.IsNullOrEmpty(_headsetFWVersion) && _headsetFWVersion.Length >= 100)
                {
                    LoggingHelper.Log(_logger,
                        $"HeadsetFWVersion too long: {_headsetFWVersion.Length} chars (max {100})",
                        ClassName, nameof(ValidateStringLengths));
                    isValid = false;
                }

                if (!string.IsNullOrEmpty(_dongleProductID) && _dongleProductID.Length >= 100)
                {
                    LoggingHelper.Log(_logger,
                        $"DongleProductID too long: {_dongleProductID.Length} chars (max {100})",
                        ClassName, nameof(ValidateStringLengths));
                    isValid = false;
                }

                if (!string.IsNullOrEmpty(_headsetProductID) && _headsetProductID.Length >= 100)
                {
                    LoggingHelper.Log(_logger,
                        $"HeadsetProductID too long: {_headsetProductID.Length} chars (max {100})",
                        ClassName, nameof(ValidateStringLengths));
                    isValid = false;
                }

                return isValid;
            }
        }

        /// <summary>
        /// Clear dongle-specific data when dongle is removed
        /// </summary>

        public void ClearDongleData()
        {
            // Unlike the setters, this method writes the fields directly, so there is no per-field
            // change check, and the events below fire even when the values were already cleared.
            lock (_lock)
            {
                // Clear dongle-specific fields
                _dongleFWVersion = null;
                // _dongleName and all headset fields are left as they are.
                _dongleProductID = null;
                _isConnectedByDongle = false;
                _rfQuality = BlueToothRFQuality.Off;
                _isInRange = false;
                // One timestamp covers the whole reset.
                LastUpdated = DateTime.UtcNow;

                // Notify UI of “all dongle attributes cleared at once”
                OnStatusChanged(nameof(IsConnectedByDongle), ConvertToString(_isConnectedByDongle));
                // These notifications go out only after every field is reset, so a handler reading
                // CurrentStatus during any of them already sees all cleared values; the two nulled
                // strings get no event of their own.
                OnStatusChanged(nameof(RFQuality), ConvertToString(_rfQuality));
                OnStatusChanged(nameof(IsInRange), ConvertToString(_isInRange));
            }
        }

        /// <summary>
        /// Clear headset-specific data
        /// </summary>
        public void ClearHeadsetData()
        {
            // Resets the headset fields and the link flags, leaving _dongleName, _deviceGUID,
            // _dongleFWVersion and _dongleProductID in place.
            lock (_lock)
            {
                _deviceName = null;       // Clear _deviceName to ensure the Name attribute falls back to _dongleName. 
                _deviceModelName = null;
                _headsetFWVersion = null;
                _headsetProductID = null;
                _batteryLevel = 0;
                _isBatteryLow = false;
                _rfQuality = BlueToothRFQuality.Off;
                _isInRange = false;
                _isConnectedByDongle = false;
                LastUpdated = DateTime.UtcNow;

                // After this log line, a single DeviceName event is raised with the raw field
                // value "<null>", while the DeviceName getter now returns the dongle name;
                // handlers that need the other reset values must read them from CurrentStatus.
                LoggingHelper.Log(_logger, "Cleared headset data, dongle data retained", ClassName, nameof(ClearHeadsetData));

                // Notify UI that the headset attributes were cleared
                OnStatusChanged(nameof(DeviceName), ConvertToString(_deviceName));

            }
        }
        #endregion

        #region Notification data change utility

        /// <summary>  
        /// Converts the given value to a string representation.  
        /// * Booleans: "True" / "False"  
        /// * Strings: The string itself  
        /// * All other types: ToString() is called  
        /// * null returns "<null>"  
        /// </summary>  
        private string ConvertToString(object value)
        {
            // Null is checked first because the type tests below cannot match it; only string
            // values can be null here, and they give "<null>".
            if (value == null)
            {
                return "<null>";
            }

            // Gives the same text as bool.ToString, for example true becomes "True".
            if (value is bool boolVal)
            {
                return boolVal ? "True" : "False";
            }

            // Strings are returned unchanged, so an empty string stays empty and can be told apart
            // from "<null>".
            if (value is string strVal)
            {
                return strVal;
            }

            // Numbers and everything else  
            return value.ToString();
        }

        /// <summary>
        /// Every notification in the class goes through here and passes this live instance, so a
        /// handler that reads the args later sees the current state rather than the state when the
        /// event was raised; use CreateSnapshot for a fixed copy.
        /// </summary>
        private void OnStatusChanged(string propertyName, string formattedValue)
        {
            // The null-conditional invoke skips raising when there are no subscribers; an
            // exception thrown by a handler propagates out of the setter or Clear method that
            // raised it, after the new value has already been stored.
            StatusChanged?.Invoke(this, new ZoomBTDeviceStatusChangedEventArgs(propertyName, formattedValue, this));
        }
        #endregion

        #region Print Methods

        /// <summary>
        /// Delegates to the single-line format.
        /// </summary>
        public void PrintTelemetryData()
        {
            PrintTelemetryDataSingleLine();
        }


        /// <summary>
        /// Prints all telemetry data to the provided logging interface. -- on multiple line
        /// </summary>
        public void PrintTelemetryDataMultipleLines()
        {
            // Holding the lock across all reads keeps the printed lines consistent with one
            // another; each getter re-enters the same lock on this thread.
            lock (_lock)
            {
                // DeviceName applies the dongle-name fallback, so <unknown> appears only when both
                // names are null; the same value is printed again under Device Name below.
                LoggingHelper.Log(_logger, $"Device: {DeviceName ?? "<unknown>"}");
                LoggingHelper.Log(_logger, $"  Battery Level: {BatteryLevel}%");
                LoggingHelper.Log(_logger, $"  Battery Low: {(IsBatteryLow ? "Yes" : "No")}");
                LoggingHelper.Log(_logger, $"  Connected by Dongle: {(IsConnectedByDongle ? "Yes" : "No")}");
                LoggingHelper.Log(_logger, $"  RF Quality: {RFQuality}");
                LoggingHelper.Log(_logger, $"  In Range: {(IsInRange ? "Yes" : "No")}");
                LoggingHelper.Log(_logger, $"  Device Name: {DeviceName ?? "<unknown>"}");
                LoggingHelper.Log(_logger, $"  Device GUID: {DeviceGUID ?? "<unknown>"}");
                LoggingHelper.Log(_logger, $"  Device Model Name: {DeviceModelName ?? "<unknown>"}");
                LoggingHelper.Log(_logger, $"  Dongle Firmware Version: {DongleFWVersion ?? "<unknown>"}");
                LoggingHelper.Log(_logger, $"  Headset Firmware Version: {HeadsetFWVersion ?? "<unknown>"}");
                LoggingHelper.Log(_logger, $"  Dongle Product ID: {DongleProductID ?? "<unknown>"}");
                LoggingHelper.Log(_logger, $"  Headset Product ID: {HeadsetProductID ?? "<unknown>"}");
            }
        }

        public void PrintTelemetryDataSingleLine()
        {
            lock (_lock)
            {
                // Builds one message from the same fields as the multi-line version, using
                // <unknown> for null strings and Yes/No for flags.
                LoggingHelper.Log(_logger, $"Device Status - " +
                     $"Name: {DeviceName ?? "<unknown>"}, " +
                     $"Battery: {BatteryLevel}%, " +
                     $"BatteryLow: {(IsBatteryLow ? "Yes" : "No")}, " +
                     $"ConnectedByDongle: {(IsConnectedByDongle ? "Yes" : "No")}, " +
                     $"RFQuality: {RFQuality}, " +
                     $"InRange: {(IsInRange ? "Yes" : "No")}, " +
                     $"GUID: {DeviceGUID ?? "<unknown>"}, " +
                     $"Model: {DeviceModelName ?? "<unknown>"}, " +
                     $"DongleFW: {DongleFWVersion ?? "<unknown>"}, " +
                     $"HeadsetFW: {HeadsetFWVersion ?? "<unknown>"}, " +
                     $"DonglePID: {DongleProductID ?? "<unknown>"}, " +
                     $"HeadsetPID: {HeadsetProductID ?? "<unknown>"}");
            }
        }
        #endregion
    }

    /// <summary>
    /// Event arguments for ZoomBTDeviceStatus change notifications
    /// </summary>
    public class ZoomBTDeviceStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// When raised by ZoomBTDeviceStatus this is the nameof of the changed property, so it
        /// matches the property names exactly, for example "IsInRange".
        /// </summary>
        public string PropertyName { get; }
        /// <summary>
        /// When raised by ZoomBTDeviceStatus this is already formatted by ConvertToString, so null
        /// strings arrive as "&lt;null&gt;".
        /// </summary>
        public string NewValue { get; }
        /// <summary>
        /// The live status object, not a copy; its values can change after the event is raised.
        /// </summary>
        public ZoomBTDeviceStatus CurrentStatus { get; }


        public ZoomBTDeviceStatusChangedEventArgs(
            string propertyName,
            string newValue,
            ZoomBTDeviceStatus currentStatus)
        {
            PropertyName = propertyName;
            NewValue = newValue;
            CurrentStatus = currentStatus;
        }
    }
}
