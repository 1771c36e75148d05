// Stand-in for Windows Core Audio: the in-memory audio system behind MMDeviceEnumerator and
// PolicyClient. The JSON endpoints file named by AUDIO_ENDPOINTS describes it (no endpoints when
// unset); the file is polled, and what changed since its last read is announced as Windows would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NAudio.CoreAudioApi
{
    internal static class AudioSystem
    {
        private static readonly object _lock = new object();
        private static readonly List<MMDevice> _devices = new List<MMDevice>();
        private static readonly Dictionary<DataFlow, string> _defaults = new Dictionary<DataFlow, string>();
        private static readonly List<IMMNotificationClient> _clients = new List<IMMNotificationClient>();
        private static readonly Timer _poll;
        private static string _text;
        private static JObject _file = new JObject();

        static AudioSystem()
        {
            Read();
            _poll = new Timer(_ =>
            {
                Read();
                _poll.Change(200, Timeout.Infinite);
            }, null, 200, Timeout.Infinite);
        }

        public static List<MMDevice> Devices(Predicate<MMDevice> match)
        {
            lock (_lock) return _devices.FindAll(match);
        }

        public static MMDevice Default(DataFlow flow)
        {
            // Role plays no part here: one default per flow serves every role, while Windows keeps
            // a separate default for each role.
            lock (_lock) return _defaults.TryGetValue(flow, out var id) ? _devices.Find(device => device.ID == id) : null;
        }

        public static void Register(IMMNotificationClient client, bool register)
        {
            lock (_lock)
            {
                if (register) _clients.Add(client);
                else _clients.Remove(client);
            }
        }

        /// <summary>
        /// Makes the device the default of its flow, for the role given.
        /// </summary>
        public static void SetDefault(string deviceId, Role role)
        {
            Action announce;
            lock (_lock)
            {
                var device = _devices.Find(candidate => candidate.ID == deviceId);
                if (device == null) return;
                // Windows changes the default only for the role given; this stub changes it for
                // every role of the flow yet announces only the given role.
                _defaults[device.DataFlow] = deviceId;
                announce = Announce(client => client.OnDefaultDeviceChanged(device.DataFlow, role, deviceId));
            }

            announce();
        }

        private static void Read()
        {
            var path = Environment.GetEnvironmentVariable("AUDIO_ENDPOINTS");
            if (string.IsNullOrEmpty(path)) return;
            var announcements = new List<Action>();
            lock (_lock)
            {
                JObject file;
                try
                {
                    var text = File.ReadAllText(path);
                    if (text == _text) return;
                    file = JObject.Parse(text);
                    _text = text;
                }
                // A file caught while it is written is read again at the next poll.
                catch (Exception ex) when (ex is IOException || ex is JsonException)
                {
                    return;
                }

                Apply(file, announcements);
                _file = file;
            }

            // Announced with no lock held, since the listeners call back in.
            announcements.ForEach(announce => announce());
        }

        /// <summary>
        /// Applies what changed between the last read of the file and this one, so that a change
        /// made through the API stays until the file changes that same value.
        /// </summary>
        private static void Apply(JObject file, List<Action> announcements)
        {
            var before = Entries(_file["devices"], "id");
            foreach (var (id, entry) in Entries(file["devices"], "id"))
            {
                before.TryGetValue(id, out var old);
                before.Remove(id);
                var device = _devices.Find(candidate => candidate.ID == id);
                if (old == null)
                {
                    device = new MMDevice(id, Read(entry, "flow", DataFlow.Render));
                    _devices.Add(device);
                    announcements.Add(Announce(client => client.OnDeviceAdded(id)));
                }

                var state = Read(entry, "state", DeviceState.Active);
                if (old != null && state != device.State)
                    announcements.Add(Announce(client => client.OnDeviceStateChanged(id, state)));
                device.State = state;
                device.FriendlyName = Read(entry, "name", "");
                device.IconPath = Read(entry, "iconPath", "");
                device.Peak = Read(entry, "peak", 0f);
                var endpoint = device.AudioEndpointVolume;
                ApplyVolume(old, entry, endpoint.MasterVolumeLevelScalar, endpoint.Mute, endpoint.Set, announcements);
                ApplySessions(device.AudioSessionManager, old, entry, announcements);
            }

            foreach (var id in before.Keys)
            {
                var device = _devices.Find(candidate => candidate.ID == id);
                _devices.Remove(device);
                foreach (var session in device.AudioSessionManager.ToArray())
                    announcements.Add(session.Disconnect());
                announcements.Add(Announce(client => client.OnDeviceRemoved(id)));
            }

            foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
            {
                var id = (string)file["defaults"]?[flow.ToString()];
                if (id == (string)_file["defaults"]?[flow.ToString()]) continue;
                if (id == null) _defaults.Remove(flow);
                else _defaults[flow] = id;
                foreach (Role role in Enum.GetValues(typeof(Role)))
                    announcements.Add(Announce(client => client.OnDefaultDeviceChanged(flow, role, id)));
            }
        }

        /// <summary>
        /// The sessions of a device that is new are added without a word: the device is
        /// announced, and whoever takes it up finds them there.
        /// </summary>
        private static void ApplySessions(AudioSessionManager manager, JObject oldDevice, JObject device, List<Action> announcements)
        {
            var before = Entries(oldDevice?["sessions"], "identifier");
            foreach (var (identifier, entry) in Entries(device["sessions"], "identifier"))
            {
                before.TryGetValue(identifier, out var old);
                before.Remove(identifier);
                var session = old == null ? new EndpointSession { Identifier = identifier } : manager.Find(identifier);
                session.ProcessId = Read(entry, "pid", 0u);
                session.DisplayName = Read(entry, "displayName", "");
                session.IsSystemSounds = Read(entry, "system", false);
                session.Peak = Read(entry, "peak", 0f);
                ApplyVolume(old, entry, session.Volume, session.Mute, session.SetVolume, announcements);
                if (old != null) continue;
                var announce = manager.Add(session);
                if (oldDevice != null) announcements.Add(announce);
            }

            foreach (var identifier in before.Keys)
                announcements.Add(manager.Remove(manager.Find(identifier)));
        }

        /// <summary>
        /// Sets the volume or mute that the file changed, and announces it unless the entry is new.
        /// </summary>
        private static void ApplyVolume(JObject old, JObject entry, float volume, bool mute,
            Func<float, bool, Action> set, List<Action> announcements)
        {
            var newVolume = Read(entry, "volume", 1f);
            var newMute = Read(entry, "mute", false);
            var volumeChanged = old == null || newVolume != Read(old, "volume", 1f);
            var muteChanged = old == null || newMute != Read(old, "mute", false);
            if (!volumeChanged && !muteChanged) return;
            var announce = set(volumeChanged ? newVolume : volume, muteChanged ? newMute : mute);
            if (old != null) announcements.Add(announce);
        }

        private static Dictionary<string, JObject> Entries(JToken list, string key)
        {
            var entries = new Dictionary<string, JObject>();
            foreach (var entry in (list as JArray ?? new JArray()).Children<JObject>())
                if (entry[key] != null) entries[(string)entry[key]] = entry;
            return entries;
        }

        private static T Read<T>(JObject entry, string key, T fallback)
            => entry[key] == null || entry[key].Type == JTokenType.Null ? fallback : entry[key].ToObject<T>();

        private static Action Announce(Action<IMMNotificationClient> call)
        {
            var clients = _clients.ToArray();
            return () => Array.ForEach(clients, call);
        }
    }
}
