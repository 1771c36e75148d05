/*
 * Identifies a device only by its id.
 */
using System;

namespace Core.Events.Args.Internal
{
    public class DeviceRemovedArgs : EventArgs
    {
        public string DeviceId { get; set; }
    }
}
