/*
 * Checks how volume requests turn into stored volumes. A plain volume is raised to the curve power
 * and clamped to the range 0 to 1, and steps move along a table of values shaped by the curve,
 * clamped at both ends. The volume field of each reply gives the result.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static Core.Tests.CoreProcess;

namespace Core.Tests
{
    public class VolumeTests
    {
        private static float Volume(JToken resultingChange) => (float)resultingChange["volume"];

        /// <summary>
        /// Four steps on curve 2 for the App session, with only the step count varying.
        /// </summary>
        private static object SessionSteps(int steps)
            => new { sessionId = App, volumeSteps = new { steps, totalSteps = 4 }, curve = 2 };

        [Fact]
        public void Steps_MoveAlongTheCurvesTable_FromTheNearestEntry_ClampedAtEitherEnd()
        {
            using var core = new CoreProcess();

            // With 4 steps and curve 2 the table is 0, 0.0625, 0.25, 0.5625, 1: the app's 0.3 snaps to 0.25.
            Assert.Equal(0.5625f, Volume(core.Request("UpdateSession", SessionSteps(1))));
            // The app is now at 0.5625, which is entry 3; three more steps reach entry 6, which is
            // clamped to entry 4, giving 1.
            Assert.Equal(1f, Volume(core.Request("UpdateSession", SessionSteps(3))));
            // From 1 at entry 4, minus nine steps clamps to entry 0, giving 0.
            Assert.Equal(0f, Volume(core.Request("UpdateSession", SessionSteps(-9))));
            // R1's 0.5 snaps to 0.5625, not down to 0.25.
            Assert.Equal(0.25f, Volume(core.Request("UpdateDevice",
                new { deviceId = "R1", volumeSteps = new { steps = -1, totalSteps = 4 }, curve = 2 })));
            // Nine steps run past the top of the table, so R1 ends at 1.
            Assert.Equal(1f, Volume(core.Request("UpdateDevice",
                new { deviceId = "R1", volumeSteps = new { steps = 9, totalSteps = 4 } })));
        }

        [Fact]
        public void Volume_IsRaisedToTheCurveAndClamped()
        {
            using var core = new CoreProcess();

            // 0.5 squared is 0.25, and that is the value the device keeps.
            Assert.Equal(0.25f, Volume(core.Request("UpdateDevice", new { deviceId = "R1", volume = 0.5, curve = 2 })));
            Assert.Equal(0.25f, (float)core.Request("GetDeviceList")["R1"]["volume"]);
            // With no curve given, 1.5 is clamped down to 1.
            Assert.Equal(1f, Volume(core.Request("UpdateSession", new { sessionId = App, volume = 1.5 })));
            // -0.5 is clamped up to 0.
            Assert.Equal(0f, Volume(core.Request("UpdateDevice", new { deviceId = "R1", volume = -0.5 })));
        }
    }
}
