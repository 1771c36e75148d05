/*
 * Holds only a list of device ids.
 */
using System.Collections.Generic;

namespace Core.Events.Args
{
    public class ListenToAudioDevicesArgs
    {
        public List<string> DeviceIds { get; set; }
    }
}
