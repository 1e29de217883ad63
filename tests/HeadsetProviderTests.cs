/*
 * Checks how headsets are found, made active and registered with Zoom. Vendor headsets come from
 * World.AddHeadset or Headsets, Bluetooth devices from BluetoothRadio, and audio endpoints are
 * added separately. Each test connects a client, single-call unless it says multiCall: true, then
 * adds devices. It waits until Zoom's registered device, last status or calls show the expected
 * result. Registrations read name|guid|vid|pid, so tests match the name prefix or the whole string
 * once the endpoint GUID is known. Bluetooth headsets without a vendor entry take calls through
 * the Windows VoIP call coordinator.
 */
using System;
using System.Linq;
using GNAudio.DeviceApis.Bluetooth;
using Jabra.NET.Sdk;
using Jabra.NET.Sdk.Properties;
using NAudio.CoreAudioApi;
using Stubs;
using Windows.ApplicationModel.Calls;
using Xunit;

namespace ZoomIntegration_Part.Tests
{
    /// <summary>Headsets found, made active and registered with Zoom, as the host joins them.</summary>
    public class HeadsetProviderTests : IDisposable
    {
        /// <summary>
        /// Used as the dongle's name and to find it in the dongle field of the status sent to Zoom.
        /// </summary>
        private const string RfDongle = "Jabra Link 380";

        public void Dispose() => World.Reset();

        /// <summary>
        /// Single throws if the client has no calls or more than one.
        /// </summary>
        private static string OnlyCall() => World.Calls().Single().Id;

        [Fact]
        public void VendorHeadsetTakesCallsOfASingleCallClient()
        {
            World.Connect(multiCall: false);
            var headset = World.AddHeadset("Evolve", "1");
            // The vendor headset is registered with Zoom under its own name before any call.
            World.Until(() => ZoomClient.RegisteredDevice.StartsWith("Evolve|"), "headset registered with Zoom");

            ZoomClient.Ring();
            World.Until(() => headset.Ringing, "headset rings");
            headset.PressAccept();
            World.Until(() => World.Calls().Single().Status == ZoomAudioCmdData.OffHook, "answered in Zoom");

            // Mute from Zoom without a call id reaches the headset, and the next press of the
            // headset's mute button turns it off again in Zoom.
            ZoomClient.Act(ZoomClient.Mute);
            World.Until(() => headset.Muted, "Zoom's mute on the headset");
            World.Settle();
            headset.PressMute();
            World.Until(() => !World.Calls().Single().Mute, "headset's unmute in Zoom");
            World.Settle();
            // On a single-call client the headset's hold puts the one call on hold in Zoom, and
            // swap then resumes that same call.
            headset.PressHold();
            World.Until(() => World.Calls().Single().Status == ZoomAudioCmdData.Hold, "headset's hold in Zoom");
            World.Settle();
            World.AfterInitialUpdates();
            headset.PressSwap();
            World.Until(() => World.Calls().Single().Status == ZoomAudioCmdData.OffHook, "headset's swap resumes in Zoom");
            World.Settle();
            headset.PressEnd();
            World.Until(() => World.Calls().Length == 0, "headset's end in Zoom");

            ZoomClient.Ring();
            World.Until(() => headset.Ringing, "headset rings again");
            // A ring rejected on the headset removes the call from Zoom.
            headset.PressReject();
            World.Until(() => World.Calls().Length == 0, "headset's reject in Zoom");

            ZoomClient.Dial();
            World.Until(() => headset.Calls == 1, "Zoom's call on the headset");
            // A call dialed in Zoom shows on the headset, and Zoom's OnHook ends it there.
            ZoomClient.Act(ZoomClient.OnHook);
            World.Until(() => headset.Calls == 0, "Zoom's end on the headset");
        }

        [Fact]
        public void HeadsetPluggedInWhileZoomRingsIsRegisteredAndAnswersTheRingOnce()
        {
            World.Connect(multiCall: false);
            ZoomClient.Ring();
            var headset = World.AddHeadset("Evolve", "1");
            // The headset is added while Zoom already rings. It must pick up the ring in both the
            // device and the manager's state, and also be registered.
            World.Until(() => headset.Ringing && World.ActiveHeadset.deviceState.Ring && ZoomClient.RegisteredDevice.StartsWith("Evolve|"), "headset rings, registered with Zoom");

            headset.PressAccept();
            World.Until(() => World.Calls().Single().Status == ZoomAudioCmdData.OffHook, "answered in Zoom");
            World.Settle();
            // The existing ring is answered, not a second call started, so the headset gets no
            // StartCall and has one call.
            Assert.False(World.Requested(headset, "StartCall"));
            Assert.Equal(1, headset.Calls);
        }

