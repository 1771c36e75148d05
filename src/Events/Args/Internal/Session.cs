/*
 * A session snapshot with an id, a name, a list of paths, volume and mute.
 */
using System.Collections.Generic;

namespace Core.Events.Args.Internal
{
    public class Session
    {
        public string SessionId { get; set; }
        public string Name { get; set; }
        public List<string> Paths { get; set; }
        public float Volume { get; set; }
        public bool Mute { get; set; }
    }
}
