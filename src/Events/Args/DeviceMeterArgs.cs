/*
 * Device raises this with its id when its peak level is above zero.
 */
using System;

namespace Core.Events.Args
{
    public class DeviceMeterArgs : EventArgs
    {
        public string DeviceId { get; set; }
        public float MeterLevel { get; set; }
    }
}
