// Stand-in for the operating system's Bluetooth discovery (namespaces GNAudio.DeviceApis.*):
// Classic and LE devices with address, vendor and product id. A driver (the example, a test) adds
// and removes them through BluetoothRadio; the discovery hubs report them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.DeviceApis.DeviceAbstractions;

namespace GNAudio.DeviceApis.DeviceAbstractions
{
    public interface IDeviceId { }
}

namespace GNAudio.DeviceApis.Bluetooth
{
    /// <summary>A 48-bit address, written as its twelve hex digits.</summary>
    public class BluetoothAddress
    {
        private readonly string digits;

        public BluetoothAddress(string address)
        {
            digits = new string(address.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
        }

        public override bool Equals(object obj) => obj is BluetoothAddress other && other.digits == digits;
        public override int GetHashCode() => digits.GetHashCode();
        public override string ToString() => digits;
    }

    public interface IBluetoothDevice
    {
        BluetoothAddress Address { get; }
    }

    public abstract class StandInBluetoothDevice : IBluetoothDevice
    {
        protected StandInBluetoothDevice(string name, string address, int? vendorId, int? productId)
        {
            Name = name;
            Address = new BluetoothAddress(address);
            VendorId = vendorId;
            ProductId = productId;
        }

        public string Name { get; }
        public BluetoothAddress Address { get; }
        public int? VendorId { get; }
        public int? ProductId { get; }
    }

    public class DeviceIdBase : IDeviceId
    {
        private readonly string id;
        public DeviceIdBase(string id) { this.id = id; }
        public override bool Equals(object obj) => obj is DeviceIdBase other && other.id == id;
        public override int GetHashCode() => id.GetHashCode();
        public override string ToString() => id;
    }

    /// <summary>The driver's side: the Bluetooth devices the operating system knows.</summary>
    public static class BluetoothRadio
    {
        public static Classic.BluetoothDevice AddClassic(string name, string address, int vendorId, int productId) =>
            Discovery.Uwp.DeviceRegistry<Classic.BluetoothDevice>.Add(new Classic.BluetoothDevice(name, address, vendorId, productId));

        public static Le.BluetoothLeDevice AddLe(string name, string address, int vendorId, int productId) =>
            Discovery.Uwp.DeviceRegistry<Le.BluetoothLeDevice>.Add(new Le.BluetoothLeDevice(name, address, vendorId, productId));

        public static IReadOnlyList<IBluetoothDevice> Present =>
            Discovery.Uwp.DeviceRegistry<Classic.BluetoothDevice>.Present.Cast<IBluetoothDevice>().Concat(Discovery.Uwp.DeviceRegistry<Le.BluetoothLeDevice>.Present).ToList();

        public static void Remove(IBluetoothDevice device)
        {
            if (device is Classic.BluetoothDevice classic)
            {
                Discovery.Uwp.DeviceRegistry<Classic.BluetoothDevice>.Remove(classic);
            }
            else if (device is Le.BluetoothLeDevice le)
            {
                Discovery.Uwp.DeviceRegistry<Le.BluetoothLeDevice>.Remove(le);
            }
        }
    }
}

namespace GNAudio.DeviceApis.Bluetooth.Discovery.Uwp
{
    public class DeviceEventArgs<TDevice> : EventArgs
    {
        public DeviceEventArgs(TDevice device) { Device = device; }
        public TDevice Device { get; }
    }

    internal static class DeviceRegistry<TDevice>
    {
        private static readonly object sync = new object();
        private static readonly List<TDevice> present = new List<TDevice>();
        internal static event Action<TDevice> Added;
        internal static event Action<TDevice> Removed;

        internal static TDevice Add(TDevice device)
        {
            lock (sync)
            {
                present.Add(device);
            }
            Added?.Invoke(device);
            return device;
        }

        internal static void Remove(TDevice device)
        {
            lock (sync)
            {
                present.Remove(device);
            }
            Removed?.Invoke(device);
        }

        internal static List<TDevice> Present { get { lock (sync) { return present.ToList(); } } }
    }

    /// <summary>Reports the devices present on start, then each one that comes or goes.</summary>
    public class BluetoothDeviceHub<TDevice, TId> where TDevice : StandInBluetoothDevice
    {
        public event EventHandler<DeviceEventArgs<TDevice>> DeviceAdded;
        public event EventHandler<DeviceEventArgs<TDevice>> DeviceRemoved;

        public Task StartAsync()
        {
            Console.WriteLine($"[bluetooth] {GetType().Name}.StartAsync");
            foreach (var device in DeviceRegistry<TDevice>.Present)
            {
                DeviceAdded?.Invoke(this, new DeviceEventArgs<TDevice>(device));
            }
            DeviceRegistry<TDevice>.Added += device => DeviceAdded?.Invoke(this, new DeviceEventArgs<TDevice>(device));
            DeviceRegistry<TDevice>.Removed += device => DeviceRemoved?.Invoke(this, new DeviceEventArgs<TDevice>(device));
            return Task.CompletedTask;
        }
    }
}

namespace GNAudio.DeviceApis.Bluetooth.Classic
{
    public class DeviceId : DeviceIdBase
    {
        public DeviceId(string id) : base(id) { }
    }

    public class BluetoothDevice : StandInBluetoothDevice
    {
        public BluetoothDevice(string name, string address, int? vendorId, int? productId) : base(name, address, vendorId, productId)
        {
            Id = new DeviceId("classic-" + Address);
        }

        public DeviceId Id { get; }
    }
}

namespace GNAudio.DeviceApis.Bluetooth.Classic.Discovery.Uwp
{
    public class BluetoothClassicDeviceHub : Bluetooth.Discovery.Uwp.BluetoothDeviceHub<BluetoothDevice, DeviceId> { }
}

namespace GNAudio.DeviceApis.Bluetooth.Le
{
    public class DeviceId : DeviceIdBase
    {
        public DeviceId(string id) : base(id) { }
    }

    public class BluetoothLeDevice : StandInBluetoothDevice
    {
        public BluetoothLeDevice(string name, string address, int? vendorId, int? productId) : base(name, address, vendorId, productId)
        {
            Id = new DeviceId("le-" + Address);
        }

        public DeviceId Id { get; }
    }
}

namespace GNAudio.DeviceApis.Bluetooth.Le.Discovery.Uwp
{
    public class BluetoothLeDeviceHub : Bluetooth.Discovery.Uwp.BluetoothDeviceHub<BluetoothLeDevice, DeviceId> { }
}
