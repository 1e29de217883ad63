/*
 * Declares an async wait delegate and a stdcall function-pointer type for native callbacks that
 * receive a pointer to multi-call audio data.
 */
using System;
using System.Runtime.InteropServices;

namespace ZoomIntegration_Part
{
    public delegate System.Threading.Tasks.Task WaitActiveDeviceReadyAsyncDelegate();

    // Unmanaged native functions delegates

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void MultiCallAudioCallBackFunc(IntPtr multiCallAudioData);
}
