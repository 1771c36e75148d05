/*
 * Identifies a session by its id and one path.
 */
using System;

namespace Core.Events.Args.Internal
{
    public class SessionRemovedArgs : EventArgs
    {
        public string SessionId { get; set; }
        public string Path { get; set; }
    }
}
