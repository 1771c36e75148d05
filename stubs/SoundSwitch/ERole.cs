// Stand-in for SoundSwitch.Audio.Manager (served by no registry).
namespace SoundSwitch.Audio.Manager.Interop.Enum
{
    public enum ERole
    {
        eConsole,
        eMultimedia,
        eCommunications
    }
}