        [Fact]
        public void StatusTakesTheGuidOfAnEndpointFoundAfterActivation()
        {
            World.Connect(multiCall: false);
            // The headset is made active before any audio endpoint exists, so the first status has
            // no endpoint GUID to carry.
            Headsets.AddHeadset("Evolve", 0x1234, 0x2001, "1", null);
            World.Until(() => ZoomClient.LastStatus.Contains("name=Evolve"), "status sent");

            var guid = World.AddEndpoints("Evolve", null);
            // Adding the endpoint later must send a fresh status carrying its GUID.
            World.Until(() => ZoomClient.LastStatus.Contains($"guid={guid}"), "status carries the endpoint's GUID");
        }

        [Fact]
        public void BatteryAndLinkBehindADongleReachZoomAndRemovalClearsThem()
        {
            World.Connect(multiCall: false);
            var dongle = Headsets.AddDongle(RfDongle, 0x1234, 0x0380);
            var headset = World.AddHeadset("Evolve", "1", dongle);
            World.Until(() => ZoomClient.LastStatus.Contains($"dongle={RfDongle}"), "status sent");
            // A headset reached through the dongle is reported in range and connected by dongle.
            Assert.Contains("inRange=1 byDongle=1", ZoomClient.LastStatus);

            headset.SetProperty("batteryLevel", new IntegerPropertyValue(55));
            dongle.SetProperty("bluetoothLinkQuality", new StringPropertyValue("high"));
            // A battery level of 55 appears as battery=55, and the dongle's link quality "high"
            // appears as rf=Good.
            World.Until(() => ZoomClient.LastStatus.Contains("battery=55") && ZoomClient.LastStatus.Contains("rf=Good"), "battery and link in Zoom");
            Assert.Contains($"name=Evolve dongle={RfDongle}", ZoomClient.LastStatus);

            Headsets.Remove(dongle);
            // Removing the dongle sends a status with battery=0 and rf=Off for the headset behind
            // it.
            World.Until(() => ZoomClient.LastStatus.Contains("battery=0") && ZoomClient.LastStatus.Contains("rf=Off"), "status cleared");
        }

        [Fact]
        public void RemovingTheActiveHeadsetResetsItAndMakesTheNextActive()
        {
            World.Connect(multiCall: false);
            var first = World.AddHeadset("Evolve", "1");
            World.Until(() => ZoomClient.RegisteredDevice.StartsWith("Evolve|"), "first registered");
            var second = World.AddHeadset("Engage", "2");

            Headsets.Remove(first);
            World.Until(() => ZoomClient.RegisteredDevice.StartsWith("Engage|"), "second registered");
            // The removed active headset gets Teardown, and the next one becomes active and is
            // registered in its place.
            Assert.True(World.Requested(first, "Teardown"));
            Assert.Equal("Engage", World.CallManager.Headset.Name);
        }

        [Fact]
        public void BluetoothHeadsetTakesCallsThroughTheWindowsCallUi()
        {
            World.Connect(multiCall: false);
            // The endpoint address has no colons while the radio's has them; both must match the
            // same device for its name to be registered.
            World.AddEndpoints("Bud", "001122AABBCC");
            BluetoothRadio.AddClassic("Bud", "00:11:22:AA:BB:CC", 0x1234, 0x3000);
            // The name part comes from the endpoint; a Bluetooth device without one registers with
            // an empty name, as the test of a later endpoint shows.
            World.Until(() => ZoomClient.RegisteredDevice.StartsWith("Bud|"), "registered with Zoom");
            var coordinator = VoipCallCoordinator.GetDefault();

            string call = ZoomClient.Ring();
            // The call must have an answer listener before RequestAnswer, because a request with
            // no listener raises nothing.
            World.Until(() => coordinator.CurrentCall?.State == VoipPhoneCallState.Incoming && coordinator.CurrentCall.Listened, "Windows incoming call");
            coordinator.CurrentCall.RequestAnswer();
            World.Until(() => World.Call(call)?.Status == ZoomAudioCmdData.OffHook, "answered in Zoom");
            World.Until(() => coordinator.CurrentCall.State == VoipPhoneCallState.Active, "Windows call active");

            coordinator.CurrentCall.RequestHold();
            World.Until(() => World.Call(call).Status == ZoomAudioCmdData.Hold, "held in Zoom");
            coordinator.CurrentCall.RequestResume();
            World.Until(() => World.Call(call).Status == ZoomAudioCmdData.OffHook, "resumed in Zoom");

            var microphone = AudioEndpoints.Find("Bud").First(e => e.DataFlow == DataFlow.Capture);
            // Muting the capture endpoint directly mutes the call in Zoom.
            microphone.AudioEndpointVolume.Mute = true;
            World.Until(() => World.Call(call).Mute, "endpoint mute in Zoom");
            World.Settle();
            // Unmuting in the Windows call UI clears both the Zoom call's mute and the endpoint's
            // mute.
            coordinator.RequestMute(false);
            World.Until(() => !World.Call(call).Mute && !microphone.AudioEndpointVolume.Mute, "system unmute on endpoint and in Zoom");
            World.Settle();
            ZoomClient.Act(ZoomClient.Mute, call);
            // Zoom's mute reaches both the endpoint and the coordinator.
            World.Until(() => microphone.AudioEndpointVolume.Mute && coordinator.Muted, "Zoom's mute on endpoint and Windows");

            coordinator.CurrentCall.RequestEnd();
            World.Until(() => World.Calls().Length == 0, "ended in Zoom");

            ZoomClient.Ring();
            World.Until(() => coordinator.CurrentCall.State == VoipPhoneCallState.Incoming && coordinator.CurrentCall.Listened, "rings again");
            // Rejecting from the Windows call UI removes the ringing call from Zoom.
            coordinator.CurrentCall.RequestReject();
            World.Until(() => World.Calls().Length == 0, "rejected in Zoom");
        }

