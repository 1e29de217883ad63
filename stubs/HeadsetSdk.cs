// Stand-in for the vendor's headset SDK (namespaces Jabra.NET.Sdk.*): USB headsets and dongles
// with their call control and properties. It is a device stand-in: each headset added by a driver
// (the example, a test) keeps its own call state and changes it on each request as a headset
// would. The driver adds and removes headsets and dongles, presses their buttons and sets their
// property values through Headsets. Every request from the plug-in is printed on standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Jabra.NET.Sdk.Core;
using Jabra.NET.Sdk.Core.Types;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using Jabra.NET.Sdk.Properties;

namespace Jabra.NET.Sdk.Core.Types
{
    public enum LogLevel { Info, Error }

    public enum DeviceType { Headset, Dongle }

    public class LogEvent
    {
        public LogEvent(LogLevel level, string message) { Level = level; Message = message; }
        public LogLevel Level { get; }
        public string Message { get; }
        public override string ToString() => Message;
    }

    public interface IDeviceId
    {
        string Id { get; }
    }

    public interface IConnection
    {
        bool IsConnected { get; }
    }

    public interface IDevice
    {
        IDeviceId Id { get; }
        string Name { get; }
        int VendorId { get; }
        int ProductId { get; }
        string SerialNumber { get; }
        DeviceType Type { get; }
        bool IsConnected { get; }
        IObservable<IConnection> ConnectionRemoved { get; }
    }
}

namespace Jabra.NET.Sdk.Core
{
    public interface ISdk
    {
        IObservable<LogEvent> LogEvents { get; }
        IObservable<IDevice> DeviceAdded { get; }
        IObservable<IDevice> DeviceRemoved { get; }
        Task Start();
    }

    public static class Init
    {
        public static ISdk InitManualSdk() => new Sdk();

        /// <summary>Reports the present devices on Start, then each one the driver adds or removes.</summary>
        private class Sdk : ISdk
        {
            private readonly Subject<IDevice> added = new Subject<IDevice>();
            private readonly Subject<IDevice> removed = new Subject<IDevice>();
            private readonly Subject<LogEvent> log = new Subject<LogEvent>();

            public IObservable<LogEvent> LogEvents => log;
            public IObservable<IDevice> DeviceAdded => added;
            public IObservable<IDevice> DeviceRemoved => removed;

            public Task Start()
            {
                log.OnNext(new LogEvent(LogLevel.Info, "stand-in SDK started"));
                Headsets.Attach(added.OnNext, removed.OnNext);
                return Task.CompletedTask;
            }
        }
    }
}

namespace Jabra.NET.Sdk.Modules.EasyCallControl.Types
{
    public enum MuteState { Muted, Unmuted, NoOngoingCalls }

    public enum HoldState { OnHold, NotOnHold, NoOngoingCalls }

    public enum AcceptIncomingCallBehavior { NormalAcceptIncomingCall, EndCurrentCallAndAcceptIncomingCall }

    /// <summary>A headset's call state (each observable gives its current value on subscribe) and its requests.</summary>
    public interface IMultiCallControl
    {
        IConnection Connection { get; }
        IObservable<int> OngoingCalls { get; }
        IObservable<MuteState> MuteState { get; }
        IObservable<HoldState> HoldState { get; }
        IObservable<bool> RingState { get; }
        IObservable<Unit> SwapRequest { get; }
        Task Mute();
        Task Unmute();
        Task Hold();
        Task Resume();
        Task StartCall();
        Task EndCall();
        Task EndAll();
        Task<bool> SignalIncomingCall(int timeoutMs);
        Task AcceptIncomingCall(AcceptIncomingCallBehavior behavior);
        Task RejectIncomingCall();
        Task Teardown(bool reset);
    }
}

namespace Jabra.NET.Sdk.Modules.EasyCallControl
{
    public class EasyCallControlFactory
    {
        /// <summary>
        /// The sdk argument is ignored here, unlike in the SDK, whose factory works through the SDK
        /// it is given. Support and call control come from the StandInDevice that the device
        /// argument is cast to. A device that did not come from this stub throws
        /// InvalidCastException.
        /// </summary>
        public EasyCallControlFactory(ISdk sdk) { }

        public bool SupportsEasyCallControl(IDevice device) => ((StandInDevice)device).SupportsCallControl;

        public Task<IMultiCallControl> CreateMultiCallControl(IDevice device)
        {
            var headset = (StandInDevice)device;
            headset.Print("CreateMultiCallControl");
            return Task.FromResult<IMultiCallControl>(headset);
        }
    }
}

