/*
 * Watches the machine's audio endpoints and their audio sessions through NAudio and turns
 * endpoint, session and meter activity into this class's own events. It applies volume and mute
 * changes to endpoints, to session groups and to the foreground application's session. Wrapped
 * devices are kept in `_devices`. Sessions are grouped by session id in `_sessions`, which is
 * guarded by `_sessionsLock`. Foreground lookups are shared through one in-flight task and three
 * short-lived caches. A caller constructs the watcher, subscribes to its events and then calls
 * Bootstrap, so the devices found at start-up reach the subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Core.Events.Args;
using Core.Events.Args.Internal;
using Core.Utils;
using Microsoft.Extensions.Caching.Memory;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using SoundSwitch.Audio.Manager.Interop.Client;
using SoundSwitch.Audio.Manager.Interop.Com.Threading;
using SoundSwitch.Audio.Manager.Interop.Enum;

namespace Core
{
    internal class MixerWatcher : IMMNotificationClient, IDisposable
    {
        public event EventHandler<DeviceCreatedArgs> DeviceCreated;
        public event EventHandler<DeviceUpdatedArgs> DeviceUpdated;
        public event EventHandler<DeviceRemovedArgs> DeviceRemoved;
        public event EventHandler<DefaultDeviceUpdatedArgs> DefaultDeviceUpdated;
        public event EventHandler<DeviceMeterArgs> DeviceMeterUpdated;
        public event EventHandler<Events.Args.Internal.SessionCreatedArgs> SessionCreated;
        public event EventHandler<SessionUpdatedArgs> SessionUpdated;
        public event EventHandler<Events.Args.Internal.SessionRemovedArgs> SessionRemoved;
        public event EventHandler<SessionMeterArgs> SessionMeterUpdated;
        /// <summary>
        /// Each Log payload is an array of message fragments, such as a label followed by an
        /// exception message or a session id.
        /// </summary>
        public event EventHandler<string[]> Log;
        /// <summary>
        /// Reboot is raised after a COM failure while registering for notifications or while
        /// writing session volume or mute.
        /// </summary>
        public event Action Reboot;

        /// <summary>
        /// One enumerator serves enumeration, default-endpoint lookups, device lookup by id and
        /// notification registration; Dispose releases it last, after the devices it produced.
        /// </summary>
        private readonly MMDeviceEnumerator _deviceEnum = new MMDeviceEnumerator();

        /// <summary>
        /// Wrapped active endpoints; this list is not locked, and AddDevice's Contains check keeps
        /// the same Device from being added twice.
        /// </summary>
        private readonly List<Device> _devices = new List<Device>();
        /// <summary>
        /// Maps a session id to every live Session object that shares it; AddSession creates a list
        /// and fills it under one lock, and RemoveSession drops the key as soon as its list
        /// empties, so every key maps to a non-empty list.
        /// </summary>
        private readonly Dictionary<string, List<Session>> _sessions = new Dictionary<string, List<Session>>();
        /// <summary>
        /// Guards `_sessions` and `_sessionMeterNonce`.
        /// </summary>
        private readonly object _sessionsLock = new object();

        /// <summary>
        /// Window handle to session id; together with the process-id and package caches below,
        /// entries are written by GetForegroundSessionId with a 5 s sliding and 20 s absolute
        /// expiry.
        /// </summary>
        private readonly MemoryCache _hWndCache = new MemoryCache(new MemoryCacheOptions());
        private readonly MemoryCache _pidCache = new MemoryCache(new MemoryCacheOptions());
        private readonly MemoryCache _packageCache = new MemoryCache(new MemoryCacheOptions());
        /// <summary>
        /// Default endpoint id per DataFlow for the Multimedia role only, filled by Bootstrap and
        /// OnDefaultDeviceChanged.
        /// </summary>
        private readonly Dictionary<DataFlow, string> _defaultDevices = new Dictionary<DataFlow, string>();
        private readonly PolicyClient _policyClient;

        /// <summary>
        /// The single foreground lookup in progress; callers reuse it until it completes, and only
        /// then is a new one started.
        /// </summary>
        private Task<string> _grabbingForeground;
        /// <summary>
        /// Per session id, the pending foreground lookup that meter events for that id share; the
        /// event that wins the nonce check removes the entry.
        /// </summary>
        private readonly Dictionary<string, ConfiguredTaskAwaitable<string>> _sessionMeterForegroundTasks = new Dictionary<string, ConfiguredTaskAwaitable<string>>();
        /// <summary>
        /// Per session id, a counter bumped by every meter event so that a late-finishing event can
        /// tell it has been superseded.
        /// </summary>
        private readonly Dictionary<string, int> _sessionMeterNonce = new Dictionary<string, int>();
        private readonly object _sessionMeterLock = new object();

        public MixerWatcher()
        {
            // Registration runs through ComThread.Invoke; if it throws a COMException the error is
            // logged and Reboot is raised, and the constructor still goes on to create the policy
            // client.
            try
            {
                ComThread.Invoke(() => _deviceEnum.RegisterEndpointNotificationCallback(this));
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Log?.Invoke(this, new[] { ex.ToString() });
                Reboot?.Invoke();
            }

            _policyClient = ComThread.Invoke(() => new PolicyClient());
        }

        /// <summary>
        /// Unregisters the notification callback first, so no device add or remove arrives while
        /// the devices are being disposed; each Device wrapper is disposed and then its raw
        /// MMDevice.
        /// </summary>
        public void Dispose()
        {
            _deviceEnum.UnregisterEndpointNotificationCallback(this);
            _devices.ForEach(device =>
            {
                device.Dispose();
                device.RawDevice.Dispose();
            });
            _deviceEnum.Dispose();
            _hWndCache.Dispose();
            _pidCache.Dispose();
            _packageCache.Dispose();
        }

        /// <summary>
        /// Adds every active endpoint of both flows, raising DeviceCreated for each new one. It
        /// then reads the Multimedia default for capture and for render. Each lookup has its own
        /// try, so a failure on one flow still records the other. DefaultDeviceUpdated is raised
        /// once if at least one default was found.
        /// </summary>
        public void Bootstrap()
        {
            var mmDevices = _deviceEnum.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active);
            foreach (var mmDevice in mmDevices)
            {
                AddDevice(mmDevice);
            }

            MMDevice inputDevice = null;
            try
            {
                inputDevice = _deviceEnum.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                if (inputDevice != null)
                {
                    _defaultDevices[DataFlow.Capture] = inputDevice.ID;
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke(this, new[] { "Error getting default input device:", ex.Message });
            }

            MMDevice outputDevice = null;
            try
            {
                outputDevice = _deviceEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                if (outputDevice != null)
                {
                    _defaultDevices[DataFlow.Render] = outputDevice.ID;
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke(this, new[] { "Error getting default output device:", ex.Message });
            }

            if (inputDevice != null || outputDevice != null)
            {
                var args = new DefaultDeviceUpdatedArgs
                {
                    DefaultDevices = GetDefaultDevices()
                };
                DefaultDeviceUpdated?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Returns a fresh snapshot keyed by device id; callers can change it without touching the
        /// watcher, but the values are copied at the time of the call only.
        /// </summary>
        public Dictionary<string, Events.Args.Internal.Device> GetDevices()
        {
            return new Dictionary<string, Events.Args.Internal.Device>(
                _devices.Select(device =>
                    new KeyValuePair<string, Events.Args.Internal.Device>(device.Id, new Events.Args.Internal.Device
                    {
                        DeviceId = device.Id,
                        Icon = device.Icon,
                        Name = device.Name,
                        Volume = device.Volume,
                        Mute = device.Mute,
                        Type = device.Type
                    })));
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so later default-device notifications change
        /// what earlier callers hold.
        /// </summary>
        public Dictionary<DataFlow, string> GetDefaultDevices()
        {
            return _defaultDevices;
        }

        /// <summary>
        /// Builds one entry per session id under the lock. Paths are the group's non-empty paths
        /// without duplicates, in first-seen order. Name, volume and mute come from the group's
        /// first session. First() cannot fail because lists in `_sessions` are never empty.
        /// </summary>
        public Dictionary<string, Events.Args.Internal.Session> GetSessions()
        {
            lock (_sessionsLock)
            {
                return _sessions.Aggregate(new Dictionary<string, Events.Args.Internal.Session>(),
                    (acc, pair) =>
                    {
                        // Reading `_sessions[pair.Key]` yields the same list as `pair.Value`.
                        var currentPaths = _sessions[pair.Key].Aggregate(new List<string>(), (paths, session) =>
                        {
                            if (!string.IsNullOrEmpty(session.Path) && !paths.Contains(session.Path)) paths.Add(session.Path);
                            return paths;
                        });

                        var session = pair.Value.First();
                        acc[pair.Key] = new Events.Args.Internal.Session
                        {
                            SessionId = pair.Key,
                            Name = session.Name,
                            Paths = currentPaths,
                            Volume = session.Volume,
                            Mute = session.Mute
                        };

                        return acc;
                    });
            }
        }

        private void Device_DeviceChanged(object sender, DeviceUpdatedArgs e)
        {
            DeviceUpdated?.Invoke(this, e);
        }

        private void Device_SessionCreated(object sender, Events.Args.SessionCreatedArgs e)
        {
            AddSession(e.Session);
        }

        /// <summary>
        /// Expired sessions are dropped before any bookkeeping.
        /// </summary>
        private void AddSession(Session session)
        {
            if (session.RawSession.State == NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateExpired) return;

            var isNew = false;
            bool shouldAdd;

            // Under the lock, an unseen id gets a new list and the session goes into it. A known
            // id only takes the session if that exact object is not already in its list, so a
            // repeated creation event adds nothing.
            lock (_sessionsLock)
            {
                if (!_sessions.ContainsKey(session.Id))
                {
                    //This is a new session
                    _sessions.Add(session.Id, new List<Session>());
                    isNew = true;
                    shouldAdd = true;
                }
                else
                {
                    shouldAdd = !_sessions[session.Id].Contains(session);
                }

                if (shouldAdd)
                {
                    _sessions[session.Id].Add(session);
                }
            }

            // Handlers are attached outside the lock and only when the session was actually added,
            // so one Session object is never subscribed twice.
            if (shouldAdd)
            {
                session.SessionCreated += Session_SessionCreated;
                session.SessionUpdated += Session_SessionUpdated;
                session.SessionRemoved += Session_SessionRemoved;
                session.SessionMeterUpdated += Session_SessionMeterUpdated;
            }

            // SessionCreated is raised only for the first session of an id. Later sessions with
            // the same id join the group silently, and their paths appear in later updates.
            if (isNew)
            {
                Events.Args.Internal.SessionCreatedArgs args;
                lock (_sessionsLock)
                {
                    args = new Events.Args.Internal.SessionCreatedArgs
                    {
                        SessionId = session.Id,
                        Mute = session.Mute,
                        Name = session.Name,
                        Paths = _sessions[session.Id].Aggregate(new List<string>(),
                            (acc, groupedSession) =>
                            {
                                if (!string.IsNullOrEmpty(groupedSession.Path) && !acc.Contains(groupedSession.Path)) acc.Add(groupedSession.Path);
                                return acc;
                            }),
                        Icon = session.Icon,
                        Volume = session.Volume,
                        StoreAppId = session.ApplicationUserModelId
                    };
                }
                SessionCreated?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Raises SessionMeterUpdated for only the most recent meter event per session id, tagged
        /// with focus and the group's paths. Each event takes a new nonce, awaits the shared
        /// foreground lookup, then drops itself if another event for the id bumped the nonce in the
        /// meantime.
        /// </summary>
        private async void Session_SessionMeterUpdated(object sender, SessionMeterArgs e)
        {
            List<Session> sessionsBlock;
            int nonce;
            lock (_sessionsLock)
            {
                // Unknown ids are ignored, and the group list is captured here so its paths can be
                // read after the await.
                if (!_sessions.ContainsKey(e.SessionId)) return;
                sessionsBlock = _sessions[e.SessionId];
                if (!_sessionMeterNonce.ContainsKey(e.SessionId))
                {
                    _sessionMeterNonce[e.SessionId] = 0;
                }

                //Wrap at 5000 because why not?
                nonce = _sessionMeterNonce[e.SessionId] = (_sessionMeterNonce[e.SessionId] + 1) % 5000;
            }

            ConfiguredTaskAwaitable<string> foregroundSessionIdTask;
            lock (_sessionMeterLock)
            {
                // Only the first event for an id starts a lookup; events arriving before it is
                // removed await that same awaitable rather than starting their own.
                if (!_sessionMeterForegroundTasks.ContainsKey(e.SessionId))
                {
                    _sessionMeterForegroundTasks.Add(e.SessionId, GetForegroundSessionId().ConfigureAwait(true));
                }

                foregroundSessionIdTask = _sessionMeterForegroundTasks[e.SessionId];
            }

            var foregroundSessionId = await foregroundSessionIdTask;
            lock (_sessionsLock)
            {
                if (!_sessionMeterNonce.ContainsKey(e.SessionId) || nonce != _sessionMeterNonce[e.SessionId])
                {
                    Log?.Invoke(this,
                        new[]
                            {"Foreground checking for session", e.SessionId, "took longer than expected; event overwritten with later event"});
                    return;
                }
            }

            lock (_sessionMeterLock)
            {
                // Removed only by the event that survived the nonce check, so the next burst of
                // meter events starts a fresh lookup.
                _sessionMeterForegroundTasks.Remove(e.SessionId);
            }

            // Focus is true only when the lookup returned a non-empty id equal to this event's id.
            e.IsFocus = !string.IsNullOrEmpty(foregroundSessionId) && foregroundSessionId == e.SessionId;

            lock (_sessionsLock)
            {
                e.Paths = sessionsBlock.Aggregate(new List<string>(),
                    (acc, session) =>
                    {
                        if (!string.IsNullOrEmpty(session.Path) && !acc.Contains(session.Path)) acc.Add(session.Path);
                        return acc;
                    });
            }
            SessionMeterUpdated?.Invoke(this, e);
        }

        private void Session_SessionCreated(object sender, Events.Args.SessionCreatedArgs e)
        {
            AddSession(e.Session);
        }

        /// <summary>
        /// Detaches the handlers and removes this object from its id's group. SessionRemoved is
        /// raised only when the group becomes empty and the key is dropped, and it carries the path
        /// of the session removed last. Removing one of several sessions under an id is silent.
        /// </summary>
        private void RemoveSession(Session session)
        {
            bool removed = false;
            session.SessionCreated -= Session_SessionCreated;
            session.SessionUpdated -= Session_SessionUpdated;
            session.SessionRemoved -= Session_SessionRemoved;

            lock (_sessionsLock)
            {
                if (_sessions.ContainsKey(session.Id))
                {
                    if (_sessions[session.Id].Contains(session)) _sessions[session.Id].Remove(session);
                    if (_sessions[session.Id].Count < 1)
                    {
                        _sessions.Remove(session.Id);
                        removed = true;
                    }
                }
            }

            if (removed)
            {
                var args = new Events.Args.Internal.SessionRemovedArgs
                {
                    SessionId = session.Id,
                    Path = session.Path
                };
                SessionRemoved?.Invoke(this, args);
            }
        }

        private void Session_SessionRemoved(object sender, Events.Args.SessionRemovedArgs e)
        {
            RemoveSession(e.Session);
        }

        /// <summary>
        /// Drops updates for unknown ids, then awaits the foreground lookup. IsFocus is only ever
        /// set to true here, never cleared, so its incoming value stands when there is no match.
        /// </summary>
        private async void Session_SessionUpdated(object sender, SessionUpdatedArgs e)
        {
            lock (_sessionsLock)
            {
                if (!_sessions.ContainsKey(e.SessionId)) return;
            }
            var sessionId = await GetForegroundSessionId();
            if (!string.IsNullOrEmpty(sessionId) && sessionId == e.SessionId) e.IsFocus = true;

            lock (_sessionsLock)
            {
                // The last session of the id may have gone while the foreground lookup ran.
                if (!_sessions.TryGetValue(e.SessionId, out var sessionsBlock)) return;

                // Paths are rebuilt from the current group so a subscriber sees every distinct
                // path under the id, not just the path of the session that changed.
                e.Paths = sessionsBlock.Aggregate(new List<string>(),
                    (acc, session) =>
                    {
                        if (!string.IsNullOrEmpty(session.Path) && !acc.Contains(session.Path)) acc.Add(session.Path);
                        return acc;
                    });
            }
            SessionUpdated?.Invoke(this, e);
        }

        private Device GetDeviceById(string deviceId)
        {
            // Linear search; returns null when no tracked device has the id.
            return _devices.Find(device => device.Id == deviceId);
        }

        private void AddDevice(string deviceId)
        {
            // Used by notifications that only carry an id; a null lookup result is ignored.
            var mmDevice = _deviceEnum.GetDevice(deviceId);
            if (mmDevice != null) AddDevice(mmDevice);
        }

        private void AddDevice(MMDevice rawDevice)
        {
            // Wrapping a raw device can throw a COMException; it is logged and the device is
            // simply not tracked.
            try
            {
                AddDevice(new Device(rawDevice));
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Log?.Invoke(this, new[] { "Failed to create device:", ex.Message });
            }
        }

        private void AddDevice(Device device)
        {
            // A device already in the list is ignored, so repeated add or state notifications for
            // one endpoint raise DeviceCreated once.
            if (_devices.Contains(device)) return;
            // Handlers are attached before `device.Bootstrap()` so that events it raises are
            // already routed; the device joins `_devices` only after its bootstrap, and only then
            // is DeviceCreated raised.
            device.SessionCreated += Device_SessionCreated;
            device.DeviceChanged += Device_DeviceChanged;
            device.DeviceMeterUpdated += Device_DeviceMeterUpdated;
            device.Bootstrap();
            _devices.Add(device);

            var args = new DeviceCreatedArgs
            {
                DeviceId = device.Id,
                Icon = device.Icon,
                Mute = device.Mute,
                Name = device.Name,
                Volume = device.Volume,
                Type = device.Type
            };
            DeviceCreated?.Invoke(this, args);
        }

        private void Device_DeviceMeterUpdated(object sender, DeviceMeterArgs e)
        {
            DeviceMeterUpdated?.Invoke(this, e);
        }

        private void RemoveDevice(string deviceId, bool shouldDispose)
        {
            // Unknown ids are a no-op, which covers removal notifications for endpoints that were
            // never active.
            var device = GetDeviceById(deviceId);
            if (device != null) RemoveDevice(device, shouldDispose);
        }

        private void RemoveDevice(Device device, bool shouldDispose)
        {
            // DeviceRemoved is raised before the wrapper is disposed. The raw MMDevice is disposed
            // only when `shouldDispose` is true, which OnDeviceRemoved passes and
            // OnDeviceStateChanged does not.
            device.SessionCreated -= Device_SessionCreated;
            device.DeviceChanged -= Device_DeviceChanged;

            _devices.Remove(device);
            var args = new DeviceRemovedArgs
            {
                DeviceId = device.Id
            };
            DeviceRemoved?.Invoke(this, args);

            var rawDevice = device.RawDevice;
            device.Dispose();
            if (shouldDispose) rawDevice.Dispose();
        }

        //Change is deviceIds, sessionIds, sessionPaths
        //Or deviceIds, sessionIds, sessionPaths and volume
        public bool ApplyGenericChange(GenericUpdateArgs change)
        {
            // Applies one volume or mute request to devices, to sessions selected by id or by
            // path, and to the foreground session, in that order. It returns true when any target
            // reports a volume or mute result. It returns false when there is no target, or when
            // neither volume, steps nor mute is given. The `change` object is modified in place.
            if (change == null) return false;
            if (change.SessionIds == null && change.SessionPaths == null && change.DeviceIds == null && change.Focus != true) return false;
            bool hasVol = change.Volume.HasValue;
            bool hasVolSteps = change.VolumeSteps != null;
            bool hasMute = change.Mute.HasValue;
            if (!hasVol && !hasVolSteps && !hasMute) return false;

            bool found = false;
            // Each device gets its own DeviceUpdatedArgs carrying the current curve, volume and
            // steps, which the conversion below can already have changed for later targets.
            if (change.DeviceIds != null && change.DeviceIds.Any())
            {
                foreach (var deviceId in change.DeviceIds)
                {
                    var deviceChange = new DeviceUpdatedArgs
                    {
                        DeviceId = deviceId,
                        Curve = change.Curve,
                        Mute = change.Mute,
                        Volume = change.Volume,
                        VolumeSteps = change.VolumeSteps
                    };
                    var resultingChange = ApplyDeviceChange(deviceChange);

                    if (!found && (resultingChange.Volume != null || resultingChange.Mute != null)) found = true;
                    //Since the volume device is the first one handled, we need to send the updated volume level back as the change to get
                    //accurate session changes - if this is missed, it results in a race condition where the controller gets clobbered, resulting
                    //in the controller having weird behavior.
                    if (hasVolSteps && resultingChange.Volume != null)
                    {
                        hasVolSteps = false;
                        change.Volume = resultingChange.Volume;
                        change.Curve = 1;
                        change.VolumeSteps = null;
                    }
                }
            }

            if (change.SessionPaths != null && change.SessionPaths.Any())
            {
                // A missing id list is created so that ids matched by path can be appended. The
                // caller's `change.SessionIds` then holds those ids after the call.
                if (change.SessionIds == null) change.SessionIds = new List<string>();
                lock (_sessionsLock)
                {
                    foreach (var (key, value) in _sessions)
                    {
                        // Ids already requested are skipped so a group is not changed twice.
                        if (change.SessionIds.Contains(key)) continue;
                        // A group matches when any of its sessions has a path equal, by exact
                        // string comparison, to any requested path.
                        var match = value.Any(session => change.SessionPaths.Any(x => x == session.Path));
                        if (match) change.SessionIds.Add(key);
                    }
                }
            }

            if (change.SessionIds != null && change.SessionIds.Any())
            {
                foreach (var sessionId in change.SessionIds)
                {
                    // A FileNotFoundException while handling one id is logged, that id gets no
                    // change, and the loop moves on to the next id.
                    try
                    {
                        var sessionChange = new SessionUpdatedArgs
                        {
                            SessionId = DevicePathMapper.ToDevicePath(sessionId),
                            Curve = change.Curve,
                            Mute = change.Mute,
                            Volume = change.Volume,
                            VolumeSteps = change.VolumeSteps
                        };
                        var resultingChange = ApplySessionChange(sessionChange);

                        if (!found && (resultingChange.Volume != null || resultingChange.Mute != null)) found = true;

                        //Volume depends on order - if we're sending these messages in before we send out the new volume, then we'll 
                        //unexpectedly revert to the old volume.
                        if (hasVolSteps && resultingChange.Volume != null)
                        {
                            hasVolSteps = false;
                            change.Volume = resultingChange.Volume;
                            change.Curve = 1;
                            change.VolumeSteps = null;
                        }
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        Log?.Invoke(this, new[] { "Failed to find session path; sending ID instead:", sessionId, ex.Message });
                    }
                }
            }

            // The focus target receives whatever volume, curve and steps remain after the device
            // and session passes, including any steps already turned into an absolute volume.
            if (change.Focus == true)
            {
                var focusChange = new FocusUpdatedArgs
                {
                    Curve = change.Curve,
                    Mute = change.Mute,
                    Volume = change.Volume,
                    VolumeSteps = change.VolumeSteps
                };

                // Waits for the focus change; it counts as found only when an app was in focus.
                var resultingChange = ApplyFocusChange(focusChange).Result;
                // ApplyFocusChange returns null for every skip case, so any non-null result counts
                // as found even if neither of its fields is set.
                if (!found && resultingChange != null) found = true;
                // API doesn't particularly support focus volume steps at the moment, so we don't need an update here
            }

            return found;
        }

        /// <summary>
        /// Applies volume and or mute to every session in one id's group and reports what was set.
        /// The whole update runs under `_sessionsLock`. An empty ResultingChange comes back for a
        /// null request, a null id, nothing to apply or an unknown id.
        /// </summary>
        public ResultingChange ApplySessionChange(SessionUpdatedArgs change)
        {
            var resultingChange = new ResultingChange();
            if (change == null) return resultingChange;
            if (change.SessionId == null) return resultingChange;
            bool hasVol = change.Volume.HasValue;
            bool hasVolSteps = change.VolumeSteps != null;
            bool hasMute = change.Mute.HasValue;
            if (!hasVol && !hasVolSteps && !hasMute) return resultingChange;
            lock (_sessionsLock)
            {
                var sessionId = DevicePathMapper.ToDevicePath(change.SessionId);
                if (!_sessions.ContainsKey(sessionId)) return resultingChange;
                var sessions = _sessions[sessionId];

                try
                {
                    if (hasVol || hasVolSteps)
                    {
                        // The group's first session serves as the reference level for steps, and
                        // all sessions in the group end at one shared level.
                        var firstSessionVolume = sessions.First().Volume;
                        // An absolute volume is raised to the curve and clamped to 0..1. Example:
                        // Volume 0.5 with Curve 2 gives 0.25, and a null curve means exponent 1.
                        var volume = hasVol
                            ? (float)Math.Max(0, Math.Min(1, Math.Pow(change.Volume.Value, change.Curve ?? 1)))
                            : firstSessionVolume;
                        if (!hasVol)
                        {
                            // Steps build TotalSteps+1 points (i/TotalSteps)^curve, pick the point
                            // nearest the current level and move Steps places, stopping at either
                            // end. Example: TotalSteps 10, curve 1, current 0.43: the nearest
                            // point is index 4, Steps +2 gives index 6 and 0.6. Steps -9 gives
                            // index 0 and 0.
                            var steps = Enumerable.Range(0, change.VolumeSteps.TotalSteps + 1)
                                .Select(step => (float)Math.Pow((double)step / change.VolumeSteps.TotalSteps, change.Curve ?? 1))
                                .ToArray();
                            var currentIndex = steps.Select((x, i) => new { Distance = Math.Abs(firstSessionVolume - x), Index = i })
                                .OrderBy(x => x.Distance)
                                .First()
                                .Index;
                            // Zero steps take the Max branch and leave currentIndex as is, so the
                            // level snaps to the nearest point.
                            var destIndex = change.VolumeSteps.Steps > 0
                                ? Math.Min(currentIndex + change.VolumeSteps.Steps, steps.Length - 1)
                                : Math.Max(currentIndex + change.VolumeSteps.Steps, 0);
                            volume = Math.Max(0, Math.Min(1, steps[destIndex]));
                        }

                        // The wrapper's value is written first and then pushed to the raw
                        // session's SimpleAudioVolume, so the wrapper and the endpoint agree.
                        foreach (var session in sessions)
                        {
                            session.Volume = volume;
                            session.RawSession.SimpleAudioVolume.Volume = session.Volume;
                        }

                        resultingChange.Volume = volume;
                    }

                    if (hasMute)
                    {
                        foreach (var session in sessions)
                        {
                            session.Mute = change.Mute.Value;
                            session.RawSession.SimpleAudioVolume.Mute = session.Mute;
                        }

                        resultingChange.Mute = change.Mute;
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    Log?.Invoke(this, new[] { ex.ToString() });
                    Reboot?.Invoke();
                }
            }

            return resultingChange;
        }

        /// <summary>
        /// Uses the same absolute-volume and step math as ApplySessionChange, with the device's own
        /// volume as the reference. It writes to the endpoint's master scalar volume and mute. It
        /// takes no lock, and unlike the session path, a COM failure is only logged and Reboot is
        /// not raised.
        /// </summary>
        public ResultingChange ApplyDeviceChange(DeviceUpdatedArgs change)
        {
            var resultingChange = new ResultingChange();
            if (change == null) return resultingChange;
            if (change.DeviceId == null) return resultingChange;
            bool hasVol = change.Volume.HasValue;
            bool hasVolSteps = change.VolumeSteps != null;
            bool hasMute = change.Mute.HasValue;
            if (!hasVol && !hasVolSteps && !hasMute) return resultingChange;

            var device = GetDeviceById(change.DeviceId);
            if (device == null) return resultingChange;
            try
            {
                if (hasVol || hasVolSteps)
                {
                    var volume = hasVol
                        ? (float)Math.Max(0, Math.Min(1, Math.Pow(change.Volume.Value, change.Curve ?? 1)))
                        : device.Volume;
                    if (!hasVol)
                    {
                        var steps = Enumerable.Range(0, change.VolumeSteps.TotalSteps + 1)
                            .Select(step => (float)Math.Pow((double)step / change.VolumeSteps.TotalSteps, change.Curve ?? 1))
                            .ToArray();
                        var currentIndex = steps.Select((x, i) => new { Distance = Math.Abs(device.Volume - x), Index = i })
                            .OrderBy(x => x.Distance)
                            .First()
                            .Index;
                        var destIndex = change.VolumeSteps.Steps > 0
                            ? Math.Min(currentIndex + change.VolumeSteps.Steps, steps.Length - 1)
                            : Math.Max(currentIndex + change.VolumeSteps.Steps, 0);
                        volume = Math.Max(0, Math.Min(1, steps[destIndex]));
                    }

                    device.Volume = volume;
                    device.RawDevice.AudioEndpointVolume.MasterVolumeLevelScalar = device.Volume;

                    resultingChange.Volume = volume;
                }

                if (hasMute)
                {
                    device.Mute = change.Mute.Value;
                    device.RawDevice.AudioEndpointVolume.Mute = device.Mute;

                    resultingChange.Mute = change.Mute;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Log?.Invoke(this, new[] { ex.ToString() });
            }

            return resultingChange;
        }

        /// <summary>
        /// Resolves the foreground session and passes the request to ApplySessionChange under that
        /// id. It returns null when nothing is requested, when there is no foreground id, when the
        /// id is not in the map, or when the session is the system sounds session.
        /// </summary>
        public async Task<ResultingChange> ApplyFocusChange(FocusUpdatedArgs change)
        {
            if (change == null) return null;
            bool hasVol = change.Volume.HasValue;
            bool hasVolSteps = change.VolumeSteps != null;
            bool hasMute = change.Mute.HasValue;
            if (!hasVol && !hasVolSteps && !hasMute) return null;

            var sessionId = await GetForegroundSessionId();
            if (string.IsNullOrEmpty(sessionId)) return null;
            // The foreground id may have left the map since the lookup, and then nothing changes.
            Session session;
            lock (_sessionsLock)
            {
                session = _sessions.TryGetValue(sessionId, out var sessions) ? sessions.FirstOrDefault() : null;
            }
            // Ignore system sounds sessions
            if (session == null || session.RawSession.IsSystemSoundsSession) return null;

            var sessionChange = new SessionUpdatedArgs
            {
                SessionId = sessionId,
                Mute = change.Mute,
                Volume = change.Volume,
                VolumeSteps = change.VolumeSteps,
                Curve = change.Curve
            };
            return ApplySessionChange(sessionChange);
        }

        public bool SetDefaultAudioDevice(string deviceId)
        {
            // Only ids of tracked, active devices are accepted. The return value says only that
            // the id was known, because a failure inside the policy call is logged and not
            // reported.
            if (deviceId == null) return false;
            var foundDevice = _devices.Find(device => device.Id == deviceId);
            if (foundDevice == null) return false;
            ComThread.Invoke(() =>
            {
                try
                {
                    // The endpoint becomes default for all three roles, so console, multimedia and
                    // communications output all switch together.
                    _policyClient.SetDefaultEndpoint(deviceId, ERole.eConsole);
                    _policyClient.SetDefaultEndpoint(deviceId, ERole.eMultimedia);
                    _policyClient.SetDefaultEndpoint(deviceId, ERole.eCommunications);
                }
                catch (AggregateException ex)
                {
                    Log?.Invoke(this, new[] { ex.InnerException.Message });
                }
            });
            return true;
        }

        /// <summary>
        /// Moves the default for `flow` to the entry after the current Multimedia default, wrapping
        /// at the end. Example: [A, B, C] with C as default gives (2+1)%3=0, so A. If the lookup
        /// fails or the current default is not listed, the first entry is used.
        /// </summary>
        public bool CycleDefaultAudioDevice(List<string> deviceIds, DataFlow flow)
        {
            if (deviceIds == null || deviceIds.Count < 1) return false;
            MMDevice defaultDevice = null;
            try
            {
                defaultDevice = _deviceEnum.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            }
            catch (System.Runtime.InteropServices.COMException) { }
            string nextDeviceId = deviceIds[0];
            if (defaultDevice != null)
            {
                string defaultId = defaultDevice.ID;
                var currentIndex = deviceIds.FindIndex(deviceId => deviceId == defaultId);
                if (currentIndex >= 0)
                {
                    nextDeviceId = deviceIds[(currentIndex + 1) % deviceIds.Count];
                }
            }

            return SetDefaultAudioDevice(nextDeviceId);
        }

        /// <summary>
        /// Starts metering on each listed device and stops it on every other device that has a
        /// listener; an InvalidOperationException from starting is ignored. `args.DeviceIds` must
        /// not be null.
        /// </summary>
        public void ListenToAudioDevices(ListenToAudioDevicesArgs args)
        {
            _devices.ForEach(device =>
            {
                if (device.MeterListener == null) return;
                if (args.DeviceIds.Contains(device.Id))
                {
                    try
                    {
                        device.MeterListener.StartRecording();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                else
                {
                    device.MeterListener.StopRecording();
                }
            });
        }

        /// <summary>
        /// Finds the session id of the foreground window's application. The window-handle cache and
        /// the pid cache are checked on the caller's thread. The rest runs in the shared background
        /// task: package AUMID, then process name, then a window title that exactly equals a
        /// session name. `skipCache` bypasses the cache reads but the result is still written.
        /// </summary>
        public async Task<string> GetForegroundSessionId(bool skipCache = false)
        {
            var hWnd = NativeMethods.GetForegroundWindow();
            if (!skipCache && _hWndCache.TryGetValue(hWnd, out string cachedHWndSession)) return cachedHWndSession;

            var foregroundPid = WindowsUtils.GetForegroundPid(hWnd);
            if (!skipCache && _pidCache.TryGetValue(foregroundPid, out string cachedPidSession)) return cachedPidSession;

            // A caller arriving while a lookup runs awaits that task, whose result was computed
            // for the window, pid and skipCache value seen by the caller that started it.
            if (_grabbingForeground == null || _grabbingForeground.IsCompleted)
            {
                _grabbingForeground = Task.Run(() =>
                {
                    string currentSessionId = null;

                    var package = AppxPackage.FromProcess(foregroundPid);
                    if (package != null)
                    {
                        if (!skipCache && _packageCache.TryGetValue(package.ApplicationUserModelId, out string cachedPackageSession))
                        {
                            currentSessionId = cachedPackageSession;
                        }
                        else
                        {
                            lock (_sessionsLock)
                            {
                                // Find on the list of pairs returns a default pair when nothing
                                // matches, and its Key is null, so the next fallback runs.
                                currentSessionId = _sessions.ToList().Find(pair => pair.Value.Any(x => x.ApplicationUserModelId == package.ApplicationUserModelId)).Key;
                            }
                        }
                    }

                    if (currentSessionId == null)
                    {
                        // A pid of 0 has no process to name, so the process-name step is skipped.
                        if (foregroundPid != 0)
                        {
                            try
                            {
                                var processName = System.Diagnostics.Process.GetProcessById(foregroundPid).ProcessName;
                                lock (_sessionsLock)
                                {
                                    var existingSession = _sessions.ToList().Find(pair => pair.Value.Any(x => x.ProcessName == processName));
                                    currentSessionId = existingSession.Key;
                                }
                            }
                            // ArgumentException = the process has exited since its window was found.
                            catch (ArgumentException) { }
                            catch (InvalidOperationException) { }
                        }
                    }

                    if (currentSessionId == null)
                    {
                        var title = WindowsUtils.GetWindowTitle(hWnd);
                        // An empty title returns null before the cache is written, so the next
                        // call repeats the full lookup.
                        if (string.IsNullOrEmpty(title)) return null;
                        lock (_sessionsLock)
                        {
                            var existingSession = _sessions.ToList().Find(pair => pair.Value.Any(x => x.Name == title));
                            currentSessionId = existingSession.Key;
                        }
                    }

                    //Align cache with what we know
                    var cacheOptions = new MemoryCacheEntryOptions()
                        .SetSlidingExpiration(TimeSpan.FromSeconds(5))
                        .SetAbsoluteExpiration(TimeSpan.FromSeconds(20));

                    _hWndCache.Set(hWnd, currentSessionId, cacheOptions);
                    // Packaged apps are cached by AUMID, which the package step reads, and other
                    // processes by pid; the handle entry is written in both cases.
                    if (package == null) {
                        _pidCache.Set(foregroundPid, currentSessionId, cacheOptions);
                    } else {
                        _packageCache.Set(package.ApplicationUserModelId, currentSessionId, cacheOptions);
                    }

                    return currentSessionId;
                });
            }

            return await _grabbingForeground.ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when no foreground session is found or its id has left the map, and
        /// otherwise the group's distinct non-empty paths.
        /// </summary>
        public async Task<List<string>> GetForegroundSessionPaths(bool skipCache = false)
        {
            var foregroundSessionId = await GetForegroundSessionId(skipCache);
            if (string.IsNullOrEmpty(foregroundSessionId)) return null;

            lock (_sessionsLock)
            {
                if (!_sessions.TryGetValue(foregroundSessionId, out var sessions)) return null;
                return sessions.Aggregate(new List<string>(),
                    (acc, session) =>
                    {
                        if (!string.IsNullOrEmpty(session.Path) && !acc.Contains(session.Path)) acc.Add(session.Path);
                        return acc;
                    });
            }
        }

        void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            // Any state other than Active removes the device while keeping its raw MMDevice
            // undisposed; becoming active again adds it back by id.
            if (newState == DeviceState.Active)
            {
                AddDevice(deviceId);
            }
            else
            {
                RemoveDevice(deviceId, false);
            }
        }

        void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId)
        {
            // A device that arrives already tracked is ignored by AddDevice.
            AddDevice(pwstrDeviceId);
        }

        void IMMNotificationClient.OnDeviceRemoved(string deviceId)
        {
            // A removed endpoint is disposed along with its wrapper, unlike a state change.
            RemoveDevice(deviceId, true);
        }

        void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Only the Multimedia role is tracked, matching the role Bootstrap and
            // CycleDefaultAudioDevice read.
            if (role != Role.Multimedia) return;
            // DataFlow.All records the one id for both capture and render.
            if (flow == DataFlow.All)
            {
                _defaultDevices[DataFlow.Capture] = defaultDeviceId;
                _defaultDevices[DataFlow.Render] = defaultDeviceId;
            }
            else
            {
                _defaultDevices[flow] = defaultDeviceId;
            }

            var args = new DefaultDeviceUpdatedArgs
            {
                DefaultDevices = GetDefaultDevices()
            };
            DefaultDeviceUpdated?.Invoke(this, args);
        }


        /// <summary>
        /// Property changes are ignored; device name, icon and volume reach subscribers only
        /// through the Device events.
        /// </summary>
        void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }
}
