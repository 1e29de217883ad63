// The host's part: resolves the plug-in's ISoftphone, connects it to Zoom and reads typed lines.
// Host actions go to ISoftphone; "zoom", "headset", "bt" and "endpoint" lines drive the
// stand-ins in stubs/ as the user or the operating system would. "help" lists the lines.
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using GNAudio.DeviceApis.Bluetooth;
using Jabra.NET.Sdk;
using Jabra.NET.Sdk.Properties;
using NAudio.CoreAudioApi;
using Stubs;
using Windows.ApplicationModel.Calls;
using ZoomIntegration_Part;

/// <summary>
/// Console host that drives the plug-in's ISoftphone from typed lines, and drives the simulated
/// Zoom client, vendor headsets, Bluetooth links and audio endpoints from lines that act as the
/// user or Windows would.
/// </summary>
static class Program
{
    private const string Help = @"Host actions (optional call id for a multi-call client):
  answer|end|reject|hold|unhold|mute|unmute [callId]   flash   connect   disconnect   quit
  sleep <ms>                                 lets a replayed line wait for the one before
Zoom client:
  zoom ring | zoom dial                      a call rings in Zoom / the user starts one
  zoom answer|end|mute|unmute|hold|unhold [callId]
  zoom hookonfailed [callId]                 the plug-in's next hang-up of that call fails
  zoom calls                                 the client's call table
  zoom single | zoom multi | zoom stop | zoom start   (before connect)
Vendor headsets (quote names with spaces):
  headset dongle ""<name>""                    plug in a dongle
  headset add ""<name>"" <serial> [""<dongle>""] plug in a headset (through a dongle)
  headset remove ""<name>""                    unplug a headset or dongle
  headset ""<name>"" accept|reject|end|mute|hold|resume|swap
  headset ""<name>"" battery <level> | batterylow true|false | soundlink true|false
  headset ""<dongle>"" link high|low|off        the dongle's radio link quality
Native Bluetooth headsets and Windows:
  bt add ""<name>"" <address> [le]             a Bluetooth link (Classic, or LE) appears
  bt remove ""<name>"" [le]                    it goes
  endpoint add ""<name>"" [address]            its audio endpoints (render, capture) turn active
  endpoint mute|unmute ""<name>""              mute on the headset's microphone endpoint
  bt ui answer|end|reject|hold|resume|mute|unmute   the user in the Windows call UI";

    /// <summary>
    /// Bluetooth links added with "bt add", keyed by the name joined with whether the line held the
    /// word le. So "Head|True" and "Head|False" are two links that can exist side by side, and "bt
    /// remove" must repeat the same le choice to find the entry.
    /// </summary>
    private static readonly Dictionary<string, IBluetoothDevice> bluetoothLinks = new Dictionary<string, IBluetoothDevice>();
    /// <summary>
    /// Handed out and incremented for each "headset dongle" or "headset add", so every device added
    /// in a session gets its own value, starting at 0x2000. Removing a device does not give its
    /// value back.
    /// </summary>
    private static int nextProductId = 0x2000;

    static void Main(string[] args)
    {
        // Multi-call mode is the default, and --single-call turns it off. The mode is set before
        // the plug-in is resolved and connects.
        ZoomClient.SetMultiCall(!args.Contains("--single-call"));
        // Disposing at the end of the block covers both ways out of the loop: the quit line and
        // the end of input.
        using (var softphone = IocContainer.Container.Resolve<ISoftphone>())
        {
            // Both handlers are attached before Connect, so events raised while connecting are
            // printed too.
            softphone.StatusMessageUpdate += (s, e) => Console.WriteLine($"[host] status: {e.Message}");
            softphone.OnAudioDeviceChangedUpdate += (s, e) => Console.WriteLine($"[host] Zoom's audio device: {e.DeviceName} {e.DeviceGuid} {e.UsbVid} {e.UsbPid}");
            softphone.Connect();
            Console.WriteLine("Type 'help' for the commands.");

            string line;
            // ReadLine gives null once input ends, as with a piped script, which stops the loop
            // like quit.
            while ((line = Console.ReadLine()) != null)
            {
                var words = Split(line);
                // A blank line, or one of spaces only, splits to no words and is skipped without
                // an echo.
                if (words.Count == 0)
                {
                    continue;
                }
                // quit is matched before the echo and the try, so it is neither echoed nor passed
                // to Run.
                if (words[0] == "quit")
                {
                    break;
                }
                try
                {
                    // Echoing the line first puts each replayed command in the output ahead of
                    // what it causes.
                    Console.WriteLine($"> {line}");
                    Run(softphone, words);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is KeyNotFoundException || ex is FormatException || ex is NullReferenceException)
                {
                    // Only these exception types are reported, and the loop goes on. A missing
                    // word hits a List index and throws ArgumentOutOfRangeException, which is an
                    // ArgumentException. Unknown keys in the dictionary lookups throw
                    // KeyNotFoundException, and numbers or booleans that do not parse throw
                    // FormatException. Any other exception type ends the program.
                    Console.WriteLine($"? {ex.Message} (type 'help')");
                }
            }
        }
    }

