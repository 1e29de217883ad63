/*
 * Finds the active Windows render endpoint that corresponds to a device and returns the GUID
 * embedded in its endpoint ID together with its friendly name. LookupAudioDeviceGuidAndName
 * enumerates the endpoints once. When an address is supplied, it tries a Bluetooth-address match
 * through BluetoothDeviceResolver first, then falls back to a case-insensitive substring match on
 * the supplied names. The pair (Guid.Empty, null) means nothing matched. Exceptions from
 * individual endpoints are logged and the scan continues with the next endpoint.
 */
using System.Linq;
using System;

using NAudio.CoreAudioApi;
using Jabra.NET.Sdk.Core.Types;

namespace ZoomIntegration_Part.Utilities
{
    public static class DeviceHelper
    {
        private const string ClassName = nameof(DeviceHelper);

        /// <summary>
        /// Uses exact, case-sensitive string equality against two fixed names; a null device gives
        /// false.
        /// </summary>
        public static bool
        SupportsRfQualityMonitoring(IDevice dongle)
        {
            if (dongle == null)
                return false;
            return dongle.Name == "Jabra Link 380" || dongle.Name == "Jabra Link 390";
        }


        public static (Guid, string)
        LookupAudioDeviceGuidAndName(string[] deviceNames,
                                     ILogger logger,
                                     string bluetoothAddress = null)
        {
            // deviceNames[0] is read before any check, so an empty array throws
            // IndexOutOfRangeException and a null array throws NullReferenceException.
            LoggingHelper.Log(logger, $"Looking up device information Name1='{deviceNames[0]}' Name2='{(deviceNames.Length > 1 ? deviceNames[1] : "")}' BtAddress='{(string.IsNullOrEmpty(bluetoothAddress) ? "<none>" : bluetoothAddress)}'", ClassName, nameof(LookupAudioDeviceGuidAndName));

            // Disposing the enumerator ends the lifetime of the endpoint collection, so all
            // matching runs inside this block.
            using (var deviceEnumerator = new MMDeviceEnumerator())
            {

                // Only active render endpoints are searched; capture endpoints and endpoints that
                // are disabled or unplugged never match.
                MMDeviceCollection endpoints = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                LoggingHelper.Log(logger, $"Enumerating {endpoints.Count} active audio endpoints", ClassName, nameof(LookupAudioDeviceGuidAndName));

                if (!string.IsNullOrEmpty(bluetoothAddress))
                {
                    var byAddress = LookupAudioDeviceGuidByBluetoothAddress(endpoints, bluetoothAddress, logger);
                    // Success is signalled only by a non-empty GUID, so an address match whose ID
                    // yields no GUID also falls through to name matching.
                    if (byAddress.Item1 != Guid.Empty)
                        return byAddress;

                    LoggingHelper.Log(logger, "Bluetooth address lookup did not match; falling back to name matching", ClassName, nameof(LookupAudioDeviceGuidAndName));
                }

                var byName = LookupAudioDeviceGuidByName(endpoints, deviceNames, logger);
                if (byName.Item1 != Guid.Empty)
                    return byName;
            }

            return (Guid.Empty, null);
        }

