// Stand-in for Windows Core Audio as NAudio wraps it: the peak level of a device or session.
using System;

namespace NAudio.CoreAudioApi
{
    public class AudioMeterInformation
    {
        private readonly Func<float> _peak;

        internal AudioMeterInformation(Func<float> peak)
        {
            _peak = peak;
        }

        public float MasterPeakValue => _peak();
    }
}
