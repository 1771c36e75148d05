using Core.Events.Args;
using Core.Events.Args.Internal;
using Core.Utils;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;
using System.Timers;
using SessionCreatedArgs = Core.Events.Args.SessionCreatedArgs;

namespace Core
{
    /// <summary>
    /// Wraps one audio endpoint and caches its name, icon, volume and mute. Bootstrap hands on its
    /// sessions, follows its volume and starts reading its peak level; Dispose stops all of that.
    /// Two devices with the same Id are equal.
    /// </summary>
    internal class Device : IDisposable
    {
        public MMDevice RawDevice { get; }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public float Volume { get; set; }
        public bool Mute { get; set; }
        public DataFlow Type { get; set; }

        /// <summary>
        /// Windows meters a microphone only while something captures it, so capture devices get a
        /// capture that MixerWatcher.ListenToAudioDevices starts and stops. Null for render devices.
        /// </summary>
        public WasapiCapture MeterListener { get; set; }
        public Timer MeterTimer { get; set; }

        public event EventHandler<SessionCreatedArgs> SessionCreated;
        public event EventHandler<DeviceUpdatedArgs> DeviceChanged;
        public event EventHandler<DeviceMeterArgs> DeviceMeterUpdated;

        public Device(MMDevice rawDevice)
        {
            RawDevice = rawDevice;
            Id = rawDevice.ID;
            Name = rawDevice.FriendlyName;
            Type = rawDevice.DataFlow;
            Volume = rawDevice.AudioEndpointVolume.MasterVolumeLevelScalar;
            Mute = rawDevice.AudioEndpointVolume.Mute;
            Icon = GetIcon(rawDevice.IconPath);

            if (Type == DataFlow.Capture)
                MeterListener = new WasapiCapture(rawDevice);
        }

        public void Bootstrap()
        {
            var sessions = RawDevice.AudioSessionManager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
                SendSessionCreated(new Session(sessions[i]));

            RawDevice.AudioSessionManager.OnSessionCreated += AudioSessionManager_OnSessionCreated;
            RawDevice.AudioEndpointVolume.OnVolumeNotification += AudioEndpointVolume_OnVolumeNotification;

            // Read as often as Session's meter.
            MeterTimer = new Timer()
            {
                Interval = 50,
            };

            MeterTimer.Elapsed += MeterTimer_Elapsed;
            MeterTimer.AutoReset = true;
            MeterTimer.Enabled = true;
        }

        public void Dispose()
        {
            RawDevice.AudioSessionManager.OnSessionCreated -= AudioSessionManager_OnSessionCreated;
            RawDevice.AudioEndpointVolume.OnVolumeNotification -= AudioEndpointVolume_OnVolumeNotification;
            MeterTimer?.Dispose();
            MeterListener?.Dispose();
        }

        public override bool Equals(object obj) => obj is Device device && device.Id == Id;

        public override int GetHashCode() => Id.GetHashCode();

        /// <summary>
        /// IconPath is "file,index", the file possibly holding environment variables.
        /// </summary>
        private static string GetIcon(string iconPath)
        {
            if (string.IsNullOrEmpty(iconPath)) return null;

            var comma = iconPath.LastIndexOf(',');
            var file = comma < 0 ? iconPath : iconPath.Substring(0, comma);
            int.TryParse(comma < 0 ? "0" : iconPath.Substring(comma + 1), out var index);
            return IconExtractor.ExtractToBase64Png(Environment.ExpandEnvironmentVariables(file), index, true);
        }

        private void AudioSessionManager_OnSessionCreated(object sender, IAudioSessionControl newSession)
        {
            SendSessionCreated(new Session(newSession));
        }

        private void SendSessionCreated(Session session)
        {
            SessionCreated?.Invoke(this, new SessionCreatedArgs()
            {
                Session = session
            });
        }

        private void AudioEndpointVolume_OnVolumeNotification(AudioVolumeNotificationData data)
        {
            Volume = data.MasterVolume;
            Mute = data.Muted;

            DeviceChanged?.Invoke(this, new DeviceUpdatedArgs()
            {
                DeviceId = Id,
                Volume = Volume,
                Mute = Mute
            });
        }

        private void MeterTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                float level = RawDevice.AudioMeterInformation.MasterPeakValue;
                // As with sessions, a silent device sends no meter messages.
                if (level > 0)
                    DeviceMeterUpdated?.Invoke(this, new DeviceMeterArgs()
                    {
                        DeviceId = Id,
                        MeterLevel = level
                    });
            }
            catch (System.Runtime.InteropServices.COMException) { }
        }
    }
}
