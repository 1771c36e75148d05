/*
 * Device raises this with a Session wrapping each existing and each new audio session.
 */
using System;

namespace Core.Events.Args
{
    internal class SessionCreatedArgs : EventArgs
    {
        public Session Session { get; set; }
    }
}
