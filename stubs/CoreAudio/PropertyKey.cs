// Stand-in for Windows Core Audio as NAudio wraps it: the key of a changed device property,
// which the in-memory audio system never announces.
namespace NAudio.CoreAudioApi
{
    public struct PropertyKey
    {
    }
}
