/*
 * A step count and a total number of steps; no range is enforced.
 */
namespace Core.Events.Args
{
    public class VolumeSteps
    {
        public int Steps { get; set; }
        public int TotalSteps { get; set; }
    }
}
