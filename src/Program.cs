/*
 * Runs the .NET side of an electron-cgi bridge over one UTF-8 connection. Main first registers
 * request handlers by name, and most of them forward straight to a shared MixerWatcher whose
 * return value goes back as the reply. It then wires mixer, MIDI, power and bulk-update events to
 * outgoing messages that are pushed without a request. All handlers and subscriptions are in place
 * before the mixer is bootstrapped, MIDI watching starts and the connection begins listening.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Events;
using Core.Events.Args;
using Core.Events.Args.Internal;
using Core.Utils;
using ElectronCgi.DotNet;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Device = Core.Events.Args.Internal.Device;

namespace Core
{
    internal class Program
    {
        private static readonly MixerWatcher _mixer = new MixerWatcher();
        private static readonly MidiDeviceWatcher _midiWatcher = new MidiDeviceWatcher();

        /// <summary>
        /// One connection serves both requests and pushed messages, and it logs at Debug level to
        /// electron-cgi.log, resolved against the working directory.
        /// </summary>
        private static readonly Connection _connection = new ConnectionBuilder()
            .UsingEncoding(Encoding.UTF8)
            .WithLogging("electron-cgi.log", LogLevel.Debug)
            .Build();

        /// <summary>
        /// Set in Main and kept in a static field so its BulkUpdate subscription lasts for the
        /// whole run.
        /// </summary>
        private static BulkEventHandler _bulkEventHandler;

        private static void Main(string[] args)
        {
            _connection.On<Dictionary<string, Core.Events.Args.Internal.Session>>("GetSessionList", () => _mixer.GetSessions());
            _connection.On<Dictionary<string, Core.Events.Args.Internal.Device>>("GetDeviceList", () => _mixer.GetDevices());
            _connection.On<Dictionary<DataFlow, string>>("GetDefaultDeviceList", () => _mixer.GetDefaultDevices());
            // Waits on the task with .Result, so the reply goes out only once the foreground
            // session paths are known.
            _connection.On<List<string>>("GetSessionInFocus", () => _mixer.GetForegroundSessionPaths(true).Result);
            _connection.On<GenericUpdateArgs, bool>("UpdateGeneric", change => _mixer.ApplyGenericChange(change));
            _connection.On<SessionUpdatedArgs, ResultingChange>("UpdateSession",
                change => _mixer.ApplySessionChange(change));
            _connection.On<DeviceUpdatedArgs, ResultingChange>("UpdateDevice",
                change => _mixer.ApplyDeviceChange(change));
            // Waits on the task and replies true when its result is non-null, false when it is
            // null.
            _connection.On<FocusUpdatedArgs, bool>("UpdateFocus",
                change => _mixer.ApplyFocusChange(change).Result != null);
            _connection.On<string, bool>("SetDefaultAudioDevice", deviceId => _mixer.SetDefaultAudioDevice(deviceId));
            // The argument carries a list of device ids and a data flow, and both go to the mixer,
            // whose bool result is the reply.
            _connection.On<DefaultAudioDeviceArgs, bool>("CycleDefaultAudioDevice",
                args => _mixer.CycleDefaultAudioDevice(args.DeviceIds, args.Flow));
            _connection.On<ListenToAudioDevicesArgs>("ListenToAudioDevices",
                args => _mixer.ListenToAudioDevices(args));

            // Media Keys
            _connection.On("Action_MediaPlay", () => Actions.MediaPlay());
            _connection.On("Action_MediaStop", () => Actions.MediaStop());
            _connection.On("Action_MediaNext", () => Actions.MediaNext());
            _connection.On("Action_MediaPrevious", () => Actions.MediaPrevious());
            // Takes the app user model id as a plain string and sends no reply value.
            _connection.On<string>("Action_RunStoreApp", (appUserModelId) => Actions.RunStoreApp(appUserModelId));

            // The mixer and a 50 ms span are handed over, and each BulkUpdateArgs it raises is
            // forwarded below as one BulkUpdate message.
            _bulkEventHandler = new BulkEventHandler(_mixer, TimeSpan.FromMilliseconds(50));
            _bulkEventHandler.BulkUpdate += BulkEventHandler_BulkUpdate;

            _mixer.Log += MixerWatcher_Log;
            _mixer.Reboot += MixerWatcher_Reboot;

            _midiWatcher.DevicesChanged += MidiWatcher_DevicesChanged;

            _mixer.SessionMeterUpdated += MixerWatcher_SessionMeterUpdated;
            _mixer.DeviceMeterUpdated += MixerWatcher_DeviceMeterUpdated;

            // A resume from sleep triggers the same Reboot message that the mixer's own Reboot
            // event sends.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            // Bootstrap and MIDI start come after every subscription so their first events reach
            // the connection, and Listen comes last, once all request handlers exist.
            _mixer.Bootstrap();
            _midiWatcher.Start();
            _connection.Listen();
        }

        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // When the computer wakes up, reboot immediately, to get changes that might've happened while sleeping.
            if (e.Mode == PowerModes.Resume)
                MixerWatcher_Reboot();
        }

        private static void MixerWatcher_DeviceMeterUpdated(object sender, DeviceMeterArgs e)
            => _connection.Send("UpdateDeviceMeter", e);

        private static void MixerWatcher_SessionMeterUpdated(object sender, SessionMeterArgs e)
            => _connection.Send("UpdateSessionMeter", e);

        /// <summary>
        /// Sends only the message name with no payload, both for the mixer's request and for a
        /// resume from sleep.
        /// </summary>
        private static void MixerWatcher_Reboot()
            => _connection.Send("Reboot");

        private static void MidiWatcher_DevicesChanged(object sender, EventArgs e)
            => _connection.Send("MidiDevicesChanged");

        private static void MixerWatcher_Log(object sender, string[] e)
            => _connection.Send("Log", e);

        private static void BulkEventHandler_BulkUpdate(object sender, BulkUpdateArgs e)
            => _connection.Send("BulkUpdate", e);

    }
}
