/*
 * Drives the multi-call manager end to end through World. It connects a multi-call Zoom client and
 * adds a vendor headset. Each test acts as the user on one side, through headset buttons or the
 * Zoom client, and waits until the other side shows the result. ConnectWithHeadset and
 * RingAndAnswerOnHeadset build the common starting points. Tests that need Zoom calls before the
 * softphone connects reset the world, create the calls and then connect with keepWorld: true.
 * Assertions check the resulting state and also how many times the headset received a request, so
 * duplicated commands fail a test.
 */
using System;
using System.Linq;
using Jabra.NET.Sdk;
using Stubs;
using Xunit;

namespace ZoomIntegration_Part.Tests
{
    /// <summary>The multi-call manager, with a multi-call Zoom client and a vendor headset.</summary>
    public class CallManagerTests : IDisposable
    {
        /// <summary>
        /// Set by ConnectWithHeadset or directly by a test; tests press its buttons and read its
        /// calls, ring and mute.
        /// </summary>
        private StandInDevice headset;

        /// <summary>
        /// Only teardown resets, so tests that build state before connecting call World.Reset
        /// themselves first.
        /// </summary>
        public void Dispose() => World.Reset();

        private void ConnectWithHeadset()
        {
            World.Connect(multiCall: true);
            headset = World.AddHeadset("Evolve", "1");
            // No call is started until the manager has chosen this headset as the active one.
            World.Until(() => World.ActiveHeadset != null, "headset active");
        }

        /// <summary>A call rings and is answered on the headset; waits until both sides have it.</summary>
        private string RingAndAnswerOnHeadset(int headsetCallsAfter)
        {
            string call = ZoomClient.Ring();
            // Both the headset and the manager's copy of its state must show the ring before
            // accept is pressed.
            World.Until(() => headset.Ringing && World.ActiveHeadset.deviceState.Ring, $"headset rings for {call}");
            headset.PressAccept();
            World.Until(() => World.Call(call)?.Status == ZoomAudioCmdData.OffHook, $"{call} answered in Zoom");
            // headsetCallsAfter is 1 for a first answered call and 2 for a second. The headset's
            // ongoing calls and the manager's connected count must both reach it, and the call
            // must no longer count as incoming.
            World.Until(() => World.ActiveHeadset.deviceState.OngoingCalls == headsetCallsAfter && World.CallManager.ZoomState.SIPConnectedCallsCount == headsetCallsAfter
                && !World.CallManager.ZoomState.IsIncomingCall(call), "headset and call manager have the call");
            World.Settle();
            return call;
        }

        [Fact]
        public void CallRingsAndIsAnsweredOnTheHeadset()
        {
            ConnectWithHeadset();
            RingAndAnswerOnHeadset(1);
            Assert.Equal(1, headset.Calls);
            Assert.Equal(1, World.CallManager.ZoomState.SIPConnectedCallsCount);
        }

        [Fact]
        public void SecondCallAnsweredOnTheHeadsetHoldsTheFirstInZoom()
        {
            ConnectWithHeadset();
            string first = RingAndAnswerOnHeadset(1);
            string second = RingAndAnswerOnHeadset(2);

            // Answering the second call on the headset holds the first in Zoom. The headset shows
            // two calls, and its active one is not held.
            Assert.Equal(ZoomAudioCmdData.Hold, World.Call(first).Status);
            Assert.Equal((2, false), (headset.Calls, headset.ActiveCallHeld));
        }

        [Fact]
        public void SecondCallAnsweredInZoomIsAcceptedOnTheHeadset()
        {
            ConnectWithHeadset();
            RingAndAnswerOnHeadset(1);
            string second = ZoomClient.Ring();
            World.Until(() => headset.Ringing, "headset rings");

            ZoomClient.Act(ZoomClient.OffHook, second);
            World.Until(() => !headset.Ringing && headset.Calls == 2, "accepted on the headset");
            // A call answered in Zoom while the headset rings is accepted there as the ringing
            // call, not started as a new one.
            Assert.True(World.Requested(headset, "AcceptIncomingCall NormalAcceptIncomingCall"));
            Assert.False(headset.ActiveCallHeld);
        }

        [Fact]
        public void SwapOnTheHeadsetHoldsOneCallAndResumesTheOther()
        {
            ConnectWithHeadset();
            string first = RingAndAnswerOnHeadset(1);
            string second = RingAndAnswerOnHeadset(2);

            World.AfterInitialUpdates();
            headset.PressSwap();
            // Swap resumes the first call and holds the second in Zoom.
            World.Until(() => World.Call(first).Status == ZoomAudioCmdData.OffHook && World.Call(second).Status == ZoomAudioCmdData.Hold, "swapped in Zoom");
            World.Until(() => !headset.ActiveCallHeld, "headset has an active call");
        }

        [Fact]
        public void MuteOnTheHeadsetAndInZoomFollowTheConnectedCall()
        {
            ConnectWithHeadset();
            string call = RingAndAnswerOnHeadset(1);

            headset.PressMute();
            // The headset's mute goes to the connected call in Zoom, and Zoom's unmute then clears
            // the headset's mute.
            World.Until(() => World.Call(call).Mute, "headset's mute in Zoom");
            ZoomClient.Act(ZoomClient.UnMute, call);
            World.Until(() => !headset.Muted, "Zoom's unmute on the headset");
        }

        [Fact]
        public void EndingCallsInZoomEndsThemOnTheHeadset()
        {
            ConnectWithHeadset();
            string first = RingAndAnswerOnHeadset(1);
            string second = RingAndAnswerOnHeadset(2);

            ZoomClient.Act(ZoomClient.OnHook, second);
            World.Until(() => headset.Calls == 1, "headset keeps the other call");
            // Ending one of two calls asks the headset to end that call and keep the other.
            Assert.True(World.Requested(headset, "EndCall"));
            ZoomClient.Act(ZoomClient.OnHook, first);
            World.Until(() => headset.Calls == 0, "headset has no call");
            // Ending the last call asks for EndAll, and the client is left with no calls.
            Assert.True(World.Requested(headset, "EndAll"));
            Assert.Equal(0, World.Calls().Length);
        }