namespace Jabra.NET.Sdk.Properties
{
    public abstract class PropertyValue { }

    public class IntegerPropertyValue : PropertyValue
    {
        public IntegerPropertyValue(int value) { Value = value; }
        public int Value { get; }
        public override string ToString() => Value.ToString();
    }

    public class BooleanPropertyValue : PropertyValue
    {
        public BooleanPropertyValue(bool value) { Value = value; }
        public bool Value { get; }
        public override string ToString() => Value ? "true" : "false";
    }

    public class StringPropertyValue : PropertyValue
    {
        public StringPropertyValue(string value) { Value = value; }
        public string Value { get; }
        public override string ToString() => Value;
    }

    public interface IProperty
    {
        /// <summary>Gives the current value on subscribe, if it has one, then each change.</summary>
        IObservable<PropertyValue> Watch { get; }
        Task<PropertyValue> Get();
    }

    public interface IPropertyMap : IEnumerable<KeyValuePair<string, IProperty>>
    {
        int Count { get; }
        IProperty this[string name] { get; }
    }

    public interface IPropertyFactory
    {
        IEnumerable<string> PropertyNames { get; }
        Task<IPropertyMap> CreateProperties(IDevice device, string[] names);
    }

    public interface IPropertyModule
    {
        Task<IPropertyFactory> CreatePropertyFactory();
    }

    public class PropertyModule : IPropertyModule, IPropertyFactory
    {
        public PropertyModule(ISdk sdk) { }

        public IEnumerable<string> PropertyNames => StandInDevice.PropertyNames;

        public Task<IPropertyFactory> CreatePropertyFactory() => Task.FromResult<IPropertyFactory>(this);

        public Task<IPropertyMap> CreateProperties(IDevice device, string[] names)
        {
            var headset = (StandInDevice)device;
            var unknown = names.FirstOrDefault(n => !StandInDevice.PropertyNames.Contains(n));
            if (unknown != null)
            {
                throw new ArgumentException($"No property '{unknown}'");
            }
            headset.Print("CreateProperties " + string.Join(",", names));
            return Task.FromResult<IPropertyMap>(new PropertyMap(names.ToDictionary(n => n, n => (IProperty)new Property(headset.PropertySubject(n)))));
        }

        private class Property : IProperty
        {
            private readonly ReplaySubject<PropertyValue> subject;
            public Property(ReplaySubject<PropertyValue> subject) { this.subject = subject; }
            public IObservable<PropertyValue> Watch => subject.AsObservable();
            /// <summary>
            /// Get reads no headset here, unlike the SDK's property. It returns the last value the
            /// driver set through SetProperty. If none was set within 100 ms, the task fails with a
            /// TimeoutException.
            /// </summary>
            public Task<PropertyValue> Get() => subject.FirstAsync().Timeout(TimeSpan.FromMilliseconds(100)).ToTask();
        }

        private class PropertyMap : IPropertyMap
        {
            private readonly Dictionary<string, IProperty> properties;
            public PropertyMap(Dictionary<string, IProperty> properties) { this.properties = properties; }
            public int Count => properties.Count;
            public IProperty this[string name] => properties[name];
            public IEnumerator<KeyValuePair<string, IProperty>> GetEnumerator() => properties.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}

namespace Jabra.NET.Sdk
{
    /// <summary>
    /// One headset or dongle. Its calls, ring, mute and hold change on each request as a
    /// headset's would; the Press methods act as the user on its buttons.
    /// </summary>
    public class StandInDevice : IDevice, IMultiCallControl, IConnection
    {
        internal static readonly string[] PropertyNames = { "batteryLevel", "isBatteryLow", "bluetoothLinkQuality", "soundLinkOnline" };

        private readonly object sync = new object();
        private readonly List<bool> callsHeld = new List<bool>();
        private readonly BehaviorSubject<int> ongoingCalls = new BehaviorSubject<int>(0);
        private readonly BehaviorSubject<MuteState> muteState = new BehaviorSubject<MuteState>(Modules.EasyCallControl.Types.MuteState.NoOngoingCalls);
        private readonly BehaviorSubject<HoldState> holdState = new BehaviorSubject<HoldState>(Modules.EasyCallControl.Types.HoldState.NoOngoingCalls);
        private readonly BehaviorSubject<bool> ringState = new BehaviorSubject<bool>(false);
        private readonly Subject<Unit> swapRequest = new Subject<Unit>();
        private readonly Subject<IConnection> connectionRemoved = new Subject<IConnection>();
        private readonly Dictionary<string, ReplaySubject<PropertyValue>> properties;
        private readonly List<(DateTime At, string Request)> requests = new List<(DateTime, string)>();
        private TaskCompletionSource<bool> ring;
        private bool muted;

