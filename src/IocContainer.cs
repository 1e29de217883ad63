/*
 * Builds the Autofac container on the first read of Container and returns that same instance on
 * later reads; the setter replaces it, and assigning null makes the next read build a fresh one.
 */
using Autofac;
using GN.Jabra.Native;
using GN.Jabra.Native.Windows;

namespace ZoomIntegration_Part
{
    public static class IocContainer
    {
        private static IContainer container;

        public static IContainer Container
        {
            get
            {
                if (container == null)
                {
                    var builder = new ContainerBuilder();

                    builder.RegisterType<Log>().As<ILogger>().SingleInstance();

                    builder.RegisterType<ApiWrapper>().As<IApiWrapper>().SingleInstance();

                    builder.RegisterType<Native>().As<INative>().SingleInstance();

                    builder.RegisterType<CallManagerSelector>().As<ICallManager>().SingleInstance();
                    // ExternallyOwned leaves disposal of these resolved objects to the caller
                    // rather than the container, and without SingleInstance each resolve yields a
                    // new object.
                    builder.RegisterType<HeadsetProvider>().As<IHeadsetProvider>().ExternallyOwned();
                    builder.RegisterType<SoftphoneAdaptor>().As<ISoftphone>().ExternallyOwned();
                    builder.RegisterType<WorkQueue>().As<IWorkQueue>().ExternallyOwned();
                    container = builder.Build();
                }

                return container;
            }
            set
            {
                container = value;
            }
        }
    }
}