        [Fact]
        public void ZoomsMuteDuringASecondRingReachesTheHeadsetOnceTheRingIsOver()
        {
            ConnectWithHeadset();
            string first = RingAndAnswerOnHeadset(1);

            string second = ZoomClient.Ring();
            World.Until(() => headset.Ringing, "headset rings");
            // Zoom mutes the connected call while the headset is still ringing for the second one.
            // The headset must be muted once the reject has ended the ring.
            ZoomClient.Act(ZoomClient.Mute, first);
            World.Settle();
            headset.PressReject();
            World.Until(() => World.Call(second) == null && headset.Muted, "rejected in Zoom, headset muted");

            string third = ZoomClient.Ring();
            World.Until(() => headset.Ringing, "headset rings again");
            ZoomClient.Act(ZoomClient.UnMute, first);
            World.Settle();
            // This time the ring is ended from Zoom, and the unmute sent during the ring must
            // still reach the headset.
            ZoomClient.Act(ZoomClient.OnHook, third);
            World.Until(() => !headset.Ringing && !headset.Muted, "ring ended in Zoom, headset unmuted");
        }

        [Fact]
        public void RejectingARingOnTheHeadsetRejectsItInZoom()
        {
            ConnectWithHeadset();
            ZoomClient.Ring();
            World.Until(() => headset.Ringing, "headset rings");
            headset.PressReject();
            // Rejecting on the headset removes the call from Zoom without the headset ever having
            // a call.
            World.Until(() => World.Calls().Length == 0, "rejected in Zoom");
            Assert.Equal(0, headset.Calls);
        }

        [Fact]
        public void ConnectWhileZoomHasACallBringsTheHeadsetIntoIt()
        {
            World.Reset();
            headset = World.AddHeadset("Evolve", "1");
            string call = ZoomClient.Dial();
            ZoomClient.Act(ZoomClient.Mute, call);

            // The headset and a muted Zoom call exist before the softphone connects, so joining
            // the call comes from reconciling on connect.
            var softphone = World.Connect(multiCall: true, keepWorld: true);

            World.Until(() => headset.Calls == 1 && headset.Muted, "headset in Zoom's muted call");
            Assert.True(softphone.CallManager.ZoomState.Muted);
        }

        [Fact]
        public void EndedCallTypeChoosesRejectForARingAndEndForAConnectedCall()
        {
            ConnectWithHeadset();
            string ringing = ZoomClient.Ring();
            World.Until(() => headset.Ringing, "headset rings");
            // OnHook on a ringing call becomes a reject on the headset, not EndAll.
            ZoomClient.Act(ZoomClient.OnHook, ringing);
            World.Until(() => !headset.Ringing, "ring rejected on the headset");
            Assert.True(World.Requested(headset, "RejectIncomingCall"));
            Assert.False(World.Requested(headset, "EndAll"));

            ZoomClient.Dial();
            World.Until(() => headset.Calls == 1, "call on the headset");
            // With no id, OnHook ends the client's current call. This connected call is ended on
            // the headset without a second RejectIncomingCall.
            ZoomClient.Act(ZoomClient.OnHook);
            World.Until(() => headset.Calls == 0, "call ended on the headset");
            Assert.Equal(1, headset.Requests.Count(r => r.Request == "RejectIncomingCall"));
        }

        [Fact]
        public void HeadsetOutOfSyncIsCorrectedOnce()
        {
            ConnectWithHeadset();
            string call = RingAndAnswerOnHeadset(1);
            // Zoom muted the call while the headset missed it.
            World.CallManager.ZoomState.SetMute(call, true);

            // Two identical ongoing-call updates each give a chance to correct the mismatch.
            // Exactly one Mute request may reach the headset.
            World.CallManager.FromHeadsetOngoingCallsUpdate(new OngoingCallsEventArgs(1, false));
            World.CallManager.FromHeadsetOngoingCallsUpdate(new OngoingCallsEventArgs(1, false));

            World.Until(() => headset.Muted, "the correction muted the headset");
            World.Until(() => World.ActiveHeadset.deviceState.MuteState == Jabra.NET.Sdk.Modules.EasyCallControl.Types.MuteState.Muted, "headset reported it");
            Assert.Equal(1, headset.Requests.Count(r => r.Request == "Mute"));
        }

        [Fact]
        public void ReconciliationEndsInOneSync()
        {
            World.Reset();
            headset = World.AddHeadset("Evolve", "1");
            // Zoom holds one call and has a second connected and muted before the softphone
            // connects.
            string held = ZoomClient.Dial();
            ZoomClient.Act(ZoomClient.Hold, held);
            string connected = ZoomClient.Dial();
            ZoomClient.Act(ZoomClient.Mute, connected);

            var softphone = World.Connect(multiCall: true, keepWorld: true);
            // The connected count reaches 2, so the held call is counted along with the active
            // one.
            World.Until(() => softphone.CallManager.ZoomState.SIPConnectedCallsCount == 2 && softphone.CallManager.ZoomState.Muted, "Zoom's calls reconciled");
            World.Until(() => headset.Muted, "headset muted");
            World.Until(() => !softphone.AudioCmdRxQueueHasWorkLeft(), "queue empty");
            // After the queue has drained, reconciliation must have sent the headset one Mute in
            // all.
            Assert.Equal(1, headset.Requests.Count(r => r.Request == "Mute"));
        }
    }
}
