// Stand-in for Windows audio endpoints (namespaces NAudio.CoreAudioApi and .Interfaces): the real
// package only wraps Windows Core Audio, which does not exist here. It holds the endpoints that a
// driver (the example, a test) adds through AudioEndpoints: id with a GUID, friendly name, flow,
// state and properties such as the instance id. Muting an endpoint raises its volume notification;
// changing its state notifies the registered clients. Each mute the plug-in sets is printed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    /// <summary>
    /// Only Active and NotPresent exist in this stub; NAudio's DeviceState also has Disabled,
    /// Unplugged and All.
    /// </summary>
    [Flags]
    public enum DeviceState { Active = 1, NotPresent = 4 }

    /// <summary>
    /// Role has no members in this stub, whereas NAudio's Role has Console, Multimedia and
    /// Communications.
    /// </summary>
    public enum Role { }

    public struct PropertyKey
    {
        public Guid formatId;
        public int propertyId;

        public PropertyKey(Guid formatId, int propertyId)
        {
            this.formatId = formatId;
            this.propertyId = propertyId;
        }
    }

    public class PropertyStoreProperty
    {
        public PropertyStoreProperty(object value) { Value = value; }
        public object Value { get; }
    }

    public class PropertyStore
    {
        private readonly Dictionary<PropertyKey, object> values = new Dictionary<PropertyKey, object>();
        public bool Contains(PropertyKey key) => values.ContainsKey(key);
        /// <summary>
        /// A key that is not stored throws KeyNotFoundException in this stub, unlike NAudio, whose
        /// indexer gives null.
        /// </summary>
        public PropertyStoreProperty this[PropertyKey key] => new PropertyStoreProperty(values[key]);
        internal void Set(PropertyKey key, object value) => values[key] = value;
    }

    public class AudioVolumeNotificationData
    {
        public AudioVolumeNotificationData(bool muted) { Muted = muted; }
        public bool Muted { get; }
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioEndpointVolume
    {
        private readonly string endpointName;
        private bool mute;

        internal AudioEndpointVolume(string endpointName) { this.endpointName = endpointName; }

        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification;

        /// <summary>Setting a new value raises OnVolumeNotification, as the operating system does.</summary>
        public bool Mute
        {
            get => mute;
            set
            {
                Console.WriteLine($"[audio endpoint {endpointName}] Mute = {value}");
                if (mute != value)
                {
                    mute = value;
                    OnVolumeNotification?.Invoke(new AudioVolumeNotificationData(value));
                }
            }
        }
    }

    public class MMDevice
    {
        internal MMDevice(string id, string friendlyName, DataFlow flow, DeviceState state)
        {
            ID = id;
            DeviceFriendlyName = friendlyName;
            DataFlow = flow;
            State = state;
            AudioEndpointVolume = new AudioEndpointVolume(friendlyName);
        }

        public string ID { get; }
        public string DeviceFriendlyName { get; }
        public DataFlow DataFlow { get; }
        public DeviceState State { get; internal set; }
        public PropertyStore Properties { get; } = new PropertyStore();
        public AudioEndpointVolume AudioEndpointVolume { get; }
        public override string ToString() => DeviceFriendlyName;
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> devices;
        internal MMDeviceCollection(List<MMDevice> devices) { this.devices = devices; }
        public int Count => devices.Count;
        public MMDevice this[int index] => devices[index];
        public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDeviceEnumerator : IDisposable
    {
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
            new MMDeviceCollection(AudioEndpoints.All.Where(d => d.DataFlow == dataFlow && (d.State & stateMask) != 0).ToList());

        /// <summary>
        /// Always returns 0 in this stub, whereas NAudio returns the HRESULT from Core Audio's
        /// registration.
        /// </summary>
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client) => AudioEndpoints.Register(client, true);

        public int UnregisterEndpointNotificationCallback(IMMNotificationClient client) => AudioEndpoints.Register(client, false);

        /// <summary>
        /// Empty in this stub, whereas NAudio's Dispose releases the underlying Core Audio
        /// enumerator.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>The driver's side: the endpoints the operating system has.</summary>
    public static class AudioEndpoints
    {
        /// <summary>PKEY_Device_InstanceId, the endpoint's Plug and Play instance id.</summary>
        public static readonly PropertyKey InstanceIdKey = new PropertyKey(new Guid("b3f8fa53-0004-438e-9003-51a46e139bfc"), 39);

        private static readonly object sync = new object();
        private static readonly List<MMDevice> endpoints = new List<MMDevice>();
        private static readonly List<IMMNotificationClient> clients = new List<IMMNotificationClient>();

        public static List<MMDevice> All { get { lock (sync) { return endpoints.ToList(); } } }

        /// <summary>Adds an endpoint whose id carries the GUID, as "{0.0.0.00000000}.{guid}" for render, "{0.0.1.00000000}.{guid}" for capture.</summary>
        public static MMDevice Add(string friendlyName, DataFlow flow, Guid guid, DeviceState state, string instanceId)
        {
            var device = new MMDevice($"{{0.0.{(flow == DataFlow.Capture ? 1 : 0)}.00000000}}.{guid:B}", friendlyName, flow, state);
            if (instanceId != null)
            {
                device.Properties.Set(InstanceIdKey, instanceId);
            }
            lock (sync)
            {
                endpoints.Add(device);
            }
            return device;
        }

        public static void Remove(MMDevice device)
        {
            lock (sync)
            {
                endpoints.Remove(device);
            }
            SetState(device, DeviceState.NotPresent);
        }

        public static void SetState(MMDevice device, DeviceState state)
        {
            device.State = state;
            List<IMMNotificationClient> registered;
            lock (sync)
            {
                registered = clients.ToList();
            }
            registered.ForEach(c => c.OnDeviceStateChanged(device.ID, state));
        }

        public static IReadOnlyList<MMDevice> Find(string friendlyName) => All.Where(d => d.DeviceFriendlyName == friendlyName).ToList();

        internal static int Register(IMMNotificationClient client, bool add)
        {
            lock (sync)
            {
                if (add)
                {
                    clients.Add(client);
                }
                else
                {
                    clients.Remove(client);
                }
            }
            return 0;
        }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    /// <summary>
    /// Declares only the state-change callback, whereas NAudio's IMMNotificationClient also has
    /// device-added, device-removed, default-device-changed and property-value-changed callbacks.
    /// </summary>
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
    }
}
