/*
 * Holds a list of device ids and one DataFlow, render or capture.
 */
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace Core.Events.Args
{
    public class DefaultAudioDeviceArgs
    {
        public List<string> DeviceIds { get; set; }
        public DataFlow Flow { get; set; }
    }
}
