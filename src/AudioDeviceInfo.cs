/*
 * Describes one audio headset entry and lets callers compare it with a device reported by the SDK.
 * The entry holds display names, a Guid, vendor and product ids, an Id string and registration
 * counters. Subclasses decide how Match works and which CallControl to build. IsSameDevice checks
 * the serial number first and falls back to an exact name plus product-id match. Assigning Guid
 * raises GuidChanged, carrying the old and new values, only when the value moves to a different
 * non-empty Guid.
 */
using System;
using System.Runtime.CompilerServices;
using Jabra.NET.Sdk.Core.Types;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    public abstract class AudioDeviceInfo
    {
        private const String ClassName = "AudioDeviceInfo";

        private String _deviceFriendlyName;      // DirectSound name

        private Guid _guid;         // DS Guid, - must be writeable for UWP

        public String Name { get; }         // Friendly name - e.g. Jabra Evolve2 30

        public String[] NameStrings { get; }       // GN addtional name strings for Jabra Evolve2 30

        public String DeviceFriendlyName
        {
            // The setter ignores null or empty input, so once a name is held it cannot be cleared
            // through this property; only the constructor can store null or empty.
            get => _deviceFriendlyName;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _deviceFriendlyName = value;
                }
            }
        }

        public Guid Guid
        {
            get => _guid;
            set
            {
                // Moving to a different non-empty value raises the event, while moving to
                // Guid.Empty is stored silently. For example, A to B raises (A, B), B to Empty
                // raises nothing, and a later Empty to A raises (Empty, A).
                if (_guid != value && value != Guid.Empty)
                {
                    // The previous value is captured before assignment so that handlers receive
                    // both values while the property already returns the new one.
                    var old = _guid;
                    _guid = value;
                    OnGuidChanged(old, _guid);
                }
                else if (_guid != value)
                {
                    _guid = value;
                }
            }
        }

        public event EventHandler<GuidChangedEventArgs> GuidChanged;

        public String GuidToString => Guid.ToString();

        public int Vid { get; }                                 // Vendor id

        /// <summary>
        /// Formats as four upper-case hex digits with a 0x prefix, for example a Vid of 255 gives
        /// "0x00FF"; PidToString below does the same for Pid.
        /// </summary>
        public string VidToString => string.Format("0x{0:X4}", Vid);

        public int Pid { get; }                                 // Product id

        public string PidToString => string.Format("0x{0:X4}", Pid);

        public string Id { get; }                             // Id - unique String for Head set to find special device (e.g. ISjabra for proprietary Jabra BTA)

        public bool IsNativeBluetoothDevice { get; }

        /// <summary>
        /// Both registration members start at false and 0 in the constructor and are only read or
        /// written by callers; nothing in this class changes them.
        /// </summary>
        public bool RegisteredSuccessfully { get; set; }

        public int RegistrationAttempts { get; set; }

        // Helper for comparing devices 
        public virtual bool IsSameDevice(IDevice device, ILogger logger)
        {
            // Serial numbers decide the result when both sides can supply one. Name and PID are
            // used only when the device has no serial, or when this entry cannot produce a
            // comparable value.
            LoggingHelper.Log(logger, $"Checking device: Name='{device.Name}', PID={device.ProductId}, SerialNumber='{device.SerialNumber ?? "<null>"}'", ClassName, "IsSameDevice");
            LoggingHelper.Log(logger, $"Against this device: Name='{Name}', PID={Pid}, IsNativeBT={IsNativeBluetoothDevice}, Id='{Id}'", ClassName, "IsSameDevice");

            // First, try serial number comparison if available
            if (!string.IsNullOrEmpty(device.SerialNumber))
            {
                LoggingHelper.Log(logger, "Serial number provided, attempting serial number comparison", ClassName, "IsSameDevice");
                
                // Check if we're dealing with a native Bluetooth device
                if (IsNativeBluetoothDevice)
                {
                    // Only NativeBtDeviceInfo carries an address, so if the flag is set on another
                    // subclass the cast yields null and control reaches the name+PID fallback.
                    var nativeBtDevice = this as NativeBtDeviceInfo;
                    if (nativeBtDevice?.BtAddress != null)
                    {
                        // Spaces are removed from both strings and the comparison ignores case.
                        // The result is returned directly, so an address mismatch never falls back
                        // to name+PID.
                        string btAddressStr = nativeBtDevice.BtAddress.ToString().Replace(" ", "");
                        string serialStr = device.SerialNumber.Replace(" ", "");
                        
                        LoggingHelper.Log(logger, $"Comparing BT address: '{btAddressStr}' with serial: '{serialStr}'", ClassName, "IsSameDevice");
                        bool serialMatch = btAddressStr.Equals(serialStr, StringComparison.OrdinalIgnoreCase);
                        LoggingHelper.Log(logger, $"Result: {serialMatch} (BT address vs serial number)", ClassName, "IsSameDevice");
                        return serialMatch;
                    }
                    else
                    {
                        LoggingHelper.Log(logger, "Native BT device but BT address is null, falling back to name+PID comparison", ClassName, "IsSameDevice");
                    }
                }
                else
                {
                    // For non-native Bluetooth devices, try to extract serial from Id
                    string extractedSerial = null;
                    // Extraction needs exactly one colon in Id. For example, "x:12 34" yields
                    // "1234", but "a:b:c" splits into three parts, so nothing is extracted and the
                    // name+PID path is used.
                    if (!string.IsNullOrEmpty(Id) && Id.Contains(":"))
                    {
                        var parts = Id.Split(':');
                        if (parts.Length == 2)
                        {
                            extractedSerial = parts[1].Replace(" ", "");
                            LoggingHelper.Log(logger, $"Extracted serial from Id: '{extractedSerial}'", ClassName, "IsSameDevice");
                        }
                    }

                    if (!string.IsNullOrEmpty(extractedSerial))
                    {
                        string serialStr = device.SerialNumber.Replace(" ", "");
                        LoggingHelper.Log(logger, $"Comparing serials: '{extractedSerial}' vs '{serialStr}'", ClassName, "IsSameDevice");
                        // As with the address branch, a serial mismatch returns false at once
                        // instead of trying name+PID.
                        if (extractedSerial.Equals(serialStr, StringComparison.OrdinalIgnoreCase))
                        {
                            LoggingHelper.Log(logger, "Result: TRUE (serial number match)", ClassName, "IsSameDevice");
                            return true;
                        }
                        else
                        {
                            LoggingHelper.Log(logger, "Serial numbers did NOT match.", ClassName, "IsSameDevice");
                            return false;
                        }
                    }
                    else
                    {
                        LoggingHelper.Log(logger, "Could not extract serial number from this device, falling back to name+PID comparison", ClassName, "IsSameDevice");
                    }
                }
            }
            else
            {
                LoggingHelper.Log(logger, "No serial number provided, using name+PID comparison", ClassName, "IsSameDevice");
            }

            // Fallback to name and PID comparison
            bool nameMatch = Name == device.Name;
            // The fallback needs both an exact, case-sensitive name equality and an equal product
            // id.
            bool pidMatch = Pid == device.ProductId;

            LoggingHelper.Log(logger, $"Name match: {nameMatch}, PID match: {pidMatch}", ClassName, "IsSameDevice");
            bool result = nameMatch && pidMatch;
            LoggingHelper.Log(logger, $"Result: {result} (name+PID comparison)", ClassName, "IsSameDevice");
            return result;
        }

        public abstract bool Match(object id);                  // comparison IDevice or BT address

        public abstract CallControl CreateSoftphoneCallControl(ILogger logger);

        /// <summary>
        /// Backing fields are written directly, bypassing the setters, so a null or empty friendly
        /// name is stored and no GuidChanged is raised for the initial Guid.
        /// </summary>
        protected AudioDeviceInfo(string name, string[] nameStrings, string deviceFriendlyName, Guid guid, int vid, int pid, string id, bool isNativeBtDevice)
        {
            Name = name;
            NameStrings = nameStrings;
            _deviceFriendlyName = deviceFriendlyName;
            _guid = guid;
            Vid = vid;
            Pid = pid;
            Id = id;
            IsNativeBluetoothDevice = isNativeBtDevice;
            RegisteredSuccessfully = false;
            RegistrationAttempts = 0;
        }

        protected virtual void OnGuidChanged(Guid oldGuid, Guid newGuid)
        {
            // The event arguments carry this entry as well as the sender, so handlers can reach
            // the entry without casting the sender.
            GuidChanged?.Invoke(this, new GuidChangedEventArgs(oldGuid, newGuid, this));
        }
    }

    public class GuidChangedEventArgs : EventArgs
    {
        public Guid OldGuid { get; }
        public Guid NewGuid { get; }
        public AudioDeviceInfo DeviceInfo { get; }

        public GuidChangedEventArgs(Guid oldGuid, Guid newGuid, AudioDeviceInfo deviceInfo)
        {
            OldGuid = oldGuid;
            NewGuid = newGuid;
            DeviceInfo = deviceInfo;
        }
    }
}
