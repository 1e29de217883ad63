/*
 * Provides the common base for per-device call control, pairing an AudioDeviceInfo with a logger
 * and a work queue. On construction the base resolves the queue from the IoC container, names it
 * after the device and starts it. Subclasses implement the async call operations and raise
 * CallControlEvent through OnCallControlEvent. Dispose tears the queue down once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autofac;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    public abstract class CallControl : ICallControl, IDisposable
    {
        protected readonly IWorkQueue workQueue;
        protected bool disposed = false;

        public abstract Task InitControlAsync(CallState? meetingState = null, bool? incoming = null);

        public abstract void SetSignalHandler();

        public abstract Task<int> SetMicrophoneMuteAsync(bool mute);

        public abstract Task EndCallAsync(CallState meetingState);

        public ILogger Logger { get; }

        public AudioDeviceInfo AudioDeviceInfo { get; }

        public string Name => AudioDeviceInfo.Name;

        public string Id => AudioDeviceInfo.Id;

        public bool IsNativeBluetoothDevice => AudioDeviceInfo.IsNativeBluetoothDevice;

        public long LastOnHookReceivedTime { get; protected set; }

        public event EventHandler<CallControlEventArg> CallControlEvent;

        public WaitActiveDeviceReadyAsyncDelegate WaitActiveDeviceSetAsync { get; set; }

        protected CallControl(AudioDeviceInfo audioDeviceInfo, ILogger logger)
        {
            AudioDeviceInfo = audioDeviceInfo;
            Logger = logger;
            // The container must already be built before any subclass is created, because
            // resolution happens here and the queue is started immediately.
            workQueue = IocContainer.Container.Resolve<IWorkQueue>();
            workQueue.Owner = $"CallControl-{audioDeviceInfo.Name}";
            workQueue.Start();
        }

        protected virtual void OnCallControlEvent(CallControlEventArg eventArg)
        {
            CallControlEvent?.Invoke(this, eventArg);
        }

        /// <summary>
        /// Lets subclasses check whether anyone is subscribed before building event arguments or
        /// doing work that only serves listeners.
        /// </summary>
        protected bool CallControlEventHasHandler => CallControlEvent != null;

        public void SignalNextAction()
        {
            LoggingHelper.Log(Logger, "CallControl.SignalNextAction");
            workQueue.SignalNextAction();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so the queue is disposed at most once.
            if (disposed)
                return;

            if (disposing)
            {
                // A failure while disposing the queue is logged and swallowed. The instance is
                // still marked disposed, so the call is not retried.
                try
                {
                    LoggingHelper.Log(Logger, $"CallControl.Dispose - disposing workQueue for {Name}");
                    // Dispose managed resources
                    workQueue?.Dispose();
                }
                catch (Exception e)
                {
                    LoggingHelper.Log(Logger, $"CallControl.Dispose - exception: {e.Message}");
                }
            }

            disposed = true;
        }
    }
}
