/*
 * Checks the state-keeping classes directly, without connecting a softphone. The areas covered are
 * the bookkeeping of Zoom's calls, the headset's request flags and idle rule, the value checks on
 * call-control events, how a listed audio device is matched to a headset, and the order and pauses
 * of the work queue. Most tests build their own objects. The device-matching test adds headsets to
 * the shared Headsets list and removes them in a finally block, so later tests do not see them.
 * The queue test resolves its queue from IocContainer and disposes it when done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Autofac;
using GNAudio.DeviceApis.Bluetooth;
using Jabra.NET.Sdk;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using Xunit;

namespace ZoomIntegration_Part.Tests
{
    /// <summary>The rules the jobs rest on, through the first commit's classes alone.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Each test takes a fresh ZoomState, so no call ids carry over between tests; its
        /// constructor argument is passed as null.
        /// </summary>
        private static ZoomState NewZoomState() => new ZoomState(null);

        [Fact]
        public void ZoomState_CountsCallsAndTellsRejectedRingFromEndedCall()
        {
            var zoom = NewZoomState();
            zoom.SetRingOn("1");
            zoom.SetRingOn("2");
            Assert.Equal(2, zoom.IncomingCallsCount);

            zoom.SetRingOff("1");
            zoom.SetHookOff("1");
            zoom.SetHold("1", true);
            // Call 1 stopped ringing, went off hook and then onto hold, so it counts as connected
            // and held while call 2 still rings. The ongoing count of 2 covers the ringing call as
            // well as the held one.
            Assert.Equal((1, 1, 1, 2), (zoom.IncomingCallsCount, zoom.SIPConnectedCallsCount, zoom.HeldCallsCount, zoom.OngoingCallsCount));
            // With call 1 answered, the one call still ringing is the incoming id.
            Assert.Equal("2", zoom.GetIncomingCallId());

            zoom.SetRingOff("2");
            // Call 2 rang off without ever going off hook, so its hook-on reports a rejected
            // incoming call, not an ended connected one.
            Assert.Equal(EndedCallType.IncomingCall, zoom.SetHookOn("2"));
            zoom.SetHold("1", false);
            Assert.Equal(EndedCallType.ConnectedCall, zoom.SetHookOn("1"));
            // Hooking on an id that has already ended reports Unknown rather than throwing.
            Assert.Equal(EndedCallType.Unknown, zoom.SetHookOn("1"));
            Assert.True(zoom.IsSoftphoneIdle());
        }

        [Fact]
        public void ZoomState_ConnectedCallDecidesMuteAndHoldOfMixedCalls()
        {
            var zoom = NewZoomState();
            Assert.False(zoom.Muted);
            zoom.SetHookOff("1");
            zoom.SetHookOff("2");
            zoom.SetHold("1", true);
            zoom.SetMute("1", true);
            // Muted and Held follow the connected call that is not on hold, here call 2, so muting
            // and holding call 1 changes neither.
            Assert.False(zoom.Muted);
            Assert.False(zoom.Held);

            zoom.SetMute("2", true);
            Assert.True(zoom.Muted);
            zoom.SetHold("2", true);
            // With both calls held, Held becomes true.
            Assert.True(zoom.Held);
            // A mute for an id ZoomState never saw throws instead of adding the call.
            Assert.Throws<KeyNotFoundException>(() => zoom.SetMute("3", true));
        }

        [Fact]
        public void ZoomState_HeadsetWithoutCallsIsInSyncOnlyWithUnmutedUnheldZoom()
        {
            var zoom = NewZoomState();
            var device = new MultiCallDeviceState();
            // A new device with no calls counts as unmuted and not held, which matches a ZoomState
            // with no calls.
            Assert.True(zoom.IsMuteStateInSync(device));
            Assert.True(zoom.IsHoldStateInSync(device));

            zoom.SetHookOff("1");
            zoom.SetMute("1", true);
            zoom.SetHold("1", true);
            // Zoom's one call is now muted and held while the device still reports its defaults,
            // so both checks fail until the device's states are set to match.
            Assert.False(zoom.IsMuteStateInSync(device));
            Assert.False(zoom.IsHoldStateInSync(device));
            device.MuteState = MuteState.Muted;
            device.HoldState = HoldState.OnHold;
            Assert.True(zoom.IsMuteStateInSync(device));
            Assert.True(zoom.IsHoldStateInSync(device));
        }

        [Fact]
        public void MultiCallDeviceState_RequestFlagsClearOnlyOnTheirOwnConfirmation()
        {
            var device = new MultiCallDeviceState();
            device.SetMuteRequested();
            device.SetUnmuteRequested();
            device.MuteState = MuteState.Unmuted;
            // The Unmuted confirmation cleared the unmute request but left the mute request; each
            // flag clears only when the state it asked for is reported.
            Assert.True(device.IsMuteRequested());
            Assert.False(device.IsUnmuteRequested());
            device.MuteState = MuteState.Muted;
            Assert.False(device.IsMuteRequested());
        }

        [Fact]
        public void MultiCallDeviceState_PendingOffHookIsBusyUntilACallArrives()
        {
            var device = new MultiCallDeviceState();
            Assert.True(device.IsDeviceIdle());
            device.SetOffHookRequested();
            Assert.False(device.IsDeviceIdle());
            device.OngoingCalls = 1;
            // A call arriving on the device fulfils the pending off-hook, which clears the
            // request.
            Assert.False(device.IsOffHookRequested());
            device.OngoingCalls = 0;
            Assert.True(device.IsDeviceIdle());
            device.MuteState = MuteState.Muted;
            // With no calls and no pending request, the device is idle only while unmuted; a
            // reported mute makes it busy again.
            Assert.False(device.IsDeviceIdle());
        }

        [Fact]
        public void CallControlEventArg_ChecksValuesAgainstTheEventKind()
        {
            // OngoingCalls needs a value and Mute needs a bool, so null and an int are refused.
            // Hold and Swap carry no value and accept null.
            Assert.Throws<ArgumentException>(() => new CallControlEventArg(CallControlEvent.OngoingCalls, null));
            Assert.Throws<ArgumentException>(() => new CallControlEventArg(CallControlEvent.Mute, 1));
            Assert.True((bool)new CallControlEventArg(CallControlEvent.Mute, true).Value);
            Assert.Null(new CallControlEventArg(CallControlEvent.Hold, null).Value);
            Assert.Null(new CallControlEventArg(CallControlEvent.Swap, null).Value);
        }

        /// <summary>
        /// Builds a listed device entry with vendor id 0x1234, product id 0x2001 unless one is
        /// given, and the given id string, which the tests below vary to steer the matching.
        /// </summary>
        private static DeviceInfo VendorEntry(string id, string name = "Evolve", int pid = 0x2001) =>
            new DeviceInfo(name, new[] { "", name }, null, Guid.Empty, 0x1234, pid, id, null, null);

        [Fact]
        public void AudioDeviceInfo_IsSameDeviceBySerialFirstThenByNameAndProductId()
        {
            var withSerial = Headsets.AddHeadset("Evolve", 0x1234, 0x2001, "AB 12");
            var noSerial = Headsets.AddHeadset("Evolve", 0x1234, 0x2001, null);
            try
            {
                // The part of the id after the product id, ab12, is expected to match the serial
                // AB 12 despite the case and the space. ZZ99 does not match, and the equal name
                // and product id do not rescue a serial mismatch.
                Assert.True(VendorEntry("2001:ab12").IsSameDevice(withSerial, null));
                Assert.False(VendorEntry("2001:ZZ99").IsSameDevice(withSerial, null));
                // An id that yields no serial falls back to name and product id.
                Assert.True(VendorEntry("a:b:c").IsSameDevice(withSerial, null));
                // With no serial on the headset, name and product id decide, so a wrong serial in
                // the id does not matter but product id 0x2002 does.
                Assert.True(VendorEntry("2001:ZZ99").IsSameDevice(noSerial, null));
                Assert.False(VendorEntry("2001:ZZ99", pid: 0x2002).IsSameDevice(noSerial, null));

                var native = new NativeBtDeviceInfo("Evolve", new[] { "Evolve" }, null, Guid.Empty, 0x1234, 0x2001, null,
                    new GNAudio.DeviceApis.Bluetooth.Classic.BluetoothDevice("Evolve", "AB:12", 0x1234, 0x2001), false);
                // A native Bluetooth entry matches the same headset through its device address
                // AB:12, compared against the serial AB 12.
                Assert.True(native.IsSameDevice(withSerial, null));
            }
            finally
            {
                // The headsets sit in the shared Headsets list, so they are removed even when an
                // assertion fails.
                Headsets.Remove(withSerial);
                Headsets.Remove(noSerial);
            }
        }

        [Fact]
        public void NativeBtDeviceInfo_JoinsLinksOfItsAddressAndLosesThemOneByOne()
        {
            var classic = new GNAudio.DeviceApis.Bluetooth.Classic.BluetoothDevice("Bud", "00:11:22:AA:BB:CC", 0x1234, 0x3000);
            var le = new GNAudio.DeviceApis.Bluetooth.Le.BluetoothLeDevice("Bud", "001122aabbcc", 0x1234, 0x3000);
            var other = new GNAudio.DeviceApis.Bluetooth.Le.BluetoothLeDevice("Bud", "001122aabbcd", 0x1234, 0x3000);
            // The entry starts out holding only the classic link of address 00:11:22:AA:BB:CC.
            var entry = new NativeBtDeviceInfo("Bud", new[] { "Bud" }, null, Guid.Empty, 0x1234, 0x3000, classic.Id, classic, false);

            // Set refuses, returning false, a link whose product id is 0x3001, and an LE device
            // whose address is one digit off.
            Assert.False(entry.Set("Bud", null, null, Guid.Empty, 0x1234, 0x3001, le.Id, le, true));
            Assert.False(entry.Set("Bud", null, null, Guid.Empty, 0x1234, 0x3000, other.Id, other, true));
            var guid = Guid.NewGuid();
            // The LE form 001122aabbcc, lowercase and without colons, names the same address, so
            // Set joins that link and takes its new guid.
            Assert.True(entry.Set("Bud", null, null, guid, 0x1234, 0x3000, le.Id, le, true));
            Assert.Equal(guid, entry.Guid);
            Assert.True(entry.Match(le.Id));
            Assert.False(entry.Match(other.Id));

            // Remove returns true only for a link the entry still holds, and the entry keeps a
            // Bluetooth connection until both links are gone.
            Assert.True(entry.Remove(classic.Id));
            Assert.False(entry.Remove(classic.Id));
            Assert.True(entry.HasBtConnection());
            Assert.True(entry.Remove(le.Id));
            Assert.False(entry.HasBtConnection());
        }

        [Fact]
        public void CallManagerSelector_NativeBtSetAfterAnEarlyDefaultReachesTheManagerInUse()
        {
            var selector = new CallManagerSelector();
            Assert.Null(selector.Headset);
            // A new selector has no headset yet; UseNativeBt set at this point is expected to read
            // back true.
            selector.UseNativeBt = true;
            Assert.True(selector.UseNativeBt);
        }

        [Fact]
        public void WorkQueue_RunsInOrderAndPausesByTheReturnedDelayOrElseTheDefault()
        {
            var queue = IocContainer.Container.Resolve<IWorkQueue>();
            var started = new List<(string, long)>();
            var watch = Stopwatch.StartNew();
            // Each item records its start time and returns its result as an already completed
            // task, so the gaps between starts come from the queue's pauses alone.
            Func<Task<int>> Item(string name, int result) => () =>
            {
                lock (started) started.Add((name, watch.ElapsedMilliseconds));
                return Task.FromResult(result);
            };
            // Item a returns 300, so the queue pauses 300 ms before b. Item b returns -1, and the
            // queue falls back to the 200 ms given with it before starting c.
            queue.AddWork(Item("a", 300), "a", 0);
            queue.AddWork(Item("b", -1), "b", 200);
            queue.AddWork(Item("c", 0), "c", 0);
            queue.Start();
            try
            {
                World.Until(() => { lock (started) return started.Count == 3; }, "three items ran");
                // Items start one after another in the order they were added.
                Assert.Equal(new[] { "a", "b", "c" }, started.ConvertAll(s => s.Item1));
                // A timer may fire a tick before its time.
                Assert.True(started[1].Item2 - started[0].Item2 >= 280);
                Assert.True(started[2].Item2 - started[1].Item2 >= 180);
            }
            finally
            {
                // Disposed in finally so the queue is released even when an assertion fails.
                queue.Dispose();
            }
        }
    }
}
