/*
 * Batches device, default-device and session change events from a MixerWatcher into one
 * BulkUpdateArgs payload and raises BulkUpdate with it. A change that arrives while the timer is
 * stopped is sent at once and starts the timer. Changes during the following interval merge into a
 * pending payload, which the next tick sends. A tick with nothing pending stops the timer, so the
 * next change again goes out immediately. Every handler and the tick read and write the shared
 * payload under one lock.
 */
using System;
using System.Timers;
using Core.Events.Args.Internal;
namespace Core.Utils
{
    internal class BulkEventHandler : IDisposable
    {
        private readonly MixerWatcher _mixer;
        private readonly TimeSpan _updateFreq;
        /// <summary>
        /// Pending changes not yet raised; null means nothing is waiting, and each handler creates
        /// it on first use.
        /// </summary>
        private BulkUpdateArgs _payload;
        private readonly Timer _timer;
        private readonly object _lock = new object();
        public event EventHandler<BulkUpdateArgs> BulkUpdate;

        public BulkEventHandler(MixerWatcher mixer, TimeSpan updateFreq)
        {
            this._mixer = mixer;
            this._updateFreq = updateFreq;
            // With updateFreq of 100 ms, a change at 0 ms is sent at once. Changes at 30 and 60 ms
            // merge and go out at the 100 ms tick, and the 200 ms tick finds nothing pending and
            // stops the timer.
            _timer = new Timer(_updateFreq.TotalMilliseconds) { AutoReset = true };
            _timer.Elapsed += Timer_Elapsed;
            SetupListeners();
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                if (_payload != null)
                {
                    SendPayload();
                }
                else
                {
                    _timer.Stop();
                }
            }
        }

        private void SetupListeners()
        {
            // All devices except sessions
            _mixer.DeviceCreated += Mixer_DeviceCreated;
            _mixer.DeviceUpdated += Mixer_DeviceUpdated;
            _mixer.DeviceRemoved += Mixer_DeviceRemoved;
            _mixer.DefaultDeviceUpdated += Mixer_DefaultDeviceUpdated;

            // Sessions
            _mixer.SessionCreated += Mixer_SessionCreated;
            _mixer.SessionUpdated += Mixer_SessionUpdated;
            _mixer.SessionRemoved += Mixer_SessionRemoved;
        }

        private void Midi_DevicesChanged(object sender, EventArgs e)
        {
            lock (_lock)
            {
                if (_payload == null) _payload = new BulkUpdateArgs();
                _payload.MidiDevicesChanged = true;
                MentionChange();
            }
        }

        private void SendPayload()
        {
            // Callers hold the lock here, so BulkUpdate subscribers run inside it and mixer
            // handlers called meanwhile wait until they return.
            BulkUpdate?.Invoke(this, _payload);
            // Clearing afterwards makes the next change start a fresh payload instead of adding to
            // the one just sent.
            _payload = null;
            _timer.Start();
        }

        private void MentionChange()
        {
            // A running timer means a send happened within the last interval, so the change waits
            // in the payload for the next tick.
            if (!_timer.Enabled) SendPayload();
        }

        private void Mixer_SessionRemoved(object sender, SessionRemovedArgs e)
        {
            lock (_lock)
            {
                var newPayload = new SessionUpdatedArgs
                {
                    SessionId = e.SessionId,
                    Path = e.Path,
                    Removed = true,
                };

                if (_payload == null) _payload = new BulkUpdateArgs();
                // A removal replaces any entry for this session in the batch, dropping fields
                // gathered from earlier events.
                _payload.Sessions[e.SessionId] = newPayload;
                MentionChange();
            }
        }

        private void Mixer_SessionUpdated(object sender, SessionUpdatedArgs e)
        {
            lock (_lock)
            {
                // The first update for a session in a batch stores the incoming args object
                // itself. Later ones copy only their non-null fields onto it, so values from
                // earlier events survive unless overwritten.
                if (_payload == null || !_payload.Sessions.ContainsKey(e.SessionId))
                {
                    if (_payload == null) _payload = new BulkUpdateArgs();
                    _payload.Sessions[e.SessionId] = e;
                }
                else if (_payload.Sessions.ContainsKey(e.SessionId))
                {
                    var existing = _payload.Sessions[e.SessionId];

                    // An update after a removal in the same batch cancels the removal flag.
                    existing.Removed = null;
                    if (e.IsFocus.HasValue) existing.IsFocus = e.IsFocus;
                    if (e.Mute.HasValue) existing.Mute = e.Mute;
                    if (e.Name != null) existing.Name = e.Name;
                    if (e.Paths != null) existing.Paths = e.Paths;
                    if (e.Volume.HasValue) existing.Volume = e.Volume;
                }

                MentionChange();
            }
        }

        private void Mixer_SessionCreated(object sender, SessionCreatedArgs e)
        {
            lock (_lock)
            {
                // The flag is set on the caller's args object, which then becomes the batch entry;
                // later updates merge into it and keep the flag.
                e.Created = true;

                if (_payload == null) _payload = new BulkUpdateArgs();
                _payload.Sessions[e.SessionId] = e;
                MentionChange();
            }
        }

        private void Mixer_DefaultDeviceUpdated(object sender, DefaultDeviceUpdatedArgs e)
        {
            lock (_lock)
            {
                if (_payload == null) _payload = new BulkUpdateArgs();
                // Only the most recent default-device set in a batch is kept.
                _payload.DefaultDevices = e.DefaultDevices;
                MentionChange();
            }
        }

        private void Mixer_DeviceRemoved(object sender, DeviceRemovedArgs e)
        {
            lock (_lock)
            {
                var newPayload = new DeviceUpdatedArgs
                {
                    DeviceId = e.DeviceId,
                    Removed = true,  
                };

                if (_payload == null) _payload = new BulkUpdateArgs();
                // As with session removals, this discards fields gathered earlier for the device
                // in this batch.
                _payload.Devices[e.DeviceId] = newPayload;
                MentionChange();
            }
        }

        private void Mixer_DeviceUpdated(object sender, DeviceUpdatedArgs e)
        {
            lock (_lock)
            {
                // Same merge as for sessions, limited to Mute and Volume.
                if (_payload == null || !_payload.Devices.ContainsKey(e.DeviceId))
                {
                    if (_payload == null) _payload = new BulkUpdateArgs();
                    _payload.Devices[e.DeviceId] = e;
                }
                else if (_payload.Devices.ContainsKey(e.DeviceId))
                {
                    var existing = _payload.Devices[e.DeviceId];

                    existing.Removed = null;
                    if (e.Mute.HasValue) existing.Mute = e.Mute;
                    if (e.Volume.HasValue) existing.Volume = e.Volume;
                }

                MentionChange();
            }
        }

        private void Mixer_DeviceCreated(object sender, DeviceCreatedArgs e)
        {
            lock (_lock)
            {
                // Marks the stored entry as new, so updates merged into it in the same batch still
                // report creation.
                e.Created = true;

                if (_payload == null) _payload = new BulkUpdateArgs();
                _payload.Devices[e.DeviceId] = e;
                MentionChange();
            }
        }
    }
}
