// Stand-in for Windows Core Audio as NAudio wraps it: one audio session of the in-memory audio
// system (see AudioSystem). AudioSessionControl wraps it.
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    internal class EndpointSession : IAudioSessionControl
    {
        private readonly List<IAudioSessionEventsHandler> _clients = new List<IAudioSessionEventsHandler>();

        public string Identifier { get; set; }
        public uint ProcessId { get; set; }
        public string DisplayName { get; set; }
        public bool IsSystemSounds { get; set; }
        public float Peak { get; set; }
        public float Volume { get; private set; } = 1;
        public bool Mute { get; private set; }
        public AudioSessionState State { get; private set; } = AudioSessionState.AudioSessionStateActive;

        public void Register(IAudioSessionEventsHandler client)
        {
            lock (_clients) _clients.Add(client);
        }

        public void Unregister(IAudioSessionEventsHandler client)
        {
            lock (_clients) _clients.Remove(client);
        }

        /// <summary>
        /// Gives back the OnVolumeChanged calls that Windows makes to every client, the caller's
        /// own included, for the caller to make once it holds no lock.
        /// </summary>
        public Action SetVolume(float volume, bool mute)
        {
            Volume = volume;
            Mute = mute;
            return Announce(client => client.OnVolumeChanged(volume, mute));
        }

        public Action Expire()
        {
            State = AudioSessionState.AudioSessionStateExpired;
            return Announce(client => client.OnStateChanged(AudioSessionState.AudioSessionStateExpired));
        }

        /// <summary>
        /// What Windows tells the clients of each session of an endpoint that is removed.
        /// </summary>
        public Action Disconnect()
        {
            State = AudioSessionState.AudioSessionStateExpired;
            return Announce(client => client.OnSessionDisconnected(AudioSessionDisconnectReason.DisconnectReasonDeviceRemoval));
        }

        private Action Announce(Action<IAudioSessionEventsHandler> call)
        {
            IAudioSessionEventsHandler[] clients;
            lock (_clients) clients = _clients.ToArray();
            return () => Array.ForEach(clients, call);
        }
    }
}
