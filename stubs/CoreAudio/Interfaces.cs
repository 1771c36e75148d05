// Stand-in for Windows Core Audio as NAudio wraps it: the interfaces that the core implements, and the
// session interface that the in-memory audio system hands out.
using System;

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }

    public interface IAudioSessionEventsHandler
    {
        void OnVolumeChanged(float volume, bool isMuted);
        void OnDisplayNameChanged(string displayName);
        void OnIconPathChanged(string iconPath);
        void OnChannelVolumeChanged(uint channelCount, IntPtr newVolumes, uint channelIndex);
        void OnGroupingParamChanged(ref Guid groupingId);
        void OnStateChanged(AudioSessionState state);
        void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason);
    }

    /// <summary>
    /// A session as the audio system hands it out; AudioSessionControl wraps it.
    /// </summary>
    public interface IAudioSessionControl
    {
    }

    public enum AudioSessionState
    {
        AudioSessionStateInactive,
        AudioSessionStateActive,
        AudioSessionStateExpired
    }

    public enum AudioSessionDisconnectReason
    {
        DisconnectReasonDeviceRemoval,
        DisconnectReasonServerShutdown,
        DisconnectReasonFormatChanged,
        DisconnectReasonSessionLogoff,
        DisconnectReasonSessionDisconnected,
        DisconnectReasonExclusiveModeOverride
    }
}
