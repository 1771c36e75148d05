/*
 * Starts the program as a separate process for each test and seeds it with JSON endpoints holding
 * R1, R2 and C1 and their sessions. Each test checks a request's reply and the pushes the program
 * sends back: BulkUpdate, meters, logs and lines on stderr. Tests that change the endpoints
 * rewrite them while the program runs and then wait for the push that reports the change. Focus
 * tests start a real short-lived process and pass its pid as the foreground owner.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static Core.Tests.CoreProcess;

namespace Core.Tests
{
    /// <summary>
    /// One test for each job the front end asks of the program, or that the program pushes to it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Starts the program with the app's session on R1 run by a process that owns the
        /// foreground window.
        /// </summary>
        private static CoreProcess StartWithAppInFocus(Process app)
        {
            // Device 0 is R1 and its session 1 is the App session; giving that session the live
            // pid ties App to the process in focus.
            var endpoints = Endpoints();
            endpoints["devices"][0]["sessions"][1]["pid"] = app.Id;
            // The second argument is the foreground pid, the parameter that is named foregroundPid
            // further down.
            return new CoreProcess(endpoints, app.Id.ToString());
        }

        /// <summary>
        /// sleep 60 keeps a real process alive long enough for the test; each test kills it at the
        /// end, because disposing the Process object does not end the process.
        /// </summary>
        private static Process StartApp() => Process.Start("sleep", "60");

        [Fact]
        public void GetSessionList()
        {
            using var core = new CoreProcess();
            var sessions = (JObject)core.Request("GetSessionList");

            // Session ids are sorted ordinally before the comparison, so only the set of ids is
            // checked and not the order of the reply.
            Assert.Equal(new[] { "#%b{sys}", App }, sessions.Properties().Select(session => session.Name).OrderBy(id => id, StringComparer.Ordinal));
            Assert.Equal("System Sounds", (string)sessions["#%b{sys}"]["name"]);
            Assert.Equal(0.3f, (float)sessions[App]["volume"]);
        }

        [Fact]
        public void GetDeviceList()
        {
            using var core = new CoreProcess();
            var devices = core.Request("GetDeviceList");

            // Unlike the sessions, device ids are compared in reply order: R1, R2, then C1.
            Assert.Equal(new[] { "R1", "R2", "C1" }, ((JObject)devices).Properties().Select(device => device.Name));
            Assert.Equal("Microphone", (string)devices["C1"]["name"]);
            Assert.Equal(0.4f, (float)devices["R2"]["volume"]);
            Assert.False((bool)devices["R2"]["mute"]);
            Assert.Equal(1, (int)devices["C1"]["type"]);
        }

        [Fact]
        public void GetDefaultDeviceList()
        {
            using var core = new CoreProcess();

            // The reply is compared token by token with the expected JSON object.
            Assert.Equal(JObject.Parse("{ Render: 'R1', Capture: 'C1' }"), core.Request("GetDefaultDeviceList"), JToken.EqualityComparer);
        }

        [Fact]
        public void GetSessionInFocus()
        {
            using var app = StartApp();
            using var core = StartWithAppInFocus(app);

            // The focused process gives two paths, its own main module file and AppPath; the reply
            // is sorted ordinally, so its order is not part of the check.
            Assert.Equal(new[] { app.MainModule.FileName, AppPath }, core.Request("GetSessionInFocus").ToObject<string[]>().OrderBy(path => path, StringComparer.Ordinal));
            app.Kill();
        }

        [Fact]
        public void GetSessionInFocus_WithNoForegroundWindow_IsNull()
        {
            using var core = new CoreProcess();

            // With no foreground pid given, the reply is a JSON null token.
            Assert.Equal(JTokenType.Null, core.Request("GetSessionInFocus").Type);
        }

        [Fact]
        public void UpdateSession()
        {
            using var core = new CoreProcess();

            // The reply carries the session's new state, and the same volume must also show in the
            // list and in a later BulkUpdate push.
            Assert.Equal(0.25f, (float)core.Request("UpdateSession", new { sessionId = App, volume = 0.25 })["volume"]);
            Assert.Equal(0.25f, (float)core.Request("GetSessionList")[App]["volume"]);
            // The ?. makes pushes without an App entry fail the predicate instead of throwing.
            core.WaitFor("BulkUpdate", args => (float?)args["sessions"][App]?["volume"] == 0.25f);
        }

        [Fact]
        public void UpdateDevice()
        {
            using var core = new CoreProcess();

            // Only mute is sent, and the reply, the list and a push must all show R2 muted.
            Assert.True((bool)core.Request("UpdateDevice", new { deviceId = "R2", mute = true })["mute"]);
            Assert.True((bool)core.Request("GetDeviceList")["R2"]["mute"]);
            core.WaitFor("BulkUpdate", args => (bool?)args["devices"]["R2"]?["mute"] == true);
        }

        [Fact]
        public void UpdateGeneric()
        {
            using var core = new CoreProcess();

            // A single request changes a device and a session together and sets both to the same
            // absolute volume of 0.6.
            Assert.True((bool)core.Request("UpdateGeneric", new { deviceIds = new[] { "R2" }, sessionIds = new[] { App }, volume = 0.6 }));
            Assert.Equal(0.6f, (float)core.Request("GetDeviceList")["R2"]["volume"]);
            Assert.Equal(0.6f, (float)core.Request("GetSessionList")[App]["volume"]);
        }

        [Fact]
        public void UpdateFocus()
        {
            using var app = StartApp();
            using var core = StartWithAppInFocus(app);

            // The change reaches the App session because the focused pid owns it.
            Assert.True((bool)core.Request("UpdateFocus", new { volume = 0.5 }));
            Assert.Equal(0.5f, (float)core.Request("GetSessionList")[App]["volume"]);

            // The app's sessions go while the lookup still holds it as the app in focus.
            var endpoints = Endpoints();
            ((JArray)endpoints["devices"][0]["sessions"]).RemoveAt(1);
            ((JArray)endpoints["devices"][1]["sessions"]).RemoveAt(0);
            // The rewrite drops App's sessions on R1 and R2 while the foreground pid still names
            // the app; once the removal push arrives, a focus change finds no session and returns
            // false.
            core.WriteEndpoints(endpoints);
            core.WaitFor("BulkUpdate", args => (bool?)args["sessions"][App]?["removed"] == true);
            Assert.False((bool)core.Request("UpdateFocus", new { volume = 0.5 }));
            app.Kill();
        }

        [Fact]
        public void UpdateFocus_WhenTheAppInFocusHasExited_IsFalse()
        {
            // true exits at once, so after WaitForExit the foreground pid names a process that has
            // already ended.
            using var exited = Process.Start("true");
            exited.WaitForExit();
            using var core = new CoreProcess(foregroundPid: exited.Id.ToString());

            Assert.False((bool)core.Request("UpdateFocus", new { volume = 0.5 }));
        }

        [Fact]
        public void UpdateFocus_WithNoAppInFocus_IsFalse()
        {
            using var core = new CoreProcess();

            // No foreground pid is set, so the reply is false.
            Assert.False((bool)core.Request("UpdateFocus", new { volume = 0.5 }));
        }

        [Fact]
        public void SetDefaultAudioDevice()
        {
            using var core = new CoreProcess();

            // The reply, the default list and a BulkUpdate push must all agree on R2.
            Assert.True((bool)core.Request("SetDefaultAudioDevice", "R2"));
            Assert.Equal("R2", (string)core.Request("GetDefaultDeviceList")["Render"]);
            core.WaitFor("BulkUpdate", args => (string)args["defaultDevices"]?["Render"] == "R2");
        }

        [Fact]
        public void CycleDefaultAudioDevice()
        {
            using var core = new CoreProcess();

            // R1 is the starting default, so one step along R1, R2 lands on R2.
            Assert.True((bool)core.Request("CycleDefaultAudioDevice", new { deviceIds = new[] { "R1", "R2" }, flow = "Render" }));
            Assert.Equal("R2", (string)core.Request("GetDefaultDeviceList")["Render"]);
        }

        [Fact]
        public void ListenToAudioDevices()
        {
            using var core = new CoreProcess();
            // Counts the C1 meter pushes received so far; it is read again further down to see
            // whether they have stopped.
            Func<int> microphoneMeters = () => core.Received("UpdateDeviceMeter").Count(args => (string)args["deviceId"] == "C1");
            // R1 meters arrive without a listen request, yet by the time one comes none has
            // arrived for C1.
            core.WaitFor("UpdateDeviceMeter", args => (string)args["deviceId"] == "R1");
            Assert.Equal(0, microphoneMeters());

            // Listening to C1 starts its meter pushes, and the first one carries a level of 0.2.
            core.Request("ListenToAudioDevices", new { deviceIds = new[] { "C1" } });
            Assert.Equal(0.2f, (float)core.WaitFor("UpdateDeviceMeter", args => (string)args["deviceId"] == "C1")["meterLevel"]);

            // An empty list stops C1: 200 ms lets pushes already sent arrive, then the count must
            // stay the same for 300 ms more.
            core.Request("ListenToAudioDevices", new { deviceIds = new string[0] });
            Thread.Sleep(200);
            var stopped = microphoneMeters();
            Thread.Sleep(300);
            Assert.Equal(stopped, microphoneMeters());
        }

        [Fact]
        public void MediaKeys()
        {
            using var core = new CoreProcess();

            // Each media action must show a key down and then a key up on stderr, with the key
            // code paired to it here.
            foreach (var (action, key) in new[] { ("Play", "B3"), ("Stop", "B2"), ("Next", "B0"), ("Previous", "B1") })
            {
                core.Request("Action_Media" + action);
                core.WaitForStderr("keybd_event 0x" + key + " down\nkeybd_event 0x" + key + " up");
            }
        }

        [Fact]
        public void RunStoreApp()
        {
            using var core = new CoreProcess();

            // The store app id is handed to explorer.exe as a shell:AppsFolder target, which shows
            // on stderr.
            core.Request("Action_RunStoreApp", "Vendor.Player_1abc!App");
            core.WaitForStderr(@"explorer.exe shell:AppsFolder\Vendor.Player_1abc!App");
        }

        [Fact]
        public void BulkUpdate_PushesWhatChanges()
        {
            using var core = new CoreProcess();
            // C1's created entry marks the end of the start-up pushes; by then the entries
            // collected for App must hold exactly one.
            core.WaitFor("BulkUpdate", args => args["devices"]["C1"]?["created"] != null);
            Assert.True((bool)core.BulkEntries("sessions", App).Single()["created"]);

            // The edits use indexes from the original list: R2 at index 1 is removed last, so
            // index 0 still names R1 and index 2 still names C1 when they are changed.
            var endpoints = Endpoints();
            endpoints["defaults"]["Render"] = "R2";
            endpoints["devices"][0]["volume"] = 0.9;
            ((JArray)endpoints["devices"][0]["sessions"]).RemoveAt(0);
            // An identifier is the device id, a bar, then the session id.
            endpoints["devices"][2]["sessions"] = JArray.Parse(@"[{ identifier: 'C1|\\Device\\HarddiskVolume4\\rec.exe%b{2}', pid: 99999999 }]");
            ((JArray)endpoints["devices"]).Add(JObject.Parse("{ id: 'R3', name: 'HDMI', flow: 'Render' }"));
            endpoints["devices"][1].Remove();
            core.WriteEndpoints(endpoints);

            // The changes need not arrive in one push, so each one is awaited separately.
            core.WaitFor("BulkUpdate", args => (string)args["defaultDevices"]?["Render"] == "R2");
            core.WaitFor("BulkUpdate", args => (float?)args["devices"]["R1"]?["volume"] == 0.9f);
            core.WaitFor("BulkUpdate", args => (bool?)args["devices"]["R2"]?["removed"] == true);
            core.WaitFor("BulkUpdate", args => (string)args["devices"]["R3"]?["name"] == "HDMI" && (bool)args["devices"]["R3"]["created"]);
            // R1's first session, which was dropped above, is the system sounds session.
            core.WaitFor("BulkUpdate", args => (bool?)args["sessions"]["#%b{sys}"]?["removed"] == true);
            var created = core.WaitFor("BulkUpdate", args => args["sessions"][@"\Device\HarddiskVolume4\rec.exe%b{2}"] != null);
            // HarddiskVolume4 maps to D:, so the new session's first path is D:\rec.exe.
            Assert.Equal(@"D:\rec.exe", (string)created["sessions"][@"\Device\HarddiskVolume4\rec.exe%b{2}"]["paths"][0]);
        }

        [Fact]
        public void UpdateSessionMeter()
        {
            using var core = new CoreProcess();
            // No foreground pid is set, so App's meter has isFocus false; the push also carries
            // its level and paths.
            var meter = core.WaitFor("UpdateSessionMeter", args => (string)args["sessionId"] == App);

            Assert.Equal(0.5f, (float)meter["meterLevel"]);
            Assert.Equal(new[] { AppPath }, meter["paths"].ToObject<string[]>());
            Assert.False((bool)meter["isFocus"]);
        }

        [Fact]
        public void Reboot_WhenTheProcessIsWoken()
        {
            using var core = new CoreProcess();
            // The first reply shows that the program is up before it gets paused.
            core.Request("GetDeviceList");

            // SIGSTOP and then SIGCONT pause and resume the program, and after it wakes it pushes
            // Reboot.
            Process.Start("kill", "-STOP " + core.Pid).WaitForExit();
            Process.Start("kill", "-CONT " + core.Pid).WaitForExit();
            core.WaitFor("Reboot");
        }

        [Fact]
        public void MidiDevicesChanged()
        {
            using var core = new CoreProcess();
            core.Request("GetDeviceList");
            // A file named midiC1D0 in the program's folder is treated as a MIDI port; creating it
            // and deleting it each cause a push.
            var port = Path.Combine(core.Folder, "midiC1D0");

            File.WriteAllText(port, "");
            core.WaitFor("MidiDevicesChanged");
            File.Delete(port);
            // The predicate holds once two MidiDevicesChanged pushes have been received in total.
            core.WaitFor("MidiDevicesChanged", args => core.Received("MidiDevicesChanged").Count == 2);
        }

        [Fact]
        public void Log_WhenTheStartFindsNoDefaultInputDevice()
        {
            // Without a Capture default the program cannot find a default input device at
            // start-up, and it logs that.
            var endpoints = Endpoints();
            ((JObject)endpoints["defaults"]).Remove("Capture");
            using var core = new CoreProcess(endpoints);

            core.WaitFor("Log", args => (string)args[0] == "Error getting default input device:");
        }
    }
}
