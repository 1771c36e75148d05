// Stand-in for Windows Core Audio as NAudio wraps it.
namespace NAudio.CoreAudioApi
{
    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }
}
