/*
 * Adds an IsDongle extension that tells whether an SDK device reports the dongle device type.
 */
using Jabra.NET.Sdk.Core.Types;

namespace ZoomIntegration_Part.JabraSDKInterfaceImplementation
{
    public static class DeviceExtensions
    {
        public static bool IsDongle(this IDevice device)
        {
            return device.Type == DeviceType.Dongle;
        }
    }
}
