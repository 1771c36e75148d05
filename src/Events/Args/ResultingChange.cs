/*
 * A volume and a mute, either of which may be null.
 */
namespace Core.Events.Args
{
    public class ResultingChange
    {
        public float? Volume { get; set; }
        public bool? Mute { get; set; }
    }
}
