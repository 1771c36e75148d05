/*
 * Maps each data flow to the id of its default device.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace Core.Events.Args.Internal
{
    public class DefaultDeviceUpdatedArgs : EventArgs
    {
        public Dictionary<DataFlow, string> DefaultDevices { get; set; }
    }
}