        [Fact]
        public void EndpointTurningActiveLaterGetsItsGuidRegistered()
        {
            World.Connect(multiCall: false);
            BluetoothRadio.AddClassic("Bud", "001122AABBCC", 0x1234, 0x3000);
            World.Until(() => World.CallManager.Headset?.Name == "Bud", "Bud active");
            // Before any endpoint, the registration has an empty name and an all-zero GUID with
            // the radio's vid and pid.
            Assert.Equal("|00000000-0000-0000-0000-000000000000|0x1234|0x3000", ZoomClient.RegisteredDevice);

            var guid = World.AddEndpoints("Bud", "001122AABBCC");
            // An endpoint with the same address causes a second registration with the name and
            // GUID.
            World.Until(() => ZoomClient.RegisteredDevice == $"Bud|{guid}|0x1234|0x3000", "registered again with the GUID");
        }

        [Fact]
        public void SecondBluetoothLinkJoinsTheEntryAndTheHeadsetStaysUntilItsLastLinkGoes()
        {
            World.Connect(multiCall: false);
            var classic = BluetoothRadio.AddClassic("Bud", "001122AABBCC", 0x1234, 0x3000);
            World.Until(() => World.CallManager.Headset?.Name == "Bud", "Bud active");
            var control = World.CallManager.Headset;
            var le = BluetoothRadio.AddLe("Bud", "001122AABBCC", 0x1234, 0x3000);
            // A Low Energy link with the same address joins the existing entry, not a new headset.
            World.Until(() => ((NativeBtDeviceInfo)control.AudioDeviceInfo).IsLeBluetooth, "LE link joined");

            BluetoothRadio.Remove(classic);
            World.Until(() => !((NativeBtDeviceInfo)control.AudioDeviceInfo).IsClassicBluetooth, "Classic link left");
            // The same control object stays active while one link remains, and it goes only when
            // the last link is removed.
            Assert.Same(control, World.CallManager.Headset);
            BluetoothRadio.Remove(le);
            World.Until(() => World.CallManager.Headset == null, "headset gone with its last link");
        }

        [Fact]
        public void VendorHeadsetAfterABluetoothOneFollowsZoomsCallsOfAMultiCallClient()
        {
            World.Connect(multiCall: true);
            string call = ZoomClient.Dial();
            World.Settle();
            var bud = BluetoothRadio.AddClassic("Bud", "001122AABBCC", 0x1234, 0x3000);
            World.Until(() => World.CallManager.Headset?.Name == "Bud", "Bud active");
            // The Zoom call ends while the Bluetooth headset is active, before the vendor headset
            // arrives.
            ZoomClient.Act(ZoomClient.OnHook, call);
            World.Settle();

            BluetoothRadio.Remove(bud);
            World.Until(() => World.CallManager.Headset == null, "Bud gone");
            var headset = World.AddHeadset("Evolve", "1");
            World.Until(() => ZoomClient.RegisteredDevice.StartsWith("Evolve|"), "vendor headset active");
            // The vendor headset that becomes active afterwards must not be asked to start the
            // ended call.
            Assert.False(World.Requested(headset, "StartCall"));
        }

        [Fact]
        public void VendorEntryWinsOverTheSameHeadsetsNativeOne()
        {
            World.Connect(multiCall: false);
            BluetoothRadio.AddClassic("Evolve", "001122AABBCC", 0x1234, 0x2001);
            World.Until(() => World.CallManager.Headset?.IsNativeBluetoothDevice == true, "native entry active");

            World.AddHeadset("Evolve", "001122AABBCC");
            // A vendor entry with the same address as the active native one takes over, and native
            // Bluetooth handling is turned off.
            World.Until(() => World.CallManager.Headset?.IsNativeBluetoothDevice == false, "vendor entry active");
            Assert.False(World.CallManager.UseNativeBt);

            BluetoothRadio.Remove(BluetoothRadio.Present.Single());
            BluetoothRadio.AddClassic("Evolve", "001122AABBCC", 0x1234, 0x2001);
            Headsets.Remove(Headsets.Find("Evolve"));
            // Once the vendor entry is removed, the re-added native entry becomes active again.
            World.Until(() => World.CallManager.Headset?.IsNativeBluetoothDevice == true, "native entry active once the vendor one is gone");
        }
    }
}