        internal StandInDevice(string name, int vendorId, int productId, string serialNumber, DeviceType type, StandInDevice dongle, bool supportsCallControl)
        {
            Name = name;
            VendorId = vendorId;
            ProductId = productId;
            SerialNumber = serialNumber;
            Type = type;
            Dongle = dongle;
            SupportsCallControl = supportsCallControl;
            Id = new DeviceId($"{type}-{name}-{serialNumber}");
            properties = PropertyNames.ToDictionary(n => n, n => new ReplaySubject<PropertyValue>(1));
        }

        public IDeviceId Id { get; }
        public string Name { get; }
        public int VendorId { get; }
        public int ProductId { get; }
        public string SerialNumber { get; }
        public DeviceType Type { get; }
        public bool IsConnected { get; private set; } = true;
        public IObservable<IConnection> ConnectionRemoved => connectionRemoved;
        public StandInDevice Dongle { get; }
        public bool SupportsCallControl { get; }

        public int Calls { get { lock (sync) { return callsHeld.Count; } } }
        public bool Ringing { get { lock (sync) { return ring != null; } } }
        public bool Muted { get { lock (sync) { return muted; } } }
        public bool ActiveCallHeld { get { lock (sync) { return callsHeld.Count > 0 && callsHeld.All(h => h); } } }

        /// <summary>Each request the plug-in made, in order, with the time it came.</summary>
        public IReadOnlyList<(DateTime At, string Request)> Requests { get { lock (sync) { return requests.ToList(); } } }

        // IMultiCallControl
        public IConnection Connection => this;
        public IObservable<int> OngoingCalls => ongoingCalls;
        public IObservable<MuteState> MuteState => muteState;
        public IObservable<HoldState> HoldState => holdState;
        public IObservable<bool> RingState => ringState;
        public IObservable<Unit> SwapRequest => swapRequest;

        public Task Mute() => Request("Mute", () => SetMute(true));
        public Task Unmute() => Request("Unmute", () => SetMute(false));
        public Task Hold() => Request("Hold", () => SetHeld(true));
        public Task Resume() => Request("Resume", () => SetHeld(false));
        public Task StartCall() => Request("StartCall", () => AddCall());
        public Task EndCall() => Request("EndCall", EndActiveCall);
        public Task EndAll() => Request("EndAll", () => callsHeld.Clear());
        public Task AcceptIncomingCall(AcceptIncomingCallBehavior behavior) => Request("AcceptIncomingCall " + behavior, () => Answer(true, behavior == AcceptIncomingCallBehavior.EndCurrentCallAndAcceptIncomingCall));
        public Task RejectIncomingCall() => Request("RejectIncomingCall", () => Answer(false, false));
        public Task Teardown(bool reset) => Request("Teardown", () => { });

        public Task<bool> SignalIncomingCall(int timeoutMs)
        {
            TaskCompletionSource<bool> pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Request("SignalIncomingCall", () =>
            {
                ring?.TrySetResult(false);
                ring = pending;
            });
            return pending.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)).ContinueWith(t => t.Status == TaskStatus.RanToCompletion && t.Result);
        }

        // Buttons, pressed by the driver as the user would.
        public void PressAccept() => Change(() => Answer(true, false));
        public void PressReject() => Change(() => Answer(false, false));
        public void PressEnd() => Change(EndActiveCall);
        public void PressMute() => Change(() => SetMute(!muted));
        public void PressHold() => Change(() => SetHeld(true));
        public void PressResume() => Change(() => SetHeld(false));
        public void PressSwap() => swapRequest.OnNext(Unit.Default);

        public void SetProperty(string name, PropertyValue value) => properties[name].OnNext(value);

        internal ReplaySubject<PropertyValue> PropertySubject(string name) => properties[name];

        internal void Print(string request)
        {
            lock (sync)
            {
                requests.Add((DateTime.UtcNow, request));
            }
            Console.WriteLine($"[headset {Name}] {request}");
        }

        internal void Disconnect()
        {
            IsConnected = false;
            connectionRemoved.OnNext(this);
        }

        private Task Request(string name, Action change)
        {
            Print(name);
            Change(change);
            return Task.CompletedTask;
        }

        /// <summary>Applies a change under the lock, then reports every value that changed.</summary>
        private void Change(Action change)
        {
            lock (sync)
            {
                change();
                if (callsHeld.Count == 0)
                {
                    muted = false;
                }
            }
            Publish();
        }