    private static void Run(ISoftphone softphone, List<string> w)
    {
        // Optional words read through Arg come back null when absent, so a missing call id picks
        // the overload without one. Required words index w directly and throw when missing.
        string Arg(int i) => i < w.Count ? w[i] : null;
        string id = Arg(1);
        switch (w[0])
        {
            case "help": Console.WriteLine(Help); break;
            case "connect": softphone.Connect(); break;
            case "disconnect": softphone.Disconnect(); break;
            case "answer": if (id == null) softphone.AcceptCall(); else softphone.AcceptCall(id); break;
            case "end": if (id == null) softphone.EndCall(); else softphone.EndCall(id); break;
            case "reject": if (id == null) softphone.RejectCall(); else softphone.RejectCall(id); break;
            case "hold": if (id == null) softphone.HoldCall(); else softphone.HoldCall(id); break;
            case "unhold": if (id == null) softphone.UnholdCall(); else softphone.UnholdCall(id); break;
            // Both words share one branch; the flag passed is true only for mute.
            case "mute": case "unmute": if (id == null) softphone.SetMicrophoneMute(w[0] == "mute"); else softphone.SetMicrophoneMute(id, w[0] == "mute"); break;
            case "flash": softphone.Flash(); break;
            // Blocks the reading thread for the given milliseconds before the next line is read.
            // In a replayed script, this lets a line wait for the events the line before caused.
            case "sleep": System.Threading.Thread.Sleep(int.Parse(w[1])); break;
            // The action word is required; the call id is optional.
            case "zoom": Zoom(w[1], Arg(2)); break;
            case "headset": Headset(w); break;
            case "bt": Bluetooth(w); break;
            case "endpoint": Endpoint(w); break;
            default: throw new ArgumentException($"unknown command '{w[0]}'");
        }
    }

    /// <summary>
    /// A fresh map from action word to ZoomClient's command value is built for each line. Any
    /// action the switch does not match is looked up in it, so an unknown word throws
    /// KeyNotFoundException, which Main reports.
    /// </summary>
    private static void Zoom(string action, string callId)
    {
        var commands = new Dictionary<string, int>
        {
            ["answer"] = ZoomClient.OffHook, ["end"] = ZoomClient.OnHook, ["mute"] = ZoomClient.Mute, ["unmute"] = ZoomClient.UnMute,
            ["hold"] = ZoomClient.Hold, ["unhold"] = ZoomClient.UnHold, ["hookonfailed"] = ZoomClient.HookOnFailed
        };
        switch (action)
        {
            case "ring": Console.WriteLine($"[zoom client] call {ZoomClient.Ring()} rings"); break;
            case "dial": Console.WriteLine($"[zoom client] call {ZoomClient.Dial()} started"); break;
            case "calls": Console.WriteLine($"[zoom client] {ZoomClient.Calls}"); break;
            case "single": ZoomClient.SetMultiCall(false); break;
            case "multi": ZoomClient.SetMultiCall(true); break;
            case "stop": ZoomClient.SetRunning(false); break;
            case "start": ZoomClient.SetRunning(true); break;
            default:
                // Act returns false when the client has no call for the given id, and that is
                // printed rather than thrown.
                if (!ZoomClient.Act(commands[action], callId))
                {
                    Console.WriteLine("[zoom client] no such call");
                }
                break;
        }
    }

    private static void Headset(List<string> w)
    {
        // The words dongle, add and remove are matched first. A device that has one of them as its
        // name cannot be addressed in the press or property form.
        switch (w[1])
        {
            case "dongle": Headsets.AddDongle(w[2], 0x1234, nextProductId++); return;
            // The optional fifth word names the dongle the headset connects through. Device throws
            // before AddHeadset is called when that dongle is unknown.
            case "add": Headsets.AddHeadset(w[2], 0x1234, nextProductId++, w[3], w.Count > 4 ? Device(w[4]) : null); return;
            case "remove": Headsets.Remove(Device(w[2])); return;
        }

        // Every other form names the device second and the action third.
        var headset = Device(w[1]);
        switch (w[2])
        {
            case "accept": headset.PressAccept(); break;
            case "reject": headset.PressReject(); break;
            case "end": headset.PressEnd(); break;
            case "mute": headset.PressMute(); break;
            case "hold": headset.PressHold(); break;
            case "resume": headset.PressResume(); break;
            case "swap": headset.PressSwap(); break;
            // The property lines parse the fourth word with int.Parse or bool.Parse, so a value
            // like yes fails with FormatException. The link quality word is passed through as a
            // string without a check.
            case "battery": headset.SetProperty("batteryLevel", new IntegerPropertyValue(int.Parse(w[3]))); break;
            case "batterylow": headset.SetProperty("isBatteryLow", new BooleanPropertyValue(bool.Parse(w[3]))); break;
            case "soundlink": headset.SetProperty("soundLinkOnline", new BooleanPropertyValue(bool.Parse(w[3]))); break;
            case "link": headset.SetProperty("bluetoothLinkQuality", new StringPropertyValue(w[3])); break;
            default: throw new ArgumentException($"unknown headset action '{w[2]}'");
        }
    }

