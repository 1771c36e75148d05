/*
 * Runs the built program as a child process, exchanging tab-terminated JSON messages with it over
 * stdin and stdout. Each instance gets a fresh temporary folder, which serves as the working
 * folder and the MIDI folder and holds the endpoints file. A background thread reads stdout:
 * answers complete the pending request with the same id, and requests the program sends are stored
 * and wake any WaitFor call. Request blocks until its answer comes, and Dispose closes stdin so
 * the program's listen loop ends before the folder is deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// Every test either starts the program or shares the audio stand-in's state in this process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    /// <summary>
    /// Starts the built program the way the front end does, with its own endpoints file, MIDI
    /// folder and working folder, and speaks electron-cgi's wire format to it.
    /// </summary>
    internal sealed class CoreProcess : IDisposable
    {
        public const string App = @"\Device\HarddiskVolume3\Apps\player.exe%b{1}";
        public const string AppPath = @"C:\Apps\player.exe";

        /// <summary>
        /// Two render devices and a microphone. The app plays on both render devices, from a pid that
        /// runs no process.
        /// </summary>
        public static JObject Endpoints() => JObject.Parse(@"{
            'defaults': { 'Render': 'R1', 'Capture': 'C1' },
            'devices': [
                { 'id': 'R1', 'name': 'Speakers', 'flow': 'Render', 'volume': 0.5, 'peak': 0.3, 'sessions': [
                    { 'identifier': 'R1|#%b{sys}', 'system': true },
                    { 'identifier': 'R1|" + App.Replace(@"\", @"\\") + @"', 'pid': 99999999, 'volume': 0.3, 'peak': 0.5 } ] },
                { 'id': 'R2', 'name': 'Headphones', 'flow': 'Render', 'volume': 0.4, 'sessions': [
                    { 'identifier': 'R2|" + App.Replace(@"\", @"\\") + @"', 'pid': 99999999, 'volume': 0.3 } ] },
                { 'id': 'C1', 'name': 'Microphone', 'flow': 'Capture', 'peak': 0.2 } ] }");

        /// <summary>
        /// Bounds every wait here: for answers, for sent messages and for stderr text.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly Process _process;
        private readonly List<JObject> _messages = new List<JObject>();
        /// <summary>
        /// Keyed by request id; Request adds the entry before writing, and ReadOutput completes it
        /// from its own thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JToken>> _pending = new ConcurrentDictionary<string, TaskCompletionSource<JToken>>();
        private readonly StringBuilder _stderr = new StringBuilder();

        public CoreProcess(JObject endpoints = null, string foregroundPid = null)
        {
            Folder = Directory.CreateTempSubdirectory("core-tests").FullName;
            WriteEndpoints(endpoints ?? Endpoints());

            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Core.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            start.Environment["AUDIO_ENDPOINTS"] = EndpointsFile;
            start.Environment["MIDI_DEVICE_DIR"] = Folder;
            // Puts the stubs folder first on the colon-separated PATH, so executables there are
            // found before any of the same name elsewhere.
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
            // The child inherits this process's environment, so these variables are removed
            // explicitly to keep values from the test runner out of the program.
            start.Environment.Remove("FOREGROUND_TITLE");
            if (foregroundPid == null) start.Environment.Remove("FOREGROUND_PID");
            else start.Environment["FOREGROUND_PID"] = foregroundPid;

            _process = Process.Start(start);
            // The handler is attached before BeginErrorReadLine, so no stderr line is missed;
            // lines are appended under the lock that Stderr also takes.
            _process.ErrorDataReceived += (sender, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
            _process.BeginErrorReadLine();
            // Background, so a program that never closes stdout does not keep the test run alive.
            new Thread(ReadOutput) { IsBackground = true }.Start();
        }

        public string Folder { get; }
        public string EndpointsFile => Path.Combine(Folder, "audio.json");
        public int Pid => _process.Id;

        private static string Root
        {
            get
            {
                var folder = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "stubs", "explorer.exe"))) folder = folder.Parent;
                return folder.FullName;
            }
        }

        public void WriteEndpoints(JObject endpoints)
        {
            // Writes a side file and moves it over the old one, so the endpoints file is replaced
            // in one step rather than read half-written.
            var temporary = EndpointsFile + ".new";
            File.WriteAllText(temporary, endpoints.ToString());
            File.Move(temporary, EndpointsFile, true);
        }

        public JToken Request(string type, object args = null)
        {
            var id = Guid.NewGuid().ToString();
            // Registered before the message is written, so an answer arriving at once still finds
            // its entry.
            var answer = _pending[id] = new TaskCompletionSource<JToken>();
            var message = new JObject
            {
                ["type"] = "REQUEST",
                ["request"] = new JObject { ["type"] = type, ["id"] = id, ["args"] = JsonConvert.SerializeObject(args ?? new { }) }
            };
            _process.StandardInput.Write(message.ToString(Formatting.None) + "\t");
            _process.StandardInput.Flush();
            // An ERROR answer faults the task, so Wait throws with the program's serialized
            // exception as the inner message.
            Assert.True(answer.Task.Wait(Timeout), "no answer to " + type);
            return answer.Task.Result;
        }

        /// <summary>
        /// The args of the first message of that type, sent so far or within the timeout, that matches.
        /// </summary>
        public JToken WaitFor(string type, Func<JToken, bool> match = null)
        {
            var deadline = DateTime.UtcNow + Timeout;
            lock (_messages)
            {
                while (true)
                {
                    // Searches every message received so far, so one sent before the call also
                    // counts; nothing is consumed, so the same message can match again.
                    var found = Received(type).FirstOrDefault(args => match == null || match(args));
                    if (found != null) return found;
                    var left = deadline - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "no " + type + " message came");
                    // Releases the lock while waiting; ReadOutput's PulseAll wakes this loop to
                    // search again, and the remaining time limits the wait.
                    Monitor.Wait(_messages, left);
                }
            }
        }

        public List<JToken> Received(string type)
        {
            lock (_messages)
                return _messages.Where(message => (string)message["type"] == type).Select(message => message["args"]).ToList();
        }

        /// <summary>
        /// The BulkUpdate entries of that kind ("sessions" or "devices") for that id, in order.
        /// </summary>
        public List<JToken> BulkEntries(string kind, string id)
            => Received("BulkUpdate").Select(args => args[kind]?[id]).Where(entry => entry != null).ToList();

        public void WaitForStderr(string text)
        {
            var deadline = DateTime.UtcNow + Timeout;
            while (!Stderr.Contains(text))
            {
                // The failure message includes the whole stderr so far.
                Assert.True(DateTime.UtcNow < deadline, "stderr never showed " + text + ":\n" + Stderr);
                Thread.Sleep(20);
            }
        }

        private string Stderr
        {
            get { lock (_stderr) return _stderr.ToString(); }
        }

        private void ReadOutput()
        {
            var message = new StringBuilder();
            int read;
            // Reads one character at a time until stdout closes; a tab ends each message, the same
            // framing Connection writes.
            while ((read = _process.StandardOutput.Read()) >= 0)
            {
                if (read != '\t')
                {
                    message.Append((char)read);
                    continue;
                }

                var parsed = JObject.Parse(message.ToString());
                message.Clear();
                switch ((string)parsed["type"])
                {
                    case "RESPONSE":
                        // An id that no Request registered throws here and ends this thread.
                        _pending[(string)parsed["response"]["id"]].SetResult(parsed["response"]["result"]);
                        break;
                    case "ERROR":
                        _pending[(string)parsed["requestId"]].SetException(new Exception((string)parsed["error"]));
                        break;
                    // Any other type is a request the program sent on its own, such as a
                    // BulkUpdate.
                    default:
                        lock (_messages)
                        {
                            // Stores the inner request, so Received matches on the program's
                            // request type and reads its args.
                            _messages.Add((JObject)parsed["request"]);
                            Monitor.PulseAll(_messages);
                        }
                        break;
                }
            }
        }

        public void Dispose()
        {
            // Closing stdin ends the program's Listen loop, so it can exit by itself; after five
            // seconds it is killed.
            _process.StandardInput.Close();
            if (!_process.WaitForExit(5000)) _process.Kill();
            _process.Dispose();
            // Deleted only after the process has exited or been killed.
            Directory.Delete(Folder, true);
        }
    }
}
