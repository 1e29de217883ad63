/*
 * Resolves the Bluetooth address of an audio endpoint through two steps that the caller sequences.
 * GetAddressesByContainerId runs one SetupAPI pass over every present device and returns a
 * container-ID map, which is then passed to TryGetBluetoothAddress for each endpoint. For a given
 * endpoint, the address is parsed from the endpoint's own instance ID first, and only if that
 * fails is the endpoint's container ID looked up in the map. SetupAPI properties are read with a
 * size-then-fill call pair, and a property value is accepted only if it normalises to exactly 12
 * hex digits. All static state is read-only: property keys, compiled regexes and the shared empty
 * map.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using NAudio.CoreAudioApi;

namespace ZoomIntegration_Part.Utilities
{
    /// <summary>
    /// Resolves the 12-hex-character Bluetooth address of an audio endpoint.
    ///
    /// Parses the endpoint's own PnP InstanceId first, then matches the endpoint's
    /// DEVPKEY_Device_ContainerId against a one-time SetupAPI enumeration of all BTH*
    /// devices (the routed-audio endpoint is a different device instance than the
    /// physical BT audio device, so its own InstanceId does not always carry the address).
    /// </summary>
    internal static class BluetoothDeviceResolver
    {
        /// <summary>
        /// Passed as the class label to LoggingHelper so that log lines read "Zoom:
        /// BluetoothDeviceResolver.&lt;member&gt;".
        /// </summary>
        private const string ClassName = "BluetoothDeviceResolver";

        // PKEY_Device_InstanceId = { fmtid={B3F8FA53-0004-438E-9003-51A46E139BFC}, pid=39 }
        private static readonly PropertyKey DeviceInstanceIdKey =
            new PropertyKey(
                new Guid("b3f8fa53-0004-438e-9003-51a46e139bfc"),
                39);

        /// <summary>
        /// Holds the same fmtid/pid as DEVPKEY_Device_ContainerId below, but as an NAudio
        /// PropertyKey for reading the endpoint's property store; the DEVPROPKEY copy is needed for
        /// the SetupAPI calls.
        /// </summary>
        private static readonly PropertyKey ContainerIdKey =
            new PropertyKey(
                new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"),
                2);
        // PKEY_Device_ContainerId = { {8C7ED206-3F8A-4827-B3AB-AE9E1FAEFC6C}, 2 }
        private static readonly DEVPROPKEY DEVPKEY_Device_ContainerId = new DEVPROPKEY(
            new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"),
            2);

        // PKEY_Bluetooth_DeviceAddress = { {2BD67D8B-8BEB-48D5-87E0-6CDA3428040A}, 1 } — bare hex, type UINT64/STRING (driver-dependent)
        private static readonly DEVPROPKEY DEVPKEY_Bluetooth_DeviceAddress = new DEVPROPKEY(
            new Guid("2bd67d8b-8beb-48d5-87e0-6cda3428040a"),
            1);

        // SetupDiGetClassDevs flags
        private const int DIGCF_PRESENT = 0x00000002;
        /// <summary>
        /// Combined with DIGCF_PRESENT and a null class GUID, the enumeration covers devices of
        /// every class that are currently present.
        /// </summary>
        private const int DIGCF_ALLCLASSES = 0x00000004;

        // Device property type codes (DEVPROPTYPE)
        private const uint DEVPROP_TYPE_UINT32 = 0x00000007;
        private const uint DEVPROP_TYPE_UINT64 = 0x00000009;
        private const uint DEVPROP_TYPE_GUID = 0x0000000D;
        private const uint DEVPROP_TYPE_STRING = 0x00000012;

        /// <summary>
        /// SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE (-1), not with a zero
        /// handle, so the check compares against this value.
        /// </summary>
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
        /// <summary>
        /// Removes every "{...}" span before address matching, because a GUID's final group is
        /// itself 12 hex digits and would otherwise be taken for an address.
        /// </summary>
        private static readonly Regex GuidGroupRegex = new Regex(@"\{[^}]*\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookarounds require a run of exactly 12 hex digits: "_0A1B2C3D4E5F_" matches, but no
        /// part of a 13-digit hex run does.
        /// </summary>
        private static readonly Regex IsolatedAddressRegex = new Regex(@"(?<![0-9A-Fa-f])[0-9A-Fa-f]{12}(?![0-9A-Fa-f])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Shared read-only empty result that GetAddressesByContainerId returns when SetupAPI
        /// cannot be loaded.
        /// </summary>
        private static readonly IReadOnlyDictionary<Guid, string> EmptyAddressMap = new Dictionary<Guid, string>();

        // DEVPROPKEY = { GUID fmtid; DWORD pid }.
        private struct DEVPROPKEY
        {
            /// <summary>
            /// Passed by ref to native code, so the field order (GUID, then a 32-bit pid) must
            /// match the native DEVPROPKEY layout.
            /// </summary>
            public Guid fmtid;
            public uint pid;

            public DEVPROPKEY(Guid fmtid, uint pid)
            {
                this.fmtid = fmtid;
                this.pid = pid;
            }
        }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid,
            string Enumerator, IntPtr hwndParent, int Flags);

        // SP_DEVINFO_DATA: cbSize (DWORD) + GUID + DevInst (DWORD) + ULONG_PTR Reserved
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// cbSize must hold the marshalled struct size before enumeration. Because Reserved is
            /// pointer-sized, that size is 28 bytes in a 32-bit process and 32 bytes in a 64-bit
            /// process.
            /// </summary>
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet,
            uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId,
            int DeviceInstanceIdSize, out int RequiredSize);

        /// <summary>
        /// Passing a null buffer with size 0 makes the call report the needed byte count in
        /// RequiredSize; TryGetProperty depends on this.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDevicePropertyW(IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData, ref DEVPROPKEY PropertyKey,
            out uint PropertyType, byte[] PropertyBuffer, int PropertyBufferSize,
            out int RequiredSize, uint Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// Returns the hex digits of an address upper-cased, with all other characters
        /// removed; empty when the value is null or empty.
        /// </summary>
        public static string NormalizeAddress(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Keeps hex digits only and does not check the length: "00-1a-2b-3c-4d-5e" becomes
            // "001A2B3C4D5E", and "1a:2b" becomes "1A2B".
            var result = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (Uri.IsHexDigit(c))
                    result.Append(char.ToUpperInvariant(c));
            }

            return result.ToString();
        }

        /// <summary>
        /// Only a missing setupapi.dll or a missing entry point is turned into the empty map with a
        /// log line; any other exception from the enumeration reaches the caller. An invalid
        /// device-info handle also yields an empty map.
        /// </summary>
        public static IReadOnlyDictionary<Guid, string> GetAddressesByContainerId(ILogger logger)
        {
            try
            {
                return BuildContainerIdToAddressMap();
            }
            catch (DllNotFoundException ex)
            {
                LoggingHelper.Log(logger,
                    "SetupAPI unavailable; Bluetooth LE address resolution disabled: " + ex.Message,
                    ClassName, nameof(GetAddressesByContainerId));
            }
            catch (EntryPointNotFoundException ex)
            {
                LoggingHelper.Log(logger,
                    "SetupAPI unavailable; Bluetooth LE address resolution disabled: " + ex.Message,
                    ClassName, nameof(GetAddressesByContainerId));
            }

            return EmptyAddressMap;
        }

        /// <summary>
        /// Returns false with an empty address for a null device or when both steps fail. A parsed
        /// address is upper-cased, and a mapped address is returned exactly as stored in the map.
        /// </summary>
        public static bool TryGetBluetoothAddress(MMDevice device,
            IReadOnlyDictionary<Guid, string> addressByContainer,
            ILogger logger,
            out string address)
        {
            address = string.Empty;

            if (device == null)
                return false;

            if (TryGetEndpointInstanceId(device, logger, out string instanceId)
                && TryParseAddressFromInstanceId(instanceId, out address))
            {
                return true;
            }

            // The container step is skipped entirely when the map is null or empty, so the
            // endpoint's container property is not read in that case.
            if (addressByContainer != null
                && addressByContainer.Count > 0
                && TryGetEndpointContainerId(device, logger, out Guid containerId)
                && addressByContainer.TryGetValue(containerId, out string mappedAddress))
            {
                address = mappedAddress;
                return true;
            }

            address = string.Empty;
            return false;
        }

        /// <summary>
        /// Accepts only IDs that contain "BTH" anywhere (any case). For example,
        /// "BTHENUM\{11111111-2222-3333-4444-555555555555}_X\8&amp;1&amp;0a1b2c3d4e5f_C0" becomes
        /// "BTHENUM\_X\8&amp;1&amp;0a1b2c3d4e5f_C0" after GUID stripping, which yields
        /// "0A1B2C3D4E5F".
        /// </summary>
        internal static bool TryParseAddressFromInstanceId(string instanceId, out string address)
        {
            address = string.Empty;
            if (string.IsNullOrEmpty(instanceId)
                || instanceId.IndexOf("BTH", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            string stripped = GuidGroupRegex.Replace(instanceId, string.Empty);
            var matches = IsolatedAddressRegex.Matches(stripped);
            if (matches.Count == 0)
                return false;

            // When several 12-digit runs survive, the last one in the ID is used.
            address = matches[matches.Count - 1].Value.ToUpperInvariant();
            return true;
        }

        // The endpoint's own DeviceInstanceId property.
        private static bool TryGetEndpointInstanceId(MMDevice device,
            ILogger logger,
            out string instanceId)
        {
            instanceId = string.Empty;

            PropertyStore properties;
            try
            {
                // Reading the property store can throw; the failure is logged and treated the same
                // as a missing instance ID.
                properties = device.Properties;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger,
                    "  Could not read properties for endpoint '" + device.ID + "': " + ex.Message,
                    ClassName, nameof(TryGetEndpointInstanceId));
                return false;
            }

            if (properties == null || !properties.Contains(DeviceInstanceIdKey))
                return false;

            // A null property value gives a null string, so the method returns false instead of
            // throwing.
            instanceId = properties[DeviceInstanceIdKey].Value?.ToString();
            if (!string.IsNullOrEmpty(instanceId))
            {
                LoggingHelper.Log(logger, "  Endpoint InstanceId: '" + instanceId + "'", ClassName, nameof(TryGetEndpointInstanceId));
                return true;
            }

            return false;
        }

        private static bool TryGetEndpointContainerId(MMDevice device,
            ILogger logger,
            out Guid containerId)
        {
            containerId = Guid.Empty;

            PropertyStore properties;
            try
            {
                properties = device.Properties;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(logger,
                    "  Could not read properties for endpoint '" + device.ID + "': " + ex.Message,
                    ClassName, nameof(TryGetEndpointContainerId));
                return false;
            }

            if (properties == null || !properties.Contains(ContainerIdKey))
                return false;

            // The value may arrive as a Guid or as text; text is parsed, and text that does not
            // parse leaves containerId as Guid.Empty.
            object value = properties[ContainerIdKey].Value;
            if (value is Guid parsedGuid)
            {
                containerId = parsedGuid;
            }
            else
            {
                string text = value?.ToString();
                if (!string.IsNullOrEmpty(text))
                    Guid.TryParse(text, out containerId);
            }

            if (containerId != Guid.Empty)
                LoggingHelper.Log(logger, $"  Endpoint ContainerId: {containerId:B}", ClassName, nameof(TryGetEndpointContainerId));

            // Guid.Empty is treated as "no container", both for a missing value and for one that
            // fails to parse.
            return containerId != Guid.Empty;
        }

        /// <summary>
        /// Builds a map of ContainerId -> Bluetooth address from a one-time
        /// enumeration of BTH* devices. Per device, the BT address comes from
        /// DEVPKEY_Bluetooth_DeviceAddress when present (type UINT64, UINT32 or
        /// STRING), otherwise from parsing the device's own InstanceId.
        /// </summary>
        private static IReadOnlyDictionary<Guid, string> BuildContainerIdToAddressMap()
        {
            var map = new Dictionary<Guid, string>();

            IntPtr deviceInfoSet = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
            if (deviceInfoSet == InvalidHandleValue)
                return map;

            try
            {
                var deviceInfoData = new SP_DEVINFO_DATA();
                // Set once before the loop; each SetupDiEnumDeviceInfo call then overwrites the
                // same struct in place for the next device.
                deviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

                // The loop stops at the first false return from SetupDiEnumDeviceInfo, which
                // happens once the index passes the last device.
                for (uint index = 0; SetupDiEnumDeviceInfo(deviceInfoSet, index, ref deviceInfoData); index++)
                {
                    if (!TryGetInstanceId(deviceInfoSet, ref deviceInfoData, out string instanceId))
                        continue;

                    // Uses the same "BTH" filter as TryParseAddressFromInstanceId, so
                    // non-Bluetooth devices are skipped before any property is read.
                    if (instanceId.IndexOf("BTH", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    if (!TryGetDeviceAddress(deviceInfoSet, ref deviceInfoData, instanceId, out string address))
                        continue;

                    if (!TryGetContainerId(deviceInfoSet, ref deviceInfoData, out Guid containerId))
                        continue;

                    // If two devices share a container, the one enumerated later overwrites the
                    // earlier entry.
                    map[containerId] = address;
                }
            }
            finally
            {
                // Runs even when a property read throws, so the device-info list is released on
                // every path once the handle is valid.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            return map;
        }

        /// <summary>
        /// The address property is tried first; if it is missing, has an unsupported type or does
        /// not normalise to 12 digits, the address is parsed from the instance ID instead.
        /// </summary>
        private static bool TryGetDeviceAddress(IntPtr set, ref SP_DEVINFO_DATA dev, string instanceId, out string address)
        {
            address = string.Empty;

            if (TryGetProperty(set, ref dev, DEVPKEY_Bluetooth_DeviceAddress, out uint propType, out byte[] addrBuf)
                && addrBuf.Length > 0)
            {
                string raw;
                switch (propType)
                {
                    case DEVPROP_TYPE_UINT64:
                        // Reads the first 8 bytes in machine byte order. "X12" pads on the left,
                        // so 0x1A2B3C4D5E becomes "001A2B3C4D5E"; a value wider than 12 hex digits
                        // fails the strict check.
                        raw = addrBuf.Length >= 8
                            ? BitConverter.ToUInt64(addrBuf, 0).ToString("X12")
                            : string.Empty;
                        break;
                    case DEVPROP_TYPE_UINT32:
                        // Uses the same 12-digit padding as the UINT64 case, so 0x3C4D5E becomes
                        // "0000003C4D5E".
                        raw = addrBuf.Length >= 4
                            ? BitConverter.ToUInt32(addrBuf, 0).ToString("X12")
                            : string.Empty;
                        break;
                    case DEVPROP_TYPE_STRING:
                        // Decodes the buffer as UTF-16 and trims the trailing null terminator(s).
                        raw = Encoding.Unicode.GetString(addrBuf).TrimEnd('\0');
                        break;
                    default:
                        raw = string.Empty;
                        break;
                }

                if (TryNormalizeStrictAddress(raw, out address))
                    return true;
            }

            return TryParseAddressFromInstanceId(instanceId, out address);
        }

        /// <summary>
        /// Keeps hex digits and ignores separators, then requires exactly 12 of them:
        /// "00:1a:2b:3c:4d:5e" becomes "001A2B3C4D5E", while 11 or 13 digits give false.
        /// </summary>
        internal static bool TryNormalizeStrictAddress(string raw, out string address)
        {
            address = string.Empty;
            if (string.IsNullOrEmpty(raw))
                return false;

            var normalized = new char[12];
            int length = 0;
            foreach (char c in raw)
            {
                if (!Uri.IsHexDigit(c))
                    continue;

                // Stops as soon as a 13th hex digit appears, without scanning the rest of the
                // string.
                if (length == normalized.Length)
                    return false;

                normalized[length++] = char.ToUpperInvariant(c);
            }

            if (length != normalized.Length)
                return false;

            address = new string(normalized);
            return true;
        }

        private static bool TryGetContainerId(IntPtr set, ref SP_DEVINFO_DATA dev, out Guid containerId)
        {
            containerId = Guid.Empty;
            // Requires both the GUID property type and a 16-byte buffer before building the Guid
            // from the raw bytes.
            if (TryGetProperty(set, ref dev, DEVPKEY_Device_ContainerId, out uint propType, out byte[] buf)
                && propType == DEVPROP_TYPE_GUID
                && buf.Length == 16)
            {
                containerId = new Guid(buf);
            }

            return containerId != Guid.Empty;
        }

        private static bool TryGetProperty(IntPtr set, ref SP_DEVINFO_DATA dev, DEVPROPKEY key, out uint propType, out byte[] buffer)
        {
            propType = 0;
            buffer = Array.Empty<byte>();

            // The result of this sizing call is ignored because it is expected to fail on the
            // empty buffer while still filling in RequiredSize; a size of zero means the device
            // has no such property.
            SetupDiGetDevicePropertyW(set, ref dev, ref key, out propType, null, 0, out int required, 0);
            if (required <= 0)
                return false;

            var buf = new byte[required];
            // propType is taken from this second call, which fills the buffer.
            if (!SetupDiGetDevicePropertyW(set, ref dev, ref key, out propType, buf, buf.Length, out required, 0))
                return false;

            buffer = buf;
            return true;
        }

        private static bool TryGetInstanceId(IntPtr set, ref SP_DEVINFO_DATA dev, out string instanceId)
        {
            instanceId = string.Empty;

            // Uses the same size-then-fill pattern; for this call, required is a character count
            // that includes the terminating null.
            SetupDiGetDeviceInstanceIdW(set, ref dev, null, 0, out int required);
            if (required <= 0)
                return false;

            var sb = new StringBuilder(required);
            if (!SetupDiGetDeviceInstanceIdW(set, ref dev, sb, sb.Capacity, out required))
                return false;

            instanceId = sb.ToString();
            return true;
        }

    }

}
