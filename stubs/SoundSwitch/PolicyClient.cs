// Stand-in for SoundSwitch.Audio.Manager (served by no registry): switches the default device of the
// in-memory audio system that stands in for Windows Core Audio.
using NAudio.CoreAudioApi;
using SoundSwitch.Audio.Manager.Interop.Enum;

namespace SoundSwitch.Audio.Manager.Interop.Client
{
    public class PolicyClient
    {
        public void SetDefaultEndpoint(string devId, ERole eRole) => AudioSystem.SetDefault(devId, (Role)eRole);
    }
}
