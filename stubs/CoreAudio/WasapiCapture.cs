// Stand-in for Windows Core Audio as NAudio wraps it: a capture of a device, which makes its meter read.
using System;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IDisposable
    {
        private readonly MMDevice _device;
        private bool _recording;

        public WasapiCapture(MMDevice captureDevice)
        {
            _device = captureDevice;
        }

        public void StartRecording()
        {
            if (_recording) throw new InvalidOperationException("Previous recording still in progress");
            _recording = true;
            _device.Capture(true);
        }

        public void StopRecording()
        {
            if (!_recording) return;
            _recording = false;
            _device.Capture(false);
        }

        public void Dispose() => StopRecording();
    }
}
