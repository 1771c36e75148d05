/*
 * Carries a session's meter level with its volume, mute, focus state and paths; only the paths
 * list can be null.
 */
using System;
using System.Collections.Generic;

namespace Core.Events.Args
{
    public class SessionMeterArgs : EventArgs
    {
        public string SessionId { get; set; }
        public bool Mute { get; set; }
        public float Volume { get; set; }
        public float MeterLevel { get; set; }
        public bool IsFocus { get; set; }
        public List<string> Paths { get; set; }
    }
}
