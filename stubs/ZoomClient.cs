// The driver's side of the Zoom SDK stand-in (zoomsdk.c): lets the example or a test act as the
// user in the Zoom client and read what the client was told.
using System.Runtime.InteropServices;
using System.Text;

namespace Stubs
{
    public static class ZoomClient
    {
        private const string Library = "zoomsdk";

        // ZoomAudioCmdData values, as the client reports them.
        public const int OnHook = 0, OffHook = 1, Mute = 4, UnMute = 5, Hold = 6, UnHold = 7, HookOnFailed = 8;

        [DllImport(Library, EntryPoint = "zoomclient_set_running")]
        public static extern void SetRunning(bool running);

        /// <summary>A new client: no calls, no device, no status, running and multi-call capable.</summary>
        [DllImport(Library, EntryPoint = "zoomclient_reset")]
        public static extern void Reset();

        /// <summary>False makes it a single-call client, which refuses multi-call control.</summary>
        [DllImport(Library, EntryPoint = "zoomclient_set_multi_call")]
        public static extern void SetMultiCall(bool multiCall);

        [DllImport(Library)]
        private static extern int zoomclient_new_call(int outgoing, StringBuilder id, int size);

        [DllImport(Library)]
        private static extern int zoomclient_act(int status, string callId);

        [DllImport(Library)]
        private static extern int zoomclient_registered_device(StringBuilder buffer, int size);

        [DllImport(Library)]
        private static extern int zoomclient_last_status(StringBuilder buffer, int size);

        [DllImport(Library)]
        private static extern int zoomsdk_get_multi_call_info_json(StringBuilder buffer, int size);

        /// <summary>A call rings in the client; returns its call id.</summary>
        public static string Ring() => NewCall(false);

        /// <summary>The user starts a call in the client; returns its call id.</summary>
        public static string Dial() => NewCall(true);

        /// <summary>
        /// The user acts on a call (OffHook answers, OnHook ends; HookOnFailed makes the plug-in's
        /// next OnHook for it fail); a null id means the client's current call.
        /// </summary>
        public static bool Act(int status, string callId = null) => zoomclient_act(status, callId) != 0;

        /// <summary>"name|guid|vid|pid" of the audio device registered with the client.</summary>
        public static string RegisteredDevice => Read(zoomclient_registered_device);

        /// <summary>The last headset status the client was told, as "name=... battery=... rf=...".</summary>
        public static string LastStatus => Read(zoomclient_last_status);

        /// <summary>The client's calls as JSON: callId, audioStatus, mute.</summary>
        public static string Calls => Read(zoomsdk_get_multi_call_info_json);

        private static string NewCall(bool outgoing)
        {
            var id = new StringBuilder(16);
            zoomclient_new_call(outgoing ? 1 : 0, id, id.Capacity);
            return id.ToString();
        }

        private static string Read(System.Func<StringBuilder, int, int> read)
        {
            var buffer = new StringBuilder(4096);
            read(buffer, buffer.Capacity);
            return buffer.ToString();
        }
    }
}
