/*
 * Listens for Windows audio endpoint notifications through NAudio's MMDeviceEnumerator and passes
 * device state changes on as a .NET event that carries the device id and the new state.
 * Registration happens in the constructor, so callbacks can arrive from then until Dispose
 * unregisters the callback and releases the enumerator. The added, removed, default-device and
 * property callbacks are left empty.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;

namespace ZoomIntegration_Part.Utilities
{
    public class AudioEndpointNotifier : IMMNotificationClient, IDisposable
    {
        private readonly ILogger _logger;
        private const string ClassName = nameof(AudioEndpointNotifier);
        private readonly MMDeviceEnumerator _enumerator;
        public event EventHandler<AudioEndpointChangedEventArgs> DeviceStateChanged;

        private bool _disposed = false;

        public AudioEndpointNotifier(ILogger logger)
        {
            _logger = logger;
            // The enumerator is kept for the object's whole lifetime because Dispose unregisters
            // the callback through this same instance.
            _enumerator = new MMDeviceEnumerator();
            _enumerator.RegisterEndpointNotificationCallback(this);
            LoggingHelper.Log(_logger, "Registered for audio endpoint notifications", ClassName, ".ctor");
        }

        public void OnDeviceAdded(string pwstrDeviceId) { }
        public void OnDeviceRemoved(string pwstrDeviceId) { }

        public void OnDeviceStateChanged(string pwstrDeviceId, DeviceState dwNewState)
        {
            // The event is raised on whatever thread delivers the callback, and it is skipped when
            // no handler is attached.
            DeviceStateChanged?.Invoke(this, new AudioEndpointChangedEventArgs(pwstrDeviceId, dwNewState));
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string pwstrDefaultDeviceId) { }
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

        public void Dispose()
        {
            // Repeated calls do nothing. _disposed is set even when unregistering throws, so a
            // failed cleanup is logged once and never retried.
            if (_disposed)
            {
                return;
            }

            try
            {
                _enumerator?.UnregisterEndpointNotificationCallback(this);
                _enumerator?.Dispose();
                LoggingHelper.Log(_logger, "Unregistered and disposed", ClassName, "Dispose");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(_logger, $"Exception: {ex.Message}", ClassName, "Dispose");
            }

            _disposed = true;
        }
    }

    public class AudioEndpointChangedEventArgs : EventArgs
    {
        public string DeviceId { get; }
        public DeviceState? NewState { get; }

        /// <summary>
        /// NewState is nullable and defaults to null, but the notifier always passes the reported
        /// state.
        /// </summary>
        public AudioEndpointChangedEventArgs(string deviceId, DeviceState? newState = null)
        {
            DeviceId = deviceId;
            NewState = newState;
        }
    }
}
