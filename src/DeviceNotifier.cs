/*
 * Starts the Jabra SDK in manual mode, forwards its log messages to the integration logger, and
 * builds the call-control and property factories that the rest of the code uses. StartAsync has to
 * run first: CreateMultiCallControlAsync, SupportsEasyCallControl and GetPropertyFactory all read
 * fields that it sets. Device-added and device-removed events from the SDK go through
 * OnDeviceAddedAsync and OnDeviceRemovedAsync to the two callbacks passed to StartAsync. Any
 * exception during startup is logged and swallowed, so the returned task completes normally even
 * if the SDK did not start.
 */
using Jabra.NET.Sdk.Core;
using Jabra.NET.Sdk.Core.Types;
using Jabra.NET.Sdk.Modules.EasyCallControl;
using Jabra.NET.Sdk.Modules.EasyCallControl.Types;
using Jabra.NET.Sdk.Properties;
using ZoomIntegration_Part.Utilities;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace ZoomIntegration_Part
{
    public class DeviceNotifier : IDeviceNotifier
    {
        private ILogger logger;
        private const string ClassName = "DeviceNotifier";

        // JABRA SDK
        private EasyCallControlFactory easyCallControlFactory = null;
        private IPropertyModule jabraSdkProps = null;
        private IPropertyFactory jabraSdkPropsFactory = null;

        private Action<IDevice> deviceAddedAction = null;
        private Action<IDevice> deviceRemovedAction = null;

        public DeviceNotifier(ILogger logger)
        {
            this.logger = logger;
        }

        public async Task StartAsync(Action<IDevice> deviceAddedDelegate, Action<IDevice> deviceRemovedDelegate)
        {
            LoggingHelper.Log(logger, "", ClassName, "StartAsync");

            try
            {
                // ----------------
                // Jabra API
                // ----------------

                LoggingHelper.Log(logger, $"Initialize Jabra SDK ..", ClassName, "StartAsync");
                // The subscriptions, factories and callbacks below are all set up before
                // jabraCore.Start is awaited at the end of this block.
                var jabraCore = Init.InitManualSdk();

                // Every SDK log message is logged whatever its level; only the prefix differs,
                // with Error and Info getting their own and all other levels sharing a generic
                // one.
                jabraCore.LogEvents.Subscribe(log =>
                {
                    if (log.Level == LogLevel.Error)
                    {
                        LoggingHelper.Log(logger, $"Jabra SDK Error: " + log.ToString(), ClassName, "StartAsync");
                    }
                    else if (log.Level == LogLevel.Info)
                    {
                        LoggingHelper.Log(logger, $"Jabra SDK Info: " + log.ToString(), ClassName, "StartAsync");
                    }
                    else
                    {
                        LoggingHelper.Log(logger, $"Jabra SDK log msg: " + log.ToString(), ClassName, "StartAsync");
                    }
                });

                easyCallControlFactory = new EasyCallControlFactory(jabraCore);
                jabraSdkProps = new PropertyModule(jabraCore);
                jabraSdkPropsFactory = await jabraSdkProps.CreatePropertyFactory();

                // The callbacks are stored before the device subscriptions are made, so an event
                // handled by those subscriptions finds them already set.
                deviceAddedAction = deviceAddedDelegate;
                deviceRemovedAction = deviceRemovedDelegate;

                // Each device event is handled by an async lambda that awaits the matching
                // handler.
                jabraCore.DeviceAdded.Subscribe(async device =>
                {
                    await OnDeviceAddedAsync(device);
                });

                jabraCore.DeviceRemoved.Subscribe(async device =>
                {
                    await OnDeviceRemovedAsync(device);
                });

                await jabraCore.Start();
                LoggingHelper.Log(logger, "Jabra SDK initialized successfully.", ClassName, "StartAsync");
            }
            catch (Exception exc)
            {
                // Only the message is logged, not the exception type or stack trace, and the
                // exception is not rethrown to the caller.
                LoggingHelper.Log(logger, "Exception: '" + exc.Message + "'", ClassName, "StartAsync");
            }
        }

    /// <summary>
    /// easyCallControlFactory stays null until StartAsync reaches its creation, so call this only
    /// after a successful start.
    /// </summary>
    public  async Task<IMultiCallControl> CreateMultiCallControlAsync(IDevice device)
        {
            return await easyCallControlFactory.CreateMultiCallControl(device);
        }

        public bool SupportsEasyCallControl(IDevice device)
        {
            return easyCallControlFactory.SupportsEasyCallControl(device);
        }

        public IPropertyFactory GetPropertyFactory()
        {
            // Returns null if StartAsync has not yet finished awaiting CreatePropertyFactory.
            return jabraSdkPropsFactory;
        }


        /// <summary>
        /// A null device is logged and then rejected with an exception; otherwise the stored
        /// callback runs synchronously, and the method has no await of its own.
        /// </summary>
        protected async Task OnDeviceAddedAsync(IDevice device)
        {
            if (device == null)
            {
                LoggingHelper.Log(logger, "Exception: device is null.", ClassName, "OnDeviceAddedAsync");
                throw new Exception("Unable to create instance");
            }

            LoggingHelper.Log(logger, $"Calling deviceAddedAction for {device?.Name}", ClassName, "OnDeviceAddedAsync");
            deviceAddedAction(device);
        }

        /// <summary>
        /// Mirrors OnDeviceAddedAsync, using the removal callback and its own exception message.
        /// </summary>
        protected async Task OnDeviceRemovedAsync(IDevice device)
        {
            if (device == null)
            {
                LoggingHelper.Log(logger, "Exception: device is null.", ClassName, "OnDeviceRemovedAsync");
                throw new Exception("Unable to remove instance");
            }

            LoggingHelper.Log(logger, $"Calling deviceRemovedAction for {device.Name}", ClassName, "OnDeviceRemovedAsync");
            deviceRemovedAction(device);
        }
    }
}
