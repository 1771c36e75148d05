// Stand-in for Windows Core Audio as NAudio wraps it: a device's volume and mute.
using System;

namespace NAudio.CoreAudioApi
{
    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioEndpointVolume
    {
        private float _level = 1;
        private bool _mute;

        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification;

        public float MasterVolumeLevelScalar
        {
            get => _level;
            set => Set(value, _mute)();
        }

        public bool Mute
        {
            get => _mute;
            set => Set(_level, value)();
        }

        /// <summary>
        /// Gives back the OnVolumeNotification that Windows raises for every change, the caller's
        /// own included, to be raised once the caller holds no lock.
        /// </summary>
        internal Action Set(float level, bool mute)
        {
            _level = level;
            _mute = mute;
            var data = new AudioVolumeNotificationData(level, mute);
            return () => OnVolumeNotification?.Invoke(data);
        }
    }
}