    /// <summary>
    /// Find gives null for an unknown name, which is turned into an ArgumentException that Main
    /// reports.
    /// </summary>
    private static StandInDevice Device(string name) => Headsets.Find(name) ?? throw new ArgumentException($"no headset or dongle '{name}'");

    private static void Bluetooth(List<string> w)
    {
        // For the line bt add "Head" 00:11 le, the words are bt, add, Head, 00:11 and le, and the
        // key is "Head|True". For ui lines a key is built from the action word but not used.
        string key = w.Count > 2 ? $"{w[2]}|{w.Contains("le")}" : null;
        switch (w[1])
        {
            case "add":
                // The cast is needed because the two branches return different types, and the
                // conditional operator needs one type for both.
                bluetoothLinks[key] = w.Contains("le") ? BluetoothRadio.AddLe(w[2], w[3], 0x1234, 0x3000) : (IBluetoothDevice)BluetoothRadio.AddClassic(w[2], w[3], 0x1234, 0x3000);
                break;
            case "remove":
                // An unknown key throws KeyNotFoundException here, before Remove is called, so
                // nothing is changed.
                BluetoothRadio.Remove(bluetoothLinks[key]);
                bluetoothLinks.Remove(key);
                break;
            case "ui":
                // Answer, end, reject, hold and resume go to the coordinator's current call, while
                // mute goes to the coordinator itself. With no current call, nothing is requested.
                var coordinator = VoipCallCoordinator.GetDefault();
                var call = coordinator.CurrentCall ?? throw new ArgumentException("no Windows call");
                switch (w[2])
                {
                    case "answer": call.RequestAnswer(); break;
                    case "end": call.RequestEnd(); break;
                    case "reject": call.RequestReject(); break;
                    case "hold": call.RequestHold(); break;
                    case "resume": call.RequestResume(); break;
                    case "mute": case "unmute": coordinator.RequestMute(w[2] == "mute"); break;
                    default: throw new ArgumentException($"unknown call UI action '{w[2]}'");
                }
                break;
            default: throw new ArgumentException($"unknown bt action '{w[1]}'");
        }
    }

    private static void Endpoint(List<string> w)
    {
        switch (w[1])
        {
            case "add":
                // One Guid is shared by the render and capture endpoints of a name.
                var guid = Guid.NewGuid();
                // The optional fourth word, an address, is placed into the instance id as it
                // stands; without it the id is null.
                string instanceId = w.Count > 3 ? $@"BTHENUM\{{0000111e-0000-1000-8000-00805f9b34fb}}_LOCALMFG&0002\7&1&0&{w[3]}_C00000000" : null;
                foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
                {
                    // Each endpoint is added as NotPresent and then set Active, so it goes through
                    // a state change instead of appearing already active.
                    var endpoint = AudioEndpoints.Add(w[2], flow, guid, DeviceState.NotPresent, instanceId);
                    AudioEndpoints.SetState(endpoint, DeviceState.Active);
                }
                break;
            case "mute":
            case "unmute":
                // The microphone is the capture endpoint among those with that name, and its
                // endpoint volume carries the mute flag.
                var microphone = AudioEndpoints.Find(w[2]).First(e => e.DataFlow == DataFlow.Capture);
                microphone.AudioEndpointVolume.Mute = w[1] == "mute";
                break;
            default: throw new ArgumentException($"unknown endpoint action '{w[1]}'");
        }
    }

    /// <summary>Splits a line into words; double quotes keep a name with spaces together.</summary>
    private static List<string> Split(string line)
    {
        // Splitting on the double quote puts quoted text at odd indexes, kept whole even when
        // empty, and unquoted text at even ones, which are split on spaces. The line headset add
        // "My Set" 42 gives the parts "headset add ", "My Set" and " 42", so the words are
        // headset, add, My Set and 42. An unclosed quote keeps the rest of the line as one word.
        var words = new List<string>();
        var parts = line.Trim().Split('"');
        for (int i = 0; i < parts.Length; i++)
        {
            if (i % 2 == 1)
            {
                words.Add(parts[i]);
            }
            else
            {
                words.AddRange(parts[i].Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
        }
        return words;
    }
}
