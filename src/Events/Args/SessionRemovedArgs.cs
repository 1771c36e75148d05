/*
 * Carries the Session object itself, not just its id.
 */
using System;

namespace Core.Events.Args
{
    internal class SessionRemovedArgs : EventArgs
    {
        public Session Session { get; set; }
    }
}