        /// <summary>
        /// Returns the first endpoint, in enumeration order, whose name matches and whose ID yields
        /// a GUID; a match without a parsable GUID is logged and the scan continues.
        /// </summary>
        private static (Guid, string)
        LookupAudioDeviceGuidByName(MMDeviceCollection endpoints,
                                    string[] deviceNames,
                                    ILogger logger)
        {
            for (int i = 0; i < endpoints.Count; i++)
            {
                MMDevice device = endpoints[i];
                try
                {
                    string friendlyName = device.DeviceFriendlyName;
                    string id = device.ID;

                    LoggingHelper.Log(logger, $"[{i + 1}/{endpoints.Count}] Checking: '{friendlyName}'", ClassName, nameof(LookupAudioDeviceGuidByName));
                    LoggingHelper.Log(logger, $"  ID: {id}", ClassName, nameof(LookupAudioDeviceGuidByName));

                    // Build search string for logging
                    string searchTerms = string.Join("' OR '", deviceNames.Where(n => !string.IsNullOrEmpty(n)));
                    LoggingHelper.Log(logger, $"  Searching for: '{searchTerms}'", ClassName, nameof(LookupAudioDeviceGuidByName));

                    // Check if device name contains any of the search terms
                    bool isMatch = false;
                    string matchedTerm = null;

                    foreach (string name in deviceNames)
                    {
                        if (!string.IsNullOrEmpty(name))
                        {
                            // Use IndexOf instead of Contains to get case-insensitive contains
                            string larger = friendlyName.Length >= name.Length ? friendlyName : name;
                            string smaller = friendlyName.Length < name.Length ? friendlyName : name;

                            // A null friendly name throws at .Length above, and the catch below
                            // turns that into a skipped endpoint.
                            if (!string.IsNullOrEmpty(smaller) && !string.IsNullOrEmpty(larger) && larger.IndexOf(smaller, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                isMatch = true;
                                matchedTerm = name;
                                break;
                            }
                        }
                    }

                    if (isMatch)
                    {
                        LoggingHelper.Log(logger, $"MATCH FOUND: '{friendlyName}' matches search term '{matchedTerm}'", ClassName, nameof(LookupAudioDeviceGuidByName));
                        LoggingHelper.Log(logger, $"Device.ID: {id}", ClassName, nameof(LookupAudioDeviceGuidByName));
                        Guid guid = ExtractGuidFromDeviceId(id, logger);

                        if (guid != Guid.Empty)
                        {
                            LoggingHelper.Log(logger, $"found GUID: {guid}, DeviceFriendlyName: {friendlyName}", ClassName, nameof(LookupAudioDeviceGuidByName));
                            return (guid, friendlyName);
                        }
                        else
                        {
                            LoggingHelper.Log(logger, $"WARNING: Match found but GUID extraction failed for {friendlyName}", ClassName, nameof(LookupAudioDeviceGuidByName));
                        }
                    }
                    else
                    {
                        LoggingHelper.Log(logger, $"  No match", ClassName, nameof(LookupAudioDeviceGuidByName));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while reading this endpoint is logged, and the loop moves on to
                    // the next endpoint.
                    LoggingHelper.Log(logger, $"Exception processing endpoint: {ex.Message}", ClassName, nameof(LookupAudioDeviceGuidByName));
                }
            }

            LoggingHelper.Log(logger, $"No matching device found by name after checking all {endpoints.Count} endpoints", ClassName, nameof(LookupAudioDeviceGuidByName));
            return (Guid.Empty, null);
        }

        /// <summary>
        /// Parses from the last '{' to the end of the string using the exact "B" format, so text
        /// after the closing brace makes parsing fail. For example,
        /// "{0.0.0.00000000}.{11111111-2222-3333-4444-555555555555}" yields the second GUID. A null
        /// ID, an ID with no brace or a bad format gives Guid.Empty.
        /// </summary>
        public static Guid
        ExtractGuidFromDeviceId(string deviceId, ILogger logger = null)
        {
            int guidStartIndex = deviceId?.LastIndexOf('{') ?? -1;
            Guid guid = Guid.Empty;
            if (deviceId != null && guidStartIndex >= 0)
                Guid.TryParseExact(deviceId.Substring(guidStartIndex), "B", out guid);
            return guid;


        }

        // Bluetooth address match for endpoints. Custom device names break the
        // friendly-name substring match in LookupAudioDeviceGuidByName, so when an
        // address is known this match is tried first. The endpoint's Bluetooth
        // address is obtained without Jabra.NET.
        private static (Guid, string)
        LookupAudioDeviceGuidByBluetoothAddress(MMDeviceCollection endpoints,
                                                string bluetoothAddress,
                                                ILogger logger)
        {
            // Both sides are normalised to bare upper-case hex, so "00:1a:2b:3c:4d:5e" equals
            // "001A2B3C4D5E".
            string normalizedAddress = BluetoothDeviceResolver.NormalizeAddress(bluetoothAddress);
            LoggingHelper.Log(logger, $"Use Bluetooth address matching for '{normalizedAddress}'", ClassName, nameof(LookupAudioDeviceGuidByBluetoothAddress));
            // The container map is built once per lookup, before the loop. It sits outside the
            // per-endpoint try, so any exception GetAddressesByContainerId does not catch leaves
            // the whole lookup.
            System.Collections.Generic.IReadOnlyDictionary<Guid, string> addressByContainer = BluetoothDeviceResolver.GetAddressesByContainerId(logger);

            for (int i = 0; i < endpoints.Count; i++)
            {
                MMDevice device = endpoints[i];
                try
                {
                    // Endpoints whose address cannot be resolved are skipped without a log line.
                    if (BluetoothDeviceResolver.TryGetBluetoothAddress(device, addressByContainer, logger, out string address))
                    {
                        string endpointAddress = BluetoothDeviceResolver.NormalizeAddress(address);
                        if (endpointAddress.Equals(normalizedAddress, StringComparison.OrdinalIgnoreCase))
                        {
                            string deviceName = device.DeviceFriendlyName;
                            string id = device.ID;

                            LoggingHelper.Log(logger, $"MATCH FOUND by BT address: endpoint '{deviceName}' (address {address}) matches '{bluetoothAddress}'", ClassName, nameof(LookupAudioDeviceGuidByBluetoothAddress));
                            LoggingHelper.Log(logger, $"Device.ID: {id}", ClassName, nameof(LookupAudioDeviceGuidByBluetoothAddress));
                            Guid guid = ExtractGuidFromDeviceId(id, logger);

                            if (guid != Guid.Empty)
                            {
                                LoggingHelper.Log(logger, $"found GUID: {guid}, DeviceFriendlyName: {deviceName}", ClassName, nameof(LookupAudioDeviceGuidByBluetoothAddress));
                                return (guid, deviceName);
                            }
                            else
                            {
                                LoggingHelper.Log(logger, $"WARNING: BT address match found but GUID extraction failed for {deviceName}", ClassName, nameof(LookupAudioDeviceGuidByBluetoothAddress));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The endpoint is skipped, and later endpoints can still match.
                    LoggingHelper.Log(logger, $"Exception processing endpoint for BT address match: {ex.Message}", ClassName, nameof(LookupAudioDeviceGuidByBluetoothAddress));
                }
            }

            LoggingHelper.Log(logger, $"No matching device found by Bluetooth address '{normalizedAddress}'", ClassName, nameof(LookupAudioDeviceGuidByBluetoothAddress));
            // Returning Guid.Empty lets the caller fall back to name matching.
            return (Guid.Empty, null);
        }

    }
}
