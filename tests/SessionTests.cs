/*
 * Checks how sessions are tracked across devices. An id seen on several devices is created once,
 * gets the paths of all its sessions and is removed only with its last session. A session whose
 * devices vanish is removed, and an identifier splits into a session id and a path. One test
 * drives MixerWatcher directly through reflection to hold an update inside the foreground lookup.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Core.Events.Args.Internal;
using Newtonsoft.Json.Linq;
using Xunit;
using static Core.Tests.CoreProcess;

namespace Core.Tests
{
    public class SessionTests
    {
        [Fact]
        public void OneIdOnSeveralDevices_IsCreatedOnce_MergesPaths_AndIsRemovedWithItsLastSession()
        {
            using var app = Process.Start("sleep", "60");
            var endpoints = Endpoints();
            // App has sessions on both R1 and R2; the live pid goes on the R1 one, so that session
            // has a running process.
            endpoints["devices"][0]["sessions"][1]["pid"] = app.Id;
            using var core = new CoreProcess(endpoints);
            core.WaitFor("BulkUpdate", args => args["devices"]["C1"]?["created"] != null);

            // Across the start-up pushes App has exactly one created entry, although two devices
            // report it.
            Assert.Single(core.BulkEntries("sessions", App), entry => entry["created"] != null);
            // The paths of both sessions are merged, with the process's main module file first.
            Assert.Equal(new[] { app.MainModule.FileName, AppPath }, core.Request("GetSessionList")[App]["paths"].ToObject<string[]>());

            ((JArray)endpoints["devices"][0]["sessions"]).RemoveAt(1);
            // R2's volume change gives a push to wait for, which shows the rewrite was handled;
            // App must still not be removed because its R2 session remains.
            endpoints["devices"][1]["volume"] = 0.9;
            core.WriteEndpoints(endpoints);
            core.WaitFor("BulkUpdate", args => args["devices"]["R2"]?["volume"] != null);
            Assert.DoesNotContain(core.BulkEntries("sessions", App), entry => entry["removed"] != null);

            ((JArray)endpoints["devices"][1]["sessions"]).RemoveAt(0);
            // The rewrite drops App's last session, the one on R2, and that removes App.
            core.WriteEndpoints(endpoints);
            core.WaitFor("BulkUpdate", args => (bool?)args["sessions"][App]?["removed"] == true);
            app.Kill();
        }

        [Fact]
        public void SessionWhoseProcessIsGone_IsRemovedWithItsDevices()
        {
            using var core = new CoreProcess();
            core.WaitFor("BulkUpdate", args => args["sessions"][App]?["created"] != null);

            // Its two sessions run from a pid that has no process, and both render devices go.
            var endpoints = Endpoints();
            // Only C1, index 2 in the original list, is kept.
            endpoints["devices"] = new JArray(endpoints["devices"][2]);
            core.WriteEndpoints(endpoints);
            core.WaitFor("BulkUpdate", args => (bool?)args["sessions"][App]?["removed"] == true);
        }

        [Fact]
        public void Update_WhoseLastSessionGoesDuringTheForegroundLookup_IsDropped()
        {
            using var mixer = new MixerWatcher();
            // _sessions maps each session id to its list of sessions.
            var sessions = (Dictionary<string, List<Session>>)Field("_sessions").GetValue(mixer);
            var lookup = new TaskCompletionSource<string>();
            // An unfinished task in _grabbingForeground keeps the update waiting on the foreground
            // lookup.
            Field("_grabbingForeground").SetValue(mixer, lookup.Task);
            var updated = false;
            mixer.SessionUpdated += (sender, e) => updated = true;

            // An empty list for gone makes the id known when the update comes in.
            sessions["gone"] = new List<Session>();
            // Calls the private handler as a session update would, with a null sender.
            typeof(MixerWatcher).GetMethod("Session_SessionUpdated", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(mixer, new object[] { null, new SessionUpdatedArgs { SessionId = "gone", Volume = 0.5f } });
            // The id goes while the update waits; finishing the lookup with null must then drop
            // the update instead of raising SessionUpdated.
            sessions.Remove("gone");
            lookup.SetResult(null);
            Assert.False(updated);
        }

        private static FieldInfo Field(string name) => typeof(MixerWatcher).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        [Fact]
        public void Id_IsWhatFollowsTheFirstBar_AndThePathComesFromIt()
        {
            // The session id is everything after the first bar, so it can contain more bars.
            var endpoints = Endpoints();
            endpoints["devices"][2]["sessions"] = JArray.Parse(@"[
                { identifier: 'C1|rec|\\Device\\HarddiskVolume4\\rec.exe%b{2}', pid: 99999999 },
                { identifier: 'C1|line-in', displayName: 'Line In', pid: 99999999 } ]");
            using var core = new CoreProcess(endpoints);
            var sessions = core.Request("GetSessionList");

            // The rec id keeps its inner bar, and its device path maps to D:\rec.exe.
            Assert.Equal(new[] { @"D:\rec.exe" }, sessions[@"rec|\Device\HarddiskVolume4\rec.exe%b{2}"]["paths"].ToObject<string[]>());
            // line-in has no device path, so its paths are empty and its name comes from
            // displayName.
            Assert.Empty(sessions["line-in"]["paths"]);
            Assert.Equal("Line In", (string)sessions["line-in"]["name"]);
        }
    }
}
