/*
 * Checks cycling of the default render device: each call moves to the next listed id, wrapping
 * past the end, and an empty list is refused.
 */
using Xunit;

namespace Core.Tests
{
    public class DefaultDeviceTests
    {
        [Fact]
        public void Cycle_WrapsAround_AndStartsAtTheFirstIdWhenTheDefaultIsNotListed()
        {
            using var core = new CoreProcess();
            string Cycle(params string[] deviceIds)
            {
                Assert.True((bool)core.Request("CycleDefaultAudioDevice", new { deviceIds, flow = "Render" }));
                return (string)core.Request("GetDefaultDeviceList")["Render"];
            }

            core.Request("SetDefaultAudioDevice", "R2");
            Assert.Equal("R1", Cycle("R1", "R2"));
            // The default is now R1, which this list lacks, so the cycle starts at its first id,
            // R2.
            Assert.Equal("R2", Cycle("R2"));
            Assert.False((bool)core.Request("CycleDefaultAudioDevice", new { deviceIds = new string[0], flow = "Render" }));
        }
    }
}