        private void Answer(bool accept, bool endCurrent)
        {
            if (ring == null)
            {
                return;
            }
            ring.TrySetResult(accept);
            ring = null;
            if (accept)
            {
                if (endCurrent)
                {
                    EndActiveCall();
                }
                AddCall();
            }
        }

        /// <summary>A new call is the active one; the others are held.</summary>
        private void AddCall()
        {
            HoldAll();
            callsHeld.Add(false);
        }

        private void HoldAll()
        {
            for (int i = 0; i < callsHeld.Count; i++)
            {
                callsHeld[i] = true;
            }
        }

        private void EndActiveCall()
        {
            int active = callsHeld.IndexOf(false);
            if (callsHeld.Count > 0)
            {
                callsHeld.RemoveAt(active >= 0 ? active : callsHeld.Count - 1);
            }
        }

        private void SetMute(bool mute)
        {
            if (callsHeld.Count > 0)
            {
                muted = mute;
            }
        }

        private void SetHeld(bool held)
        {
            int index = held ? callsHeld.IndexOf(false) : callsHeld.LastIndexOf(true);
            if (index < 0)
            {
                return;
            }
            if (!held)
            {
                HoldAll();
            }
            callsHeld[index] = held;
        }

        private void Publish()
        {
            int calls;
            bool ringing;
            MuteState mute;
            HoldState hold;
            lock (sync)
            {
                calls = callsHeld.Count;
                ringing = ring != null;
                mute = calls == 0 ? Modules.EasyCallControl.Types.MuteState.NoOngoingCalls : muted ? Modules.EasyCallControl.Types.MuteState.Muted : Modules.EasyCallControl.Types.MuteState.Unmuted;
                hold = calls == 0 ? Modules.EasyCallControl.Types.HoldState.NoOngoingCalls : callsHeld.All(h => h) ? Modules.EasyCallControl.Types.HoldState.OnHold : Modules.EasyCallControl.Types.HoldState.NotOnHold;
            }
            PublishIfChanged(ongoingCalls, calls);
            PublishIfChanged(ringState, ringing);
            PublishIfChanged(muteState, mute);
            PublishIfChanged(holdState, hold);
        }

        private static void PublishIfChanged<T>(BehaviorSubject<T> subject, T value)
        {
            if (!EqualityComparer<T>.Default.Equals(subject.Value, value))
            {
                subject.OnNext(value);
            }
        }

        private class DeviceId : IDeviceId
        {
            public DeviceId(string id) { Id = id; }
            public string Id { get; }
            public override bool Equals(object obj) => obj is DeviceId other && other.Id == Id;
            public override int GetHashCode() => Id.GetHashCode();
            public override string ToString() => Id;
        }
    }

    /// <summary>The driver's side: the headsets and dongles that are plugged in.</summary>
    public static class Headsets
    {
        private static readonly object sync = new object();
        private static readonly List<StandInDevice> present = new List<StandInDevice>();
        private static event Action<IDevice> added;
        private static event Action<IDevice> removed;

        public static IReadOnlyList<StandInDevice> Present { get { lock (sync) { return present.ToList(); } } }

        public static StandInDevice Find(string name) => Present.FirstOrDefault(d => d.Name == name);

        public static StandInDevice AddDongle(string name, int vendorId, int productId) => Add(new StandInDevice(name, vendorId, productId, null, DeviceType.Dongle, null, false));

        public static StandInDevice AddHeadset(string name, int vendorId, int productId, string serialNumber, StandInDevice dongle = null, bool supportsCallControl = true) =>
            Add(new StandInDevice(name, vendorId, productId, serialNumber, DeviceType.Headset, dongle, supportsCallControl));

        /// <summary>Unplugs a device; the headsets behind a dongle go after it.</summary>
        public static void Remove(StandInDevice device)
        {
            lock (sync)
            {
                present.Remove(device);
            }
            device.Disconnect();
            removed?.Invoke(device);
            foreach (var behind in Present.Where(d => d.Dongle == device))
            {
                Remove(behind);
            }
        }

        internal static void Attach(Action<IDevice> onAdded, Action<IDevice> onRemoved)
        {
            foreach (var device in Present)
            {
                onAdded(device);
            }
            added += onAdded;
            removed += onRemoved;
        }

        private static StandInDevice Add(StandInDevice device)
        {
            lock (sync)
            {
                present.Add(device);
            }
            added?.Invoke(device);
            return device;
        }
    }
}
