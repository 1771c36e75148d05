/*
 * Wraps one Windows audio session from NAudio, works out a display name, path and icon for it, and
 * turns its callbacks into .NET events. Construction runs Setup, which looks up the owning
 * process, derives the id and info, caches volume and mute, registers for session callbacks and
 * starts a 50 ms meter timer. Volume callbacks refresh the cached values and raise SessionUpdated,
 * state and disconnect callbacks raise SessionCreated or SessionRemoved, and the timer raises
 * SessionMeterUpdated. Handlers can only be attached after the constructor returns, so anything
 * raised during Setup reaches no one. Dispose stops the timer and unregisters the callbacks.
 */
using Core.Events;
using Core.Events.Args;
using Core.Events.Args.Internal;
using Core.Utils;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Timers;
using SessionCreatedArgs = Core.Events.Args.SessionCreatedArgs;
using SessionRemovedArgs = Core.Events.Args.SessionRemovedArgs;

namespace Core
{
    /// <summary>
    /// Implements IAudioSessionEventsHandler so that the object caching the session's state is also
    /// the one registered for its callbacks.
    /// </summary>
    internal class Session : IAudioSessionEventsHandler, IDisposable
    {
        public AudioSessionControl RawSession { get; }

        /// <summary>
        /// Set once a removal has actually reached a SessionRemoved handler; later
        /// SendSessionRemoved calls then return at once.
        /// </summary>
        private bool RemovalRequested;

        public string Id { get;set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Icon { get; set; }
        public float Volume { get; set; }
        public bool Mute { get; set; }
        public Process Process { get; set; }
        public string ProcessName { get; set; }
        public string ApplicationUserModelId { get; set; }
        public Timer MeterTimer { get; set; }

        public event EventHandler<SessionCreatedArgs> SessionCreated;
        public event EventHandler<SessionUpdatedArgs> SessionUpdated;
        public event EventHandler<SessionRemovedArgs> SessionRemoved;
        public event EventHandler<SessionMeterArgs> SessionMeterUpdated;

        /// <summary>
        /// Wraps the raw COM interface in NAudio's AudioSessionControl so both constructors run the
        /// same Setup.
        /// </summary>
        public Session(IAudioSessionControl rawSession)
        {
            RawSession = new AudioSessionControl(rawSession);
            Setup();
        }

        public Session(AudioSessionControl rawSession)
        {
            RawSession = rawSession;
            Setup();
        }

        /// <summary>
        /// MeterTimer is always set by Setup, but Process stays null when the lookup in Setup
        /// failed, hence the null check before disposing it.
        /// </summary>
        public void Dispose()
        {
            MeterTimer.Dispose();
            Process?.Dispose();

            RawSession.UnRegisterEventClient(this);
        }

        private void Setup()
        {
            try
            {
                // A process id with no running process makes GetProcessById throw
                // ArgumentException; either failure leaves Process null and Setup carries on, so
                // GetInfo must cope without a process.
                Process = Process.GetProcessById((int)RawSession.GetProcessID);
                ProcessName = Process.ProcessName;
            }

            // InvalidOperationException = Process doesn't have a path (Sports Tracker app), yet the session control still exists.
            catch (ArgumentException) { SendSessionRemoved(); }
            catch (InvalidOperationException) { SendSessionRemoved(); }

            // Id is set first because GetInfo falls back to it both for the path lookup and as a
            // last-resort name.
            Id = GetId();
            GetInfo();

            Volume = RawSession.SimpleAudioVolume.Volume;
            Mute = RawSession.SimpleAudioVolume.Mute;

            RawSession.RegisterEventClient(this);

            // System.Timers raises Elapsed on a thread-pool thread, and with AutoReset it repeats
            // every 50 ms until disposed.
            MeterTimer = new Timer()
            {
                Interval = 50,
            };
            
            MeterTimer.Elapsed += MeterTimer_Elapsed;
            MeterTimer.AutoReset = true;
            MeterTimer.Enabled = true;
        }

        private void MeterTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Applications like Spotify might throw "The operation completed successfully.", doubt that could be anything different honestly
            try
            {
                // A silent session, whose peak is 0, raises no meter event; MeterLevel reads the
                // peak a second time instead of reusing this value.
                float peak = RawSession.AudioMeterInformation.MasterPeakValue;
                if (peak > 0)
                    SessionMeterUpdated?.Invoke(this, new SessionMeterArgs()
                    {
                        SessionId = Id, 
                        Mute = Mute, 
                        Volume = Volume, 
                        MeterLevel = RawSession.AudioMeterInformation.MasterPeakValue
                    });
            }
            catch (System.Runtime.InteropServices.COMException) { }
        }

