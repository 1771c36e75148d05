// Stand-in for Windows Core Audio as NAudio wraps it: the entry to the in-memory audio system.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    public class MMDeviceEnumerator : IDisposable
    {
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
            => AudioSystem.Devices(device =>
                (dataFlow == DataFlow.All || device.DataFlow == dataFlow) && (device.State & dwStateMask) != 0);

        /// <summary>
        /// Throws as Windows does when the flow has no default device.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
            => AudioSystem.Default(dataFlow) ?? throw new COMException("Element not found.", unchecked((int)0x80070490));

        public MMDevice GetDevice(string id) => AudioSystem.Devices(device => device.ID == id).FirstOrDefault();

        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            AudioSystem.Register(client, true);
            return 0;
        }

        public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            AudioSystem.Register(client, false);
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
