// Stand-in for Windows Core Audio as NAudio wraps it: the sessions a device held when asked.
namespace NAudio.CoreAudioApi
{
    public class SessionCollection
    {
        private readonly EndpointSession[] _sessions;

        internal SessionCollection(EndpointSession[] sessions)
        {
            _sessions = sessions;
        }

        public int Count => _sessions.Length;

        public AudioSessionControl this[int index] => new AudioSessionControl(_sessions[index]);
    }
}
