/*
 * Gathers session and device updates keyed by string, defaults per flow and a MIDI flag; only the
 * two update maps start non-null.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace Core.Events.Args.Internal
{
    public class BulkUpdateArgs : EventArgs
    {
        public Dictionary<string, SessionUpdatedArgs> Sessions { get; set; } = new Dictionary<string, SessionUpdatedArgs>();
        public Dictionary<string, DeviceUpdatedArgs> Devices { get; set; } = new Dictionary<string, DeviceUpdatedArgs>();
        public Dictionary<DataFlow, string> DefaultDevices { get; set; }
        public bool? MidiDevicesChanged { get; set; }
    }
}
