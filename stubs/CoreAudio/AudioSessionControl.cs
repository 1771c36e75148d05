// Stand-in for Windows Core Audio as NAudio wraps it.
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    public class AudioSessionControl
    {
        private readonly EndpointSession _session;

        public AudioSessionControl(IAudioSessionControl audioSessionControl)
        {
            // Unlike NAudio, which accepts any IAudioSessionControl, this stub casts, so any other
            // implementation throws InvalidCastException.
            _session = (EndpointSession)audioSessionControl;
            SimpleAudioVolume = new SimpleAudioVolume(_session);
            // An expired session plays nothing.
            AudioMeterInformation = new AudioMeterInformation(
                () => State == AudioSessionState.AudioSessionStateExpired ? 0 : _session.Peak);
        }

        public uint GetProcessID => _session.ProcessId;
        public string GetSessionIdentifier => _session.Identifier;
        public string DisplayName => _session.DisplayName;
        public bool IsSystemSoundsSession => _session.IsSystemSounds;
        public AudioSessionState State => _session.State;
        public SimpleAudioVolume SimpleAudioVolume { get; }
        public AudioMeterInformation AudioMeterInformation { get; }

        public void RegisterEventClient(IAudioSessionEventsHandler eventClient) => _session.Register(eventClient);

        public void UnRegisterEventClient(IAudioSessionEventsHandler eventClient) => _session.Unregister(eventClient);
    }
}
