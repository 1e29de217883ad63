using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Autofac;
using GNAudio.DeviceApis.Bluetooth;
using Jabra.NET.Sdk;
using NAudio.CoreAudioApi;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZoomIntegration_Part.Tests
{
    /// <summary>
    /// The host's side for the tests: one process-wide container, as in the host, a softphone
    /// connected per test, and the stand-ins set back to an empty machine between tests.
    /// </summary>
    public static class World
    {
        private static ISoftphone softphone;

        /// <summary>Connects a new softphone; keepWorld leaves the devices and Zoom's calls a test set up.</summary>
        public static ISoftphone Connect(bool multiCall, bool keepWorld = false)
        {
            if (!keepWorld)
            {
                Reset();
            }
            ZoomClient.SetMultiCall(multiCall);
            softphone = IocContainer.Container.Resolve<ISoftphone>();
            softphone.Connect();
            return softphone;
        }

        /// <summary>
        /// Zoom's calls are ended as a client would, so the call managers forget them, before the
        /// softphone disconnects and the devices go.
        /// </summary>
        public static void Reset()
        {
            if (softphone != null)
            {
                foreach (var call in Calls())
                {
                    ZoomClient.Act(ZoomClient.UnMute, call.Id);
                    ZoomClient.Act(ZoomClient.UnHold, call.Id);
                    ZoomClient.Act(ZoomClient.OnHook, call.Id);
                }
                Until(() => !softphone.AudioCmdRxQueueHasWorkLeft(), "Zoom's last commands handled");
                softphone.Dispose();
                softphone = null;
            }
            foreach (var device in Headsets.Present) Headsets.Remove(device);
            foreach (var device in BluetoothRadio.Present) BluetoothRadio.Remove(device);
            foreach (var endpoint in AudioEndpoints.All) AudioEndpoints.Remove(endpoint);
            ZoomClient.Reset();
        }

        /// <summary>Waits, at most ten seconds, for a condition the plug-in brings about.</summary>
        public static void Until(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(20);
            }
            Assert.True(condition(), "Timed out waiting for: " + what);
        }

        public record ZoomCall(string Id, ZoomAudioCmdData Status, bool Mute);

        /// <summary>The Zoom client's call table.</summary>
        public static ZoomCall[] Calls() =>
            JsonDocument.Parse(ZoomClient.Calls).RootElement.EnumerateArray()
                .Select(c => new ZoomCall(c.GetProperty("callId").GetString(), (ZoomAudioCmdData)c.GetProperty("audioStatus").GetInt32(), c.GetProperty("mute").GetBoolean()))
                .ToArray();

        public static ZoomCall Call(string id) => Calls().FirstOrDefault(c => c.Id == id);

        /// <summary>A vendor headset with its Windows endpoint, plugged in (through a dongle).</summary>
        public static StandInDevice AddHeadset(string name, string serial, StandInDevice dongle = null)
        {
            AddEndpoints(dongle?.Name ?? name, null);
            return Headsets.AddHeadset(name, 0x1234, 0x2001, serial, dongle);
        }

        /// <summary>Render and capture endpoints sharing one GUID, turned active.</summary>
        public static Guid AddEndpoints(string name, string btAddress)
        {
            var guid = Guid.NewGuid();
            string instanceId = btAddress == null ? null : $@"BTHENUM\{{0000111e-0000-1000-8000-00805f9b34fb}}_LOCALMFG&0002\7&1&0&{btAddress}_C00000000";
            foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
            {
                AudioEndpoints.SetState(AudioEndpoints.Add(name, flow, guid, DeviceState.NotPresent, instanceId), DeviceState.Active);
            }
            return guid;
        }

        /// <summary>
        /// Waits until Zoom's reported commands are taken from the queue; the call managers pass
        /// nothing from the headset to Zoom while some are waiting, as a user pressing at once would find.
        /// </summary>
        public static void Settle() => Until(() => !softphone.AudioCmdRxQueueHasWorkLeft(), "Zoom's commands taken");

        /// <summary>
        /// A headset's first update of each kind after it is made active is ignored for a second,
        /// counted from before the plug-in marks the headset ready; a swap, which has no first
        /// value, waits that second out.
        /// </summary>
        public static void AfterInitialUpdates()
        {
            Until(() => CallManager.ActiveDeviceReady?.IsSet == true, "active headset ready");
            var ready = DateTime.UtcNow;
            Until(() => DateTime.UtcNow - ready > TimeSpan.FromMilliseconds(1100), "initial updates window over");
        }

        public static bool Requested(StandInDevice device, string request) => device.Requests.Any(r => r.Request == request);

        public static ICallManager CallManager => IocContainer.Container.Resolve<ICallManager>();

        public static IProprietaryCallControl ActiveHeadset => CallManager.Headset as IProprietaryCallControl;
    }
}
