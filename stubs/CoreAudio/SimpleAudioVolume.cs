// Stand-in for Windows Core Audio as NAudio wraps it: a session's volume and mute.
namespace NAudio.CoreAudioApi
{
    public class SimpleAudioVolume
    {
        private readonly EndpointSession _session;

        internal SimpleAudioVolume(EndpointSession session)
        {
            _session = session;
        }

        public float Volume
        {
            get => _session.Volume;
            set => _session.SetVolume(value, _session.Mute)();
        }

        public bool Mute
        {
            get => _session.Mute;
            set => _session.SetVolume(_session.Volume, value)();
        }
    }
}
