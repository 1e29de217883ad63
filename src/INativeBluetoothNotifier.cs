/*
 * Defines a Bluetooth device notifier that, once started, reports devices through two callbacks:
 * one for additions, one for removals.
 */
using System;
using GNAudio.DeviceApis.Bluetooth;
using GNAudio.DeviceApis.DeviceAbstractions;

namespace ZoomIntegration_Part
{
    public interface INativeBluetoothNotifier
    {
        /// <summary>
        /// Removals carry only the device id, so anything tracked on addition must be keyed by that
        /// id to be found again.
        /// </summary>
        void Start(Action<IBluetoothDevice /*bluetoothDevice*/, IDeviceId /*deviceId*/, string /*name*/, int /*productId*/, int /*sourceVendorId*/, bool /*available*/> deviceAddedAction, Action<IDeviceId /*deviceId*/> deviceRemovedAction);
    }
}