        /// <summary>
        /// Returns the text after the first '|': for "a|b|c" the index is 1 and the length 5, so
        /// Substring(2, 3) gives "b|c". With no '|' the index is -1, and the whole identifier comes
        /// back.
        /// </summary>
        private string GetId()
        {
            var separatorIndex = RawSession.GetSessionIdentifier.IndexOf("|", StringComparison.Ordinal);
            var length = RawSession.GetSessionIdentifier.Length;
            return RawSession.GetSessionIdentifier.Substring(separatorIndex + 1, (length - separatorIndex - 1));
        }

        /// <summary>
        /// Each field is set only while it is still null, so earlier sources win: packaged-app data
        /// first, then the process module's version info, then a path derived from Id, and finally
        /// the session display name or Id itself.
        /// </summary>
        private void GetInfo()
        {
            // The system sounds session returns here with Path and Icon left null.
            if (RawSession.IsSystemSoundsSession)
            {
                Name = "System Sounds";
                return;
            }

            AppxPackage app = AppxPackage.FromProcess((int)RawSession.GetProcessID);
            if (app != null)
            {
                if (!string.IsNullOrEmpty(app.DisplayName) && Name == null)
                    Name = app.LoadResourceString(app.DisplayName) ?? app.DisplayName;
                if (!string.IsNullOrEmpty(app.ApplicationUserModelId) && ApplicationUserModelId == null)
                    ApplicationUserModelId = app.ApplicationUserModelId;
                if (!string.IsNullOrEmpty(app.Logo) && Icon == null)
                    Icon = IconExtractor.ImageToBase64Png(System.IO.Path.Combine(app.Path, app.Logo));

                // Uses the first app entry with a non-empty display name when the package itself
                // gave no name.
                if (string.IsNullOrEmpty(Name) && app.Apps.Any())
                    foreach (AppxApp appInfo in app.Apps)
                    {
                        if (string.IsNullOrEmpty(appInfo.DisplayName)) continue;
                        Name = app.LoadResourceString(appInfo.DisplayName) ?? appInfo.DisplayName;
                        break;
                    }
            }

            FileVersionInfo fileVersionInfo = null;

            // Unturned and a few more return null for some weird reason
            try
            {
                // When Process is null this throws NullReferenceException, which the bare catch
                // swallows too, leading to the Id-based path below.
                fileVersionInfo = Process.MainModule.FileVersionInfo;
            }
            catch { }

            if (fileVersionInfo == null)
            {
                Path = GetApplicationPathFromId(Id);

                // If 'Path' is null or empty, it's because we're dealing with a process that we either can't reach, such as steam, 
                // or we're dealing with the System Idle Process (Win32_Process.Handle = 0) which will throw an exception if we dig too deep.
                if (string.IsNullOrEmpty(Path))
                {
                    string displayName = RawSession.DisplayName;

                    // Last resort to try to get a name, the
                    // RawAudioControl.DisplayName property.
                    if (Name == null)
                        Name = !string.IsNullOrEmpty(displayName) ? displayName : Id;

                    // Returning here skips the version-info block, so a session without a path
                    // gets no icon from this method.
                    return;
                }

                try
                {
                    fileVersionInfo = FileVersionInfo.GetVersionInfo(Path);
                }
                catch { }
            }

            if (fileVersionInfo != null)
            {
                // The first non-empty field of ProductName, FileDescription and FileName ends the
                // chain, even when Name was already set and nothing is assigned.
                if (!string.IsNullOrEmpty(fileVersionInfo.ProductName))
                {
                    if (Name == null)
                        Name = fileVersionInfo.ProductName;
                }
                else if (!string.IsNullOrEmpty(fileVersionInfo.FileDescription))
                {
                    if (Name == null)
                        Name = fileVersionInfo.FileDescription;
                }
                else if (!string.IsNullOrEmpty(fileVersionInfo.FileName))
                {
                    if (Name == null)
                        Name = fileVersionInfo.FileName;
                }

                if (Path == null)
                    Path = fileVersionInfo.FileName;
                // The icon comes from index 0 of whatever Path now holds, either the path derived
                // from Id or the version info's FileName.
                if (Icon == null)
                    Icon = IconExtractor.ExtractToBase64Png(Path, 0, true);
            }
            else
            {
                // Last resort to try to get a name, the
                // process ID.
                if (Name == null)
                    Name = Id;
            }
        }

