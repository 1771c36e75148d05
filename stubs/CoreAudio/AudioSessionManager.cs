// Stand-in for Windows Core Audio as NAudio wraps it: the sessions of one device.
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    public delegate void SessionCreatedDelegate(object sender, IAudioSessionControl newSession);

    public class AudioSessionManager
    {
        private readonly List<EndpointSession> _sessions = new List<EndpointSession>();

        public event SessionCreatedDelegate OnSessionCreated;

        public SessionCollection Sessions => new SessionCollection(ToArray());

        internal EndpointSession Find(string identifier)
        {
            lock (_sessions) return _sessions.Find(session => session.Identifier == identifier);
        }

        /// <summary>
        /// Gives back the OnSessionCreated call, to be made once the caller holds no lock.
        /// </summary>
        internal Action Add(EndpointSession session)
        {
            lock (_sessions) _sessions.Add(session);
            return () => OnSessionCreated?.Invoke(this, session);
        }

        internal Action Remove(EndpointSession session)
        {
            lock (_sessions) _sessions.Remove(session);
            return session.Expire();
        }

        internal EndpointSession[] ToArray()
        {
            lock (_sessions) return _sessions.ToArray();
        }
    }
}
