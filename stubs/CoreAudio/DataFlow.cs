// Stand-in for Windows Core Audio as NAudio wraps it.
namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }
}
