// Stand-in for Windows VoIP calls (namespace Windows.ApplicationModel.Calls): the coordinator and
// its incoming and outgoing calls. A call records what the plug-in notifies (active, accepted,
// held, ended); a driver (the example, a test) acts as the user in the Windows call UI through the
// Request methods, which raise the call's and the coordinator's events. Each notification from the
// plug-in is printed on standard output.
using System;

namespace Windows.ApplicationModel.Calls
{
    public enum VoipPhoneCallMedia { Audio }

    public enum VoipPhoneCallState { Ended, Held, Active, Incoming, Outgoing }

    public class CallAnswerEventArgs : EventArgs
    {
        public VoipPhoneCallMedia AcceptedMedia { get; } = VoipPhoneCallMedia.Audio;
    }

    public class CallRejectEventArgs : EventArgs { }

    public class CallStateChangeEventArgs : EventArgs
    {
        public CallStateChangeEventArgs(VoipPhoneCallState state) { State = state; }
        public VoipPhoneCallState State { get; }
    }

    public class MuteChangeEventArgs : EventArgs
    {
        public MuteChangeEventArgs(bool muted) { Muted = muted; }
        public bool Muted { get; }
    }

    public class VoipCallCoordinator
    {
        private static readonly VoipCallCoordinator Default = new VoipCallCoordinator();

        public static VoipCallCoordinator GetDefault() => Default;

        public event EventHandler<MuteChangeEventArgs> MuteStateChanged;

        /// <summary>The call most recently requested by the plug-in.</summary>
        public VoipPhoneCall CurrentCall { get; private set; }

        public bool Muted { get; private set; }

        public VoipPhoneCall RequestNewIncomingCall(string context, string contactName, string contactNumber, Uri contactImage, string serviceName,
            Uri brandingImage, string callDetails, Uri ringtone, VoipPhoneCallMedia media, TimeSpan ringTimeout)
        {
            Console.WriteLine($"[windows calls] RequestNewIncomingCall from {contactName}");
            return CurrentCall = new VoipPhoneCall(VoipPhoneCallState.Incoming);
        }

        public VoipPhoneCall RequestNewOutgoingCall(string context, string contactName, string serviceName, VoipPhoneCallMedia media)
        {
            Console.WriteLine($"[windows calls] RequestNewOutgoingCall to {contactName}");
            return CurrentCall = new VoipPhoneCall(VoipPhoneCallState.Outgoing);
        }

        public void NotifyMuted() => Notify(true);

        public void NotifyUnmuted() => Notify(false);

        /// <summary>The user toggles the microphone in the Windows call UI.</summary>
        public void RequestMute(bool muted)
        {
            Muted = muted;
            MuteStateChanged?.Invoke(this, new MuteChangeEventArgs(muted));
        }

        private void Notify(bool muted)
        {
            Console.WriteLine($"[windows calls] Notify{(muted ? "Muted" : "Unmuted")}");
            Muted = muted;
        }
    }

    public class VoipPhoneCall
    {
        public VoipPhoneCall(VoipPhoneCallState state) { State = state; }

        public VoipPhoneCallState State { get; private set; }

        /// <summary>Whether the app listens to the user's requests on this call yet.</summary>
        public bool Listened => ResumeRequested != null;

        public event EventHandler<CallAnswerEventArgs> AnswerRequested;
        public event EventHandler<CallStateChangeEventArgs> EndRequested;
        public event EventHandler<CallRejectEventArgs> RejectRequested;
        public event EventHandler<CallStateChangeEventArgs> HoldRequested;
        public event EventHandler<CallStateChangeEventArgs> ResumeRequested;

        public void NotifyCallActive() => Notify(VoipPhoneCallState.Active, "NotifyCallActive");
        public void NotifyCallAccepted(VoipPhoneCallMedia media) => Notify(VoipPhoneCallState.Active, "NotifyCallAccepted " + media);
        public void NotifyCallHeld() => Notify(VoipPhoneCallState.Held, "NotifyCallHeld");
        public void NotifyCallEnded() => Notify(VoipPhoneCallState.Ended, "NotifyCallEnded");

        // The user in the Windows call UI.
        public void RequestAnswer() => AnswerRequested?.Invoke(this, new CallAnswerEventArgs());
        public void RequestEnd() => EndRequested?.Invoke(this, new CallStateChangeEventArgs(State));
        public void RequestReject() => RejectRequested?.Invoke(this, new CallRejectEventArgs());
        public void RequestHold() => HoldRequested?.Invoke(this, new CallStateChangeEventArgs(State));
        public void RequestResume() => ResumeRequested?.Invoke(this, new CallStateChangeEventArgs(State));

        private void Notify(VoipPhoneCallState state, string what)
        {
            Console.WriteLine($"[windows calls] {what}");
            State = state;
        }
    }
}
