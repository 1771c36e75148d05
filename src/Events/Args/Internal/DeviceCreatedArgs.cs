/*
 * Extends DeviceUpdatedArgs with a name, an icon and a data flow.
 */
using NAudio.CoreAudioApi;

namespace Core.Events.Args.Internal
{
    public class DeviceCreatedArgs : DeviceUpdatedArgs
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public DataFlow Type { get; set; }
    }
}
