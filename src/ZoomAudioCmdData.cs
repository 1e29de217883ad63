namespace ZoomIntegration_Part
{
    /// <summary>
    /// Audio commands sent to Zoom and audio states reported by it; the values are the native
    /// SDK's.
    /// </summary>
    public enum ZoomAudioCmdData
    {
        OnHook,
        OffHook,
        RingOn,
        RingOff,
        Mute,
        UnMute,
        Hold,
        UnHold,
        HookOnFailed,
        OutgoingCall
    }

    public enum ZoomSdkErrorCode
    {
        Success,
        Failed,
        InvalidParameter,
        NotSupported
    }
}
