/*
 * Defines call control for one device through the Jabra SDK. It extends ICallControl with async
 * operations for incoming calls, starting, ending, holding and resuming calls, and with device
 * identity properties.
 */
using System;
using System.Threading.Tasks;
using Jabra.NET.Sdk.Core.Types;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;

namespace ZoomIntegration_Part
{
    public interface IProprietaryCallControl : ICallControl, IDisposable
    {
        // Properties
        MultiCallDeviceState deviceState { get; set; }

        // Methods
        Task IgnoreAllInitialDeviceUpdateEventsAsync();

        Task<bool> SignalIncomingCallAsync();

        Task AcceptIncomingCallAsync();

        Task HoldAndAcceptIncomingCallAsync();

        Task EndAndAcceptIncomingCallAsync();

        Task RejectIncomingCallAsync();

        /// <summary>
        /// ignoreNextOngoingCallsUpdate defaults to false, so the next ongoing-calls update is
        /// processed unless the caller opts out.
        /// </summary>
        Task StartCallAsync(bool ignoreNextOngoingCallsUpdate = false);

        /// <summary>
        /// Takes the meeting's CallState and whether on-hook events from the device should be
        /// ignored while the call ends.
        /// </summary>
        Task EndCallAsync(CallState meetingState, bool ignoreOnHookEvents);

        /// <summary>
        /// On-hook events are processed by default.
        /// </summary>
        Task EndAllCallsAsync(bool ignoreOnHookEvents = false);

        Task HoldCallAsync();

        Task ResumeCallAsync();

        Task TeardownAsync();

        DeviceInfo DeviceInfo { get; }

        IDevice Device { get; }

        IMultiCallControl MultiCallControl { get; }

        string DeviceInstanceId { get; }

        int ProductId { get; }

        string DongleName { get; }

        string CombinedName { get; }      
    }
}
