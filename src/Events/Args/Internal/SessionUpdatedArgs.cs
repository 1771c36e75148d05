/*
 * Describes a change to one session; besides id and name it holds both a single Path and a Paths
 * list, and its volume, mute, focus, created, removed and curve may each be null.
 */
using System;
using System.Collections.Generic;

namespace Core.Events.Args.Internal
{
    public class SessionUpdatedArgs : EventArgs
    {
        public string SessionId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public List<string> Paths { get; set; }
        public float? Volume { get; set; }
        public bool? Mute { get; set; }
        public bool? IsFocus { get; set; }
        public bool? Created { get; set; }
        public bool? Removed { get; set; }
        public double? Curve { get; set; }
        public VolumeSteps VolumeSteps { get; set; }
    }
}
