/*
 * A plain snapshot of a device: id, name, icon, volume, mute and flow, with no link to the
 * endpoint.
 */
using NAudio.CoreAudioApi;

namespace Core.Events.Args.Internal
{
    public class Device
    {
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public float Volume { get; set; }
        public bool Mute { get; set; }
        public DataFlow Type { get; set; }
    }
}
