/*
 * Represents a headset reached through the vendor SDK rather than native Bluetooth. Match compares
 * SDK device ids, and the call control built for it is a ProprietaryCallControl that uses the SDK
 * device and the dongle name.
 */
using System;
using System.Runtime.CompilerServices;
using Jabra.NET.Sdk.Core.Types;

namespace ZoomIntegration_Part
{
    public class DeviceInfo : AudioDeviceInfo
    {
        /// <summary>
        /// Reads the first entry of NameStrings, so it throws if the array is null or empty.
        /// </summary>
        public String DongleName => NameStrings[0];    // e.g. 'Jabra Link 390a'

        public IDevice Device { get; }     // Contains the IDevice Jabra SDK usb device
        public IDeviceNotifier DeviceNotifier { get; }   // Contains the DeviceNotifier Jabra SDK usb device

        public DeviceInfo(string name, string[] nameStrings, string deviceFriendlyName, Guid guid, int vid, int pid, string id, IDevice device, IDeviceNotifier deviceNotifier)
            : base(name, nameStrings, deviceFriendlyName, guid, vid, pid, id, false)
        {
            Device = device;
            DeviceNotifier = deviceNotifier;
        }

        public override bool Match(object id)
        {
            // Returns false for anything that is not an IDeviceId, or when there is no SDK device
            // or id to compare with.
            if (!(id is IDeviceId matchid) || Device?.Id == null)
            {
                return false;
            }

            return Device.Id.Equals(matchid);
        }

        public override CallControl CreateSoftphoneCallControl(ILogger logger)
        {
            return new ProprietaryCallControl(this, Device, DongleName, logger);
        }
    }
}
