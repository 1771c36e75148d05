/*
 * Device's volume notification fills only the id, volume and mute; the other nullable fields stay
 * null there.
 */
using System;

namespace Core.Events.Args.Internal
{
    public class DeviceUpdatedArgs : EventArgs
    {
        public string DeviceId { get; set; }
        public float? Volume { get; set; }
        public bool? Mute { get; set; }
        public bool? Created { get; set; }
        public bool? Removed { get; set; }
        public double? Curve { get; set; }
        public VolumeSteps VolumeSteps { get; set; }
    }
}
