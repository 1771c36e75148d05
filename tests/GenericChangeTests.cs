/*
 * Sends general change requests that name devices, sessions, session paths or the focused app
 * together with a volume or a step change, then checks the boolean reply and the volumes that
 * result.
 */
using Xunit;
using static Core.Tests.CoreProcess;

namespace Core.Tests
{
    public class GenericChangeTests
    {
        /// <summary>
        /// Returns the job's boolean reply; the tests below show it is false when no target, no
        /// change or no focused app is given.
        /// </summary>
        private static bool Generic(CoreProcess core, object change) => (bool)core.Request("UpdateGeneric", change);

        [Fact]
        public void WithoutTargetOrChange_IsFalse()
        {
            using var core = new CoreProcess();

            Assert.False(Generic(core, new { volume = 0.5 }));
            Assert.False(Generic(core, new { sessionIds = new[] { App } }));
            // No app is in focus.
            Assert.False(Generic(core, new { focus = true, volume = 0.5 }));
        }

        [Fact]
        public void SessionPaths_AreTurnedIntoSessionIds()
        {
            using var core = new CoreProcess();

            // A path is given instead of an id; the change lands on the App session, whose path is
            // AppPath.
            Assert.True(Generic(core, new { sessionPaths = new[] { AppPath }, volume = 0.7 }));
            Assert.Equal(0.7f, (float)core.Request("GetSessionList")[App]["volume"]);
        }

        [Fact]
        public void VolumeThatStepsGiveTheFirstTarget_IsHandedOnToTheRest()
        {
            using var core = new CoreProcess();

            Assert.True(Generic(core, new { deviceIds = new[] { "R1" }, sessionIds = new[] { App }, volumeSteps = new { steps = 1, totalSteps = 4 } }));
            // R1 steps from 0.5 to 0.75; the app, at 0.3, takes the same 0.75 instead of a step of its own.
            Assert.Equal(0.75f, (float)core.Request("GetDeviceList")["R1"]["volume"]);
            Assert.Equal(0.75f, (float)core.Request("GetSessionList")[App]["volume"]);
        }

        [Fact]
        public void SessionOnAMissingDrive_IsLoggedAndNotFound()
        {
            using var core = new CoreProcess();

            // A session id on drive 1:, which has no mapping, makes the path lookup fail: the log
            // says the ID is sent instead, and no session matches it, so the reply is false.
            Assert.False(Generic(core, new { sessionIds = new[] { @"1:\x.exe" }, volume = 0.5 }));
            core.WaitFor("Log", args => (string)args[0] == "Failed to find session path; sending ID instead:");
        }
    }
}
