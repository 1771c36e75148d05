/*
 * Names targets by device id, session id or session path, and carries focus, volume, steps, mute
 * and curve; every member may be null.
 */
using System.Collections.Generic;

namespace Core.Events.Args
{
    public class GenericUpdateArgs
    {
        public List<string> DeviceIds { get; set; }
        public List<string> SessionIds { get; set; }
        public List<string> SessionPaths { get; set; }
        public bool? Focus { get; set; }
        public float? Volume { get; set; }
        public VolumeSteps VolumeSteps { get; set; }
        public bool? Mute { get; set; }
        public double? Curve { get; set; }
    }
}
