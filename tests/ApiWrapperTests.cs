/*
 * Exercises the API wrapper from the container directly against the Zoom client, with no softphone
 * connected. The constructor resets the world, subscribes to multi-call audio responses,
 * initializes the SDK and enables multi-call control. Dispose unsubscribes, uninitializes and
 * resets again, so each test starts with a client that has no calls. Responses reach a locked list
 * through the event handler, and tests compare them as ordered (status, call id) pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Stubs;
using Xunit;

namespace ZoomIntegration_Part.Tests
{
    /// <summary>ApiWrapper against the Zoom SDK stand-in, with no softphone connected.</summary>
    public class ApiWrapperTests : IDisposable
    {
        private readonly IApiWrapper api;
        /// <summary>
        /// Locked by both the handler and Responses, so a snapshot is never taken while an entry is
        /// being added.
        /// </summary>
        private readonly List<MultiCallAudioResponseDataEventArgs> responses = new List<MultiCallAudioResponseDataEventArgs>();

        public ApiWrapperTests()
        {
            World.Reset();
            api = IocContainer.Container.Resolve<IApiWrapper>();
            api.OnMultiCallAudioResponseDataChange += OnResponse;
            // If either step fails, every test in the class fails here, before its own body runs.
            Assert.True(api.InitializeZoomSDK());
            Assert.Equal(ZoomSdkErrorCode.Success, api.EnableMultiCallControl());
        }

        public void Dispose()
        {
            api.OnMultiCallAudioResponseDataChange -= OnResponse;
            api.UnintializeZoomSDK();
            World.Reset();
        }

        private void OnResponse(object sender, MultiCallAudioResponseDataEventArgs args)
        {
            lock (responses) responses.Add(args);
        }

        private List<(ZoomAudioCmdData, string)> Responses()
        {
            // Copies under the lock and keeps only status and call id, so a whole sequence can be
            // checked in one equality assertion.
            lock (responses) return responses.Select(r => (r.AudioStatus, r.CallId)).ToList();
        }

        [Fact]
        public void CommandChangesTheClientsCallAndComesBackAsResponses()
        {
            string first = ZoomClient.Dial();
            string second = ZoomClient.Ring();
            // The device set here is the name later responses carry, as checked on the last
            // response below.
            Assert.True(api.SetAudioDevice("Evolve", Guid.Empty, "0x1234", "0x2001"));

            api.SetAudioCommandForMultiCall(ZoomAudioCmdData.OffHook, second);

            // Dialing reports OutgoingCall then OffHook for the first call, and ringing reports
            // RingOn for the second. Answering the second then reports RingOff for it, Hold for
            // the first and OffHook for the second, in that order.
            Assert.Equal(new[] { (ZoomAudioCmdData.OutgoingCall, first), (ZoomAudioCmdData.OffHook, first), (ZoomAudioCmdData.RingOn, second),
                (ZoomAudioCmdData.RingOff, second), (ZoomAudioCmdData.Hold, first), (ZoomAudioCmdData.OffHook, second) }, Responses());
            Assert.Equal(ZoomAudioCmdData.OffHook, World.Call(second).Status);
            Assert.Equal("Evolve", responses.Last().DeviceName);
            // Every response, not just the last, must be a success that came from the Zoom client.
            Assert.True(responses.All(r => r.Result && r.ReceivedFromZoomClient));
        }

        [Fact]
        public void MultiCallTableComesBackAsCallInfos()
        {
            string held = ZoomClient.Dial();
            ZoomClient.Act(ZoomClient.Mute, held);
            ZoomClient.Act(ZoomClient.Hold, held);
            string ringing = ZoomClient.Ring();

            Assert.Equal(ZoomSdkErrorCode.Success, api.GetMultiCallInfo(out MultiCallAudioInfo[] calls));
            // The table keeps the muted, held call with Mute true and the new ringing call
            // unmuted, in the order the calls were created.
            Assert.Equal(new[] { (held, ZoomAudioCmdData.Hold, true), (ringing, ZoomAudioCmdData.RingOn, false) },
                calls.Select(c => (c.CallId, c.AudioStatus, c.Mute)));
        }

        [Fact]
        public void StatusWithTooLongANameIsRefusedAndAValidOneSent()
        {
            var status = new ZoomBTDeviceStatus("id", null) { DeviceName = new string('x', 100), BatteryLevel = 40 };
            // A 100-character name is refused before reaching the client, so the client's last
            // status stays empty.
            Assert.Equal(ZoomSdkErrorCode.InvalidParameter, api.NotifyBluetoothDeviceStatus(status));
            Assert.Equal("", ZoomClient.LastStatus);

            status.DeviceName = "Evolve";
            Assert.Equal(ZoomSdkErrorCode.Success, api.NotifyBluetoothDeviceStatus(status));
            Assert.StartsWith("name=Evolve dongle= battery=40", ZoomClient.LastStatus);
        }
    }
}
