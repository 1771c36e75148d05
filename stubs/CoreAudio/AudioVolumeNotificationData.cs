// Stand-in for Windows Core Audio as NAudio wraps it: what a device's volume notification carries.
namespace NAudio.CoreAudioApi
{
    public class AudioVolumeNotificationData
    {
        public AudioVolumeNotificationData(float masterVolume, bool muted)
        {
            MasterVolume = masterVolume;
            Muted = muted;
        }

        public float MasterVolume { get; }
        public bool Muted { get; }
    }
}
