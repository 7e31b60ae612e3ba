using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Web.Script.Serialization;
using BelviNia.Audio;

namespace BelviNia.Volume
{
    /// <summary>
    /// Entry point of the volume service, and the commands that the REST service and the tray menu
    /// send: "{name}=set,{volume}", "{name}=fade,{seconds},{volume}", "{name}=check",
    /// "{name}=mute,{True|False}" and "Remap:{name}={value}".
    /// </summary>
    static class Program
    {
        const string LineIn = "linein";

        static PreFetch prefetch;

        /// <summary>
        /// The volume that the latest set or fade asked for, per name, so a fade can tell that a
        /// newer command overrides it.
        /// </summary>
        static Dictionary<string, float> targetVolumes = new Dictionary<string, float>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Volumes given as a word, used when the registry has no value of that name.
        /// </summary>
        static Dictionary<string, float> namedVolumes = new Dictionary<string, float>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "high", 80 },
            { "low", 20 }
        };

        [STAThread]
        static void Main()
        {
            prefetch = new PreFetch();
            prefetch.Initialize();

            DataLoader.LogSoftwareVersion();

            int port = Convert.ToInt32(DataLoader.GetRegistryValue("port", 8088));
            new VolumeServiceHost().RunService(port);

            prefetch.Dispose();
        }

        internal static float? GetTargetVolume(string name)
        {
            lock (targetVolumes)
            {
                float volume;
                if (targetVolumes.TryGetValue(name, out volume))
                    return volume;
                return null;
            }
        }

        static void SetTargetVolume(string name, float volume)
        {
            lock (targetVolumes)
                targetVolumes[name] = volume;
        }

        internal static string Prefetch(string url)
        {
            var response = new Dictionary<string, object>();
            response["url"] = prefetch.PreFetchItem(url);
            return new JavaScriptSerializer().Serialize(response);
        }

        internal static string ReceiveCommand(string command)
        {
            var response = new Dictionary<string, object>();
            try
            {
                if (command.StartsWith("Remap:", StringComparison.InvariantCultureIgnoreCase))
                {
                    string[] map = command.Substring(6).Split(new char[] { '=' }, 2);
                    if (map.Length != 2 || map[0].Length == 0 || map[1].Length == 0)
                        return Error(response, command, "malformed command");
                    DataLoader.SetRegistryValue("Remap\\" + map[0], map[1]);
                    response["name"] = map[0];
                    response["value"] = map[1];
                    return new JavaScriptSerializer().Serialize(response);
                }

                string[] split = command.Split(new char[] { '=' }, 2);
                if (split.Length != 2 || split[0].Length == 0)
                    return Error(response, command, "malformed command");
                string name = DataLoader.GetRegistryValue("Remap\\" + split[0], split[0]).ToString();
                string[] args = split[1].Split(',');
                response["name"] = name;

                if (name.Equals(LineIn, StringComparison.InvariantCultureIgnoreCase))
                    return LineInCommand(response, name, args);

                IAudioSessionControl2 control = FindSession(name);
                if (control == null)
                    return Error(response, name, "unknown name");
                ISimpleAudioVolume volumeControl = control as ISimpleAudioVolume;
                Guid guid = Guid.Empty;
                float volume;

                if (args[0] == "set" && args.Length == 2 && ParseVolume(args[1], out volume))
                {
                    SetTargetVolume(name, volume);
                    volumeControl.SetMasterVolume(volume / 100f, ref guid);
                }
                else if (args[0] == "fade" && args.Length == 3 && ParseVolume(args[2], out volume))
                {
                    Fader fader = new Fader() { Control = control, Name = name, Seconds = ParseFloat(args[1]), Volume = volume };
                    SetTargetVolume(name, volume);
                    new Thread(fader.FadeApplication) { IsBackground = true }.Start();
                }
                else if (args[0] == "mute" && args.Length == 2)
                {
                    volumeControl.SetMute(bool.Parse(args[1]), ref guid);
                }
                else if (args[0] != "check" || args.Length != 1)
                    return Error(response, name, "malformed command");

                float gain;
                bool mute;
                volumeControl.GetMasterVolume(out gain);
                volumeControl.GetMute(out mute);
                response["volume"] = (int)Math.Round(gain * 100);
                response["mute"] = mute;
            }
            catch (FormatException)
            {
                return Error(response, command, "malformed command");
            }
            return new JavaScriptSerializer().Serialize(response);
        }

        static string LineInCommand(Dictionary<string, object> response, string name, string[] args)
        {
            IPart part = GetLineInPart();
            IAudioVolumeLevel level = GetVolumeObject(part);
            if (level == null)
                return Error(response, name, "unknown name");
            float volume;

            if (args[0] == "set" && args.Length == 2 && ParseVolume(args[1], out volume))
            {
                SetTargetVolume(name, volume);
                SetVolumeLevelAsPercentage(level, volume);
            }
            else if (args[0] == "fade" && args.Length == 3 && ParseVolume(args[2], out volume))
            {
                Fader fader = new Fader() { Part = part, Name = name, Seconds = ParseFloat(args[1]), Volume = volume };
                SetTargetVolume(name, volume);
                new Thread(fader.FadePart) { IsBackground = true }.Start();
            }
            else if (args[0] != "check" || args.Length != 1)
                return Error(response, name, "malformed command");

            response["volume"] = (int)Math.Round(GetVolumeLevelAsPercentage(level));
            return new JavaScriptSerializer().Serialize(response);
        }

        static string Error(Dictionary<string, object> response, string name, string error)
        {
            response["name"] = name;
            response["error"] = error;
            return new JavaScriptSerializer().Serialize(response);
        }

        static float ParseFloat(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A volume in percent, or a word whose volume is read from the registry value of that name.
        /// </summary>
        static bool ParseVolume(string value, out float volume)
        {
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out volume))
                return true;
            float named;
            object registered = DataLoader.GetRegistryValue(value, namedVolumes.TryGetValue(value, out named) ? (object)named : null);
            if (registered == null)
                return false;
            volume = Convert.ToSingle(registered, CultureInfo.InvariantCulture);
            return true;
        }

        static T Activate<T>(IMMDevice device)
        {
            Guid iid = typeof(T).GUID;
            object activated;
            device.Activate(ref iid, CLSCTX.ALL, IntPtr.Zero, out activated);
            return (T)activated;
        }

        /// <summary>
        /// The audio session of the default render endpoint whose display name or process name is
        /// the given name, case-insensitive; null when there is none.
        /// </summary>
        static IAudioSessionControl2 FindSession(string name)
        {
            IMMDeviceEnumerator enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
            IMMDevice device;
            enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out device);
            IAudioSessionEnumerator sessions;
            Activate<IAudioSessionManager2>(device).GetSessionEnumerator(out sessions);
            int count;
            sessions.GetCount(out count);
            for (int i = 0; i < count; i++)
            {
                IAudioSessionControl2 control;
                string displayName;
                int processId;
                sessions.GetSession(i, out control);
                control.GetDisplayName(out displayName);
                if (name.Equals(displayName, StringComparison.InvariantCultureIgnoreCase))
                    return control;
                control.GetProcessId(out processId);
                try
                {
                    if (processId != 0 && name.Equals(Process.GetProcessById(processId).ProcessName, StringComparison.InvariantCultureIgnoreCase))
                        return control;
                }
                catch (ArgumentException)
                {
                    // the process has ended
                }
            }
            return null;
        }

        /// <summary>
        /// The part that the default capture endpoint's connector is connected to: the line in.
        /// </summary>
        static IPart GetLineInPart()
        {
            IMMDeviceEnumerator enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
            IMMDevice device;
            IConnector connector, connectedTo;
            enumerator.GetDefaultAudioEndpoint(EDataFlow.eCapture, ERole.eConsole, out device);
            Activate<IDeviceTopology>(device).GetConnector(0, out connector);
            connector.GetConnectedTo(out connectedTo);
            return connectedTo as IPart;
        }

        internal static IAudioVolumeLevel GetVolumeObject(IPart part)
        {
            if (part == null)
                return null;
            Guid iid = typeof(IAudioVolumeLevel).GUID;
            object level;
            if (part.Activate(CLSCTX.ALL, ref iid, out level) != 0)
                return null;
            return level as IAudioVolumeLevel;
        }

        /// <summary>
        /// The level of all channels, averaged, as a percentage of the part's range in dB.
        /// </summary>
        internal static float GetVolumeLevelAsPercentage(IAudioVolumeLevel level)
        {
            int channels;
            float total = 0;
            level.GetChannelCount(out channels);
            for (int channel = 0; channel < channels; channel++)
            {
                float min, max, stepping, dB;
                level.GetLevelRange(channel, out min, out max, out stepping);
                level.GetLevel(channel, out dB);
                total += 100f * (dB - min) / (max - min);
            }
            return channels == 0 ? 0 : total / channels;
        }

        internal static void SetVolumeLevelAsPercentage(IAudioVolumeLevel level, float percent)
        {
            int channels;
            Guid guid = Guid.Empty;
            level.GetChannelCount(out channels);
            for (int channel = 0; channel < channels; channel++)
            {
                float min, max, stepping;
                level.GetLevelRange(channel, out min, out max, out stepping);
                level.SetLevel(channel, min + (max - min) * percent / 100f, ref guid);
            }
        }
    }
}