        /// <summary>
        /// Returns null for empty ids, ids starting with '#', and ids lacking "\Device" or "%b{";
        /// otherwise the text from "\Device" up to just before "%b{" goes to DevicePathMapper, so
        /// "x\Device\V1\a.exe%b{y}" yields "\Device\V1\a.exe".
        /// </summary>
        private static string GetApplicationPathFromId(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return null;

            if (sessionId.StartsWith("#", StringComparison.Ordinal))
            {
                return null;
            }

            int start = sessionId.IndexOf("\\Device", StringComparison.Ordinal);
            int end = sessionId.IndexOf("%b{", StringComparison.Ordinal);

            if (start < 0 || end <= 0)
            {
                return null;
            }

            var sub = sessionId.Substring(start, end - start);
            return DevicePathMapper.FromDevicePath(sub);
        }

        /// <summary>
        /// Works in the opposite direction to the lookup above: empty input gives null, and
        /// anything else is passed to DevicePathMapper.ToDevicePath.
        /// </summary>
        private static string GetIdFromApplicationPath(string appPath)
        {
            if (string.IsNullOrEmpty(appPath))
                return null;

            return DevicePathMapper.ToDevicePath(appPath);
        }
        /// <summary>
        /// Sends a snapshot of the cached fields as they are at this call.
        /// </summary>
        private void SendSessionUpdated()
        {
            var e = new SessionUpdatedArgs()
            {
                SessionId = Id,
                Name = Name,
                Mute = Mute,
                Volume = Volume,
            };

            SessionUpdated?.Invoke(this, e);
        }

        private void SendSessionRemoved()
        {
            if (RemovalRequested) return;
            // Only a removal that reaches a handler counts, so the one that Setup sends before
            // anyone listens does not stop the later one.
            RemovalRequested = SessionRemoved != null;

            var e = new SessionRemovedArgs()
            {
                Session = this
            };

            SessionRemoved?.Invoke(this, e);
        }

        void IAudioSessionEventsHandler.OnVolumeChanged(float volume, bool isMuted)
        {
            // The cached values are updated before the event, so both SessionUpdated and later
            // meter events carry the new volume and mute.
            Volume = volume;
            Mute = isMuted;

            SendSessionUpdated();
        }

        void IAudioSessionEventsHandler.OnDisplayNameChanged(string displayName) { }
        void IAudioSessionEventsHandler.OnIconPathChanged(string iconPath) { }
        void IAudioSessionEventsHandler.OnChannelVolumeChanged(uint channelCount, IntPtr newVolumes, uint channelIndex) { }
        void IAudioSessionEventsHandler.OnGroupingParamChanged(ref Guid groupingId) { }

        void IAudioSessionEventsHandler.OnStateChanged(AudioSessionState state)
        {
            // Every state other than expired raises SessionCreated, so a session can raise it more
            // than once.
            if (state != AudioSessionState.AudioSessionStateExpired)
            {
                var e = new SessionCreatedArgs()
                {
                    Session = this
                };

                SessionCreated?.Invoke(this, e);
            }
            else
            {
                // This raises SessionRemoved directly, without checking or setting
                // RemovalRequested, so a handler can also receive a removal from
                // SendSessionRemoved.
                var e = new SessionRemovedArgs()
                {
                    Session = this
                };

                SessionRemoved?.Invoke(this, e);
            }
        }

        void IAudioSessionEventsHandler.OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason)
        {
            // No need to take action based on the disconnect reason.
            // If we do in the future, 'remove' the session only if it has *not* been disconnected because of a format change.

            SendSessionRemoved();
        }
    }
}
