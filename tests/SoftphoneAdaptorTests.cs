/*
 * Drives the softphone as the host would: it resolves the softphone from IocContainer, connects
 * it, then calls the host actions or scripts the Zoom client and headsets. The tests check what
 * reaches Zoom's call table, the headset's requests, Windows' call and the status messages. Each
 * test instance runs World.Reset when disposed, and most tests also start through World.Connect or
 * World.Reset, so each test meets an empty set of devices and calls. Waits go through World.Until
 * because Zoom's commands and device events are handled through the softphone's queue rather than
 * on the test's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using GNAudio.DeviceApis.Bluetooth;
using Stubs;
using Windows.ApplicationModel.Calls;
using Xunit;

namespace ZoomIntegration_Part.Tests
{
    /// <summary>The plug-in's start and Zoom's commands, through IocContainer's ISoftphone.</summary>
    public class SoftphoneAdaptorTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so every test ends
        /// with Zoom's calls ended and the devices removed.
        /// </summary>
        public void Dispose() => World.Reset();

        [Fact]
        public void ConnectChoosesTheCallManagerFromTheClientAndDisconnectStops()
        {
            World.Reset();
            var messages = new List<string>();
            // The client's call mode is set before Connect, which uses it to choose the call
            // manager.
            ZoomClient.SetMultiCall(false);
            var softphone = IocContainer.Container.Resolve<ISoftphone>();
            softphone.StatusMessageUpdate += (s, e) => messages.Add(e.Message);

            softphone.Connect();
            Assert.Contains("single-call", messages.Last());
            // A single-call client selects the legacy manager, and that manager points back to the
            // softphone that owns it.
            Assert.True(((CallManagerSelector)softphone.CallManager).UseLegacy);
            Assert.Same(softphone, softphone.CallManager.Softphone);

            softphone.Disconnect();
            Assert.Equal("Disconnected from Zoom.", messages.Last());
            // Disconnect drops that back-reference, and the same softphone can connect again after
            // the client switches to multi-call.
            Assert.Null(softphone.CallManager.Softphone);

            ZoomClient.SetMultiCall(true);
            softphone.Connect();
            Assert.Contains("multi-call", messages.Last());
            Assert.False(((CallManagerSelector)softphone.CallManager).UseLegacy);
            softphone.Dispose();
        }

        [Fact]
        public void ConnectWithoutZoomRunningSaysSoAndStops()
        {
            World.Reset();
            // With Zoom not running, Connect reports that once and adds no other status message.
            ZoomClient.SetRunning(false);
            var messages = new List<string>();
            using (var softphone = IocContainer.Container.Resolve<ISoftphone>())
            {
                softphone.StatusMessageUpdate += (s, e) => messages.Add(e.Message);
                softphone.Connect();
                Assert.Equal(new[] { "Zoom is not running or its audio SDK could not be initialized." }, messages);
                Assert.False(softphone.IsSoftphoneInstalled());
            }
        }

        [Fact]
        public void ZoomCommandsReachTheCallManagerInOrderEachAfterTheReturnedDelay()
        {
            var softphone = World.Connect(multiCall: true);
            var headset = World.AddHeadset("Evolve", "1");
            World.Until(() => World.ActiveHeadset != null, "headset active");

            // The dial and the mute come from Zoom, so they pass through the command queue before
            // reaching the headset as StartCall and Mute requests.
            string call = ZoomClient.Dial();
            ZoomClient.Act(ZoomClient.Mute, call);

            World.Until(() => World.Requested(headset, "Mute"), "mute reached the headset");
            var requests = headset.Requests;
            var startCall = requests.First(r => r.Request == "StartCall");
            var mute = requests.First(r => r.Request == "Mute");
            // The off-hook's handling returns 600 ms, which the queue waits before the mute.
            Assert.True(mute.At - startCall.At >= TimeSpan.FromMilliseconds(550), $"{(mute.At - startCall.At).TotalMilliseconds} ms");
            Assert.True(softphone.CallManager.ZoomState.Muted);
        }

        [Fact]
        public void HostActionsReachZoomWithAndWithoutCallId()
        {
            var softphone = World.Connect(multiCall: true);
            string first = ZoomClient.Ring();
            string second = ZoomClient.Ring();

            // Accepting by id answers only the second ringing call; the first keeps ringing.
            softphone.AcceptCall(second);
            Assert.Equal(ZoomAudioCmdData.OffHook, World.Call(second).Status);
            Assert.Equal(ZoomAudioCmdData.RingOn, World.Call(first).Status);
            softphone.SetMicrophoneMute(second, true);
            Assert.True(World.Call(second).Mute);

            // Without an id, AcceptCall answers the call still ringing, and Zoom puts the
            // previously connected call on hold. EndCall without an id then ends the newly
            // answered call, which drops out of Zoom's table.
            softphone.AcceptCall();
            Assert.Equal(ZoomAudioCmdData.OffHook, World.Call(first).Status);
            Assert.Equal(ZoomAudioCmdData.Hold, World.Call(second).Status);
            softphone.EndCall();
            Assert.Null(World.Call(first));
            // Only the held call remains; the wait lets the call manager catch up with Zoom's
            // reports.
            World.Until(() => softphone.CallManager.ZoomState.OngoingCallsCount == 1, "the call manager saw the calls");
        }

        [Fact]
        public void AfterAReconnectABluetoothHeadsetGetsANewWindowsCallForZoomsCall()
        {
            var softphone = World.Connect(multiCall: false);
            // The endpoints carry the headset's Bluetooth address, which, together with the
            // classic radio device, lets the plug-in register it with Zoom under its name.
            World.AddEndpoints("Bud", "001122AABBCC");
            BluetoothRadio.AddClassic("Bud", "00:11:22:AA:BB:CC", 0x1234, 0x3000);
            World.Until(() => ZoomClient.RegisteredDevice.StartsWith("Bud|"), "registered with Zoom");
            var coordinator = VoipCallCoordinator.GetDefault();
            ZoomClient.Dial();
            World.Until(() => coordinator.CurrentCall?.State == VoipPhoneCallState.Active, "Windows call active");
            var first = coordinator.CurrentCall;

            softphone.Disconnect();
            softphone.Connect();
            // After the reconnect, Zoom's same call is expected to appear in Windows as a
            // different call object that becomes active.
            World.Until(() => coordinator.CurrentCall != first && coordinator.CurrentCall.State == VoipPhoneCallState.Active, "a new Windows call");
        }

        /// <summary>
        /// Runs once with the single-call manager and once with the multi-call one.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HangUpThatFailsInZoomTakesTheHeadsetBackIntoTheCall(bool multiCall)
        {
            World.Connect(multiCall);
            var headset = World.AddHeadset("Evolve", "1");
            World.Until(() => ZoomClient.RegisteredDevice.StartsWith("Evolve|"), "headset active");
            string call = ZoomClient.Dial();
            World.Until(() => headset.Calls == 1, "call on the headset");
            // Settle lets Zoom's off-hook report leave the queue, since headset input is not
            // passed on to Zoom while Zoom's commands wait.
            World.Settle();

            ZoomClient.Act(ZoomClient.HookOnFailed, call);
            World.Settle();
            headset.PressEnd();
            // Zoom reported that its hang-up failed, so the headset's end press is expected to
            // bring a second StartCall, putting the headset back into the call that Zoom still
            // holds off hook.
            World.Until(() => headset.Requests.Count(r => r.Request == "StartCall") == 2 && headset.Calls == 1, "headset back in the call");
            Assert.Equal(ZoomAudioCmdData.OffHook, World.Call(call).Status);
        }

        [Fact]
        public void ZoomsChangedAudioDeviceIsToldToTheHost()
        {
            var softphone = World.Connect(multiCall: true);
            var changes = new List<OnAudioDeviceChangedUpdateArgs>();
            softphone.OnAudioDeviceChangedUpdate += (s, e) => { lock (changes) changes.Add(e); };
            var guid = Guid.NewGuid();

            // Registering returns true, and the two rings that follow produce exactly one
            // device-changed update. It carries the registered name, the guid as a string, and the
            // vid and pid strings as given.
            Assert.True(softphone.RegisterAudioDevice("Evolve", guid, "0x1234", "0x2001"));
            ZoomClient.Ring();
            ZoomClient.Ring();

            var change = Assert.Single(changes);
            Assert.Equal(("Evolve", guid.ToString(), "0x1234", "0x2001"), (change.DeviceName, change.DeviceGuid, change.UsbVid, change.UsbPid));
        }
    }
}
