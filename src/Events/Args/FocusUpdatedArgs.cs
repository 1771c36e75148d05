/*
 * Four optional settings, volume, volume steps, mute and curve; any may be null.
 */
namespace Core.Events.Args
{
    public class FocusUpdatedArgs
    {
        public float? Volume { get; set; }
        public VolumeSteps VolumeSteps { get; set; }
        public bool? Mute { get; set; }
        public double? Curve { get; set; }
    }
}
