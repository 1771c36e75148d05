// Stand-in for Windows Core Audio as NAudio wraps it: one endpoint of the in-memory audio system.
using System;
using System.Threading;

namespace NAudio.CoreAudioApi
{
    public class MMDevice : IDisposable
    {
        private int _captures;

        internal MMDevice(string id, DataFlow dataFlow)
        {
            ID = id;
            DataFlow = dataFlow;
            // Windows meters a microphone only while something captures it.
            AudioMeterInformation = new AudioMeterInformation(
                () => DataFlow == DataFlow.Capture && _captures == 0 ? 0 : Peak);
        }

        public string ID { get; }
        public string FriendlyName { get; internal set; }
        public DataFlow DataFlow { get; }
        public DeviceState State { get; internal set; }
        public string IconPath { get; internal set; }
        public AudioEndpointVolume AudioEndpointVolume { get; } = new AudioEndpointVolume();
        public AudioSessionManager AudioSessionManager { get; } = new AudioSessionManager();
        public AudioMeterInformation AudioMeterInformation { get; }
        internal float Peak { get; set; }

        internal void Capture(bool start) => Interlocked.Add(ref _captures, start ? 1 : -1);

        public void Dispose()
        {
        }
    }
}
