/*
 * Represents a headset connected over native Bluetooth, which may hold a classic link, an LE link
 * or both, each with its own device id. The entry takes its Id from the Bluetooth address of the
 * first link. Set attaches further links that share vendor, product and address. Remove detaches
 * one link by id, and HasBtConnection reports whether any link remains. Call control for these
 * devices is a VoipCallControl.
 */
using System;
using GNAudio.DeviceApis.Bluetooth;
using GNAudio.DeviceApis.DeviceAbstractions;

namespace ZoomIntegration_Part
{
    public class NativeBtDeviceInfo : AudioDeviceInfo
    {
        public IBluetoothDevice ClassicBtDevice { get; private set; }
        public IDeviceId ClassicBtDeviceId { get; private set; }
        public bool IsClassicBluetooth => ClassicBtDevice != null;

        public IBluetoothDevice LeBtDevice { get; private set; }
        public IDeviceId LeBtDeviceId { get; private set; }
        public bool IsLeBluetooth => LeBtDevice != null;

        public BluetoothAddress BtAddress
        {
            get
            {
                // When both links are present the classic link's address is used. Null means no
                // link is attached.
                if (ClassicBtDevice != null)
                    return ClassicBtDevice.Address;

                if (LeBtDevice != null)
                    return LeBtDevice.Address;

                return null;
            }
        }

        /// <summary>
        /// The entry starts with its first link; its id is the headset's Bluetooth address.
        /// </summary>
        public NativeBtDeviceInfo(String name, string[] nameStrings, string friendlyName, Guid guid, int vid, int pid, IDeviceId deviceId, IBluetoothDevice btDevice, bool isLeBluetooth)
            : base(name, nameStrings, friendlyName, guid, vid, pid, btDevice.Address.ToString(), true)
        {
            // The base call above reads btDevice.Address, so btDevice and its address must be
            // non-null. Only the link named by isLeBluetooth is filled; the other stays null.
            if (isLeBluetooth)
            {
                LeBtDevice = btDevice;
                LeBtDeviceId = deviceId;
            }
            else
            {
                ClassicBtDevice = btDevice;
                ClassicBtDeviceId = deviceId;
            }
        }

        public override bool Match(object id)
        {
            // True only when Id is non-null, id is an IDeviceId, and it equals the classic or the
            // LE link id.
            return !(Id == null || !(id is IDeviceId matchid) || ((ClassicBtDeviceId == null || !ClassicBtDeviceId.Equals(matchid)) && (LeBtDeviceId == null || !LeBtDeviceId.Equals(matchid))));
        }

        public static bool EqualBtAddresses(BluetoothAddress address, AudioDeviceInfo otherInfo)
        {
            var otherBtInfo = otherInfo as NativeBtDeviceInfo;
            var otherAddress = otherBtInfo?.BtAddress;
            // Returns false when either side has no address, including when otherInfo is not a
            // native Bluetooth entry.
            return address != null && otherAddress != null && address.Equals(otherAddress);
        }

        /// <summary>
        /// Updates an existing link or adds the other one only when vid, pid and address all match
        /// this entry; otherwise it returns false and changes nothing. The name, nameStrings and
        /// friendlyName arguments are not used.
        /// </summary>
        public bool Set(String name, string[] nameStrings, string friendlyName, Guid guid, int vid, int pid, IDeviceId deviceId, IBluetoothDevice btDevice, bool isLeBluetooth)
        {
            var found = false;
            if (Vid.Equals(vid))
            {
                if (Pid.Equals(pid))
                {
                    if (btDevice != null)
                    {
                        if (btDevice.Address != null && btDevice.Address.Equals(BtAddress))
                        {
                            // Assigning through the Guid property raises GuidChanged; an empty
                            // guid never overwrites the stored one.
                            if (guid != Guid.Empty && !Guid.Equals(guid))
                            {
                                Guid = guid;
                            }
                            if (isLeBluetooth)
                            {
                                LeBtDevice = btDevice;
                                LeBtDeviceId = deviceId;
                            }
                            else
                            {
                                ClassicBtDevice = btDevice;
                                ClassicBtDeviceId = deviceId;
                            }
                            found = true;
                        }
                    }
                }
            }
            return found;
        }

        public bool Remove(IDeviceId deviceId)
        {
            // Only the link whose id matches is cleared, and the classic link is checked first.
            // The entry keeps its Id afterwards, so callers use HasBtConnection to see whether it
            // still has a link.
            if (deviceId != null)
            {
                if (ClassicBtDeviceId != null && ClassicBtDeviceId.Equals(deviceId))
                    return RemoveClassicBluetooth();

                if (LeBtDeviceId != null && LeBtDeviceId.Equals(deviceId))
                    return RemoveLeBluetooth();
            }
            return false;
        }

        private bool RemoveLeBluetooth()
        {
            LeBtDevice = null;
            LeBtDeviceId = null;
            return true;
        }

        private bool RemoveClassicBluetooth()
        {
            ClassicBtDevice = null;
            ClassicBtDeviceId = null;
            return true;
        }

        public bool HasBtConnection()
        {
            return IsClassicBluetooth || IsLeBluetooth;
        }

        public override CallControl CreateSoftphoneCallControl(ILogger logger)
        {
            return new VoipCallControl(this, logger);
        }
    }
}
