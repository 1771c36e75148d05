/*
 * Drives BulkEventHandler by invoking MixerWatcher's events directly through reflection and queues
 * every BulkUpdate it raises. Each test gets a fresh mixer and a handler with a 500 ms interval,
 * both disposed afterwards. The tests check three things: the first change goes out at once, later
 * changes within an interval arrive together, and several pending changes for one id merge into
 * one entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Core.Events.Args.Internal;
using Core.Utils;
using NAudio.CoreAudioApi;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// Raises the mixer's events as its devices and sessions would, and reads what the handler sends.
    /// </summary>
    public class BulkEventHandlerTests : IDisposable
    {
        private readonly MixerWatcher _mixer = new MixerWatcher();
        private readonly BulkEventHandler _handler;
        /// <summary>
        /// Filled from the BulkUpdate event on whichever thread raises it; Next takes from it, so
        /// each batch is read only once.
        /// </summary>
        private readonly BlockingCollection<BulkUpdateArgs> _sent = new BlockingCollection<BulkUpdateArgs>();

        public BulkEventHandlerTests()
        {
            _handler = new BulkEventHandler(_mixer, TimeSpan.FromMilliseconds(500));
            _handler.BulkUpdate += (sender, e) => _sent.Add(e);
        }

        public void Dispose()
        {
            _handler.Dispose();
            _mixer.Dispose();
        }

        private void Raise(string mixerEvent, EventArgs args)
        {
            // Reads the delegate behind the named event from MixerWatcher's non-public instance
            // field of that name and calls it with the mixer as sender, so the handler sees the
            // event as if the mixer had raised it.
            var handlers = (Delegate)typeof(MixerWatcher).GetField(mixerEvent, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_mixer);
            handlers.DynamicInvoke(_mixer, args);
        }

        private BulkUpdateArgs Next()
        {
            // Five seconds is well past one 500 ms interval; the test fails when no batch comes in
            // that time.
            Assert.True(_sent.TryTake(out var sent, 5000), "nothing was sent");
            return sent;
        }

        [Fact]
        public void FirstChangeGoesAtOnce_LaterOnesInOneBatch_AndTheTimerStopsWhenIdle()
        {
            Raise("SessionUpdated", new SessionUpdatedArgs { SessionId = "a", Volume = 0.1f });
            // Checked with no wait, so the first change must already be queued when Raise returns.
            Assert.Single(_sent);
            Assert.Equal(0.1f, Next().Sessions["a"].Volume);

            Raise("SessionUpdated", new SessionUpdatedArgs { SessionId = "a", Volume = 0.2f });
            Raise("DeviceUpdated", new DeviceUpdatedArgs { DeviceId = "d", Mute = true });
            // Both changes fall inside the interval started by the first send, so nothing goes out
            // until the timer fires, and that one batch carries both.
            Assert.Empty(_sent);
            var batch = Next();
            Assert.Equal(0.2f, batch.Sessions["a"].Volume);
            Assert.True(batch.Devices["d"].Mute);

            // An interval with nothing to send stops the timer, so the next change goes at once again.
            Thread.Sleep(1200);
            Raise("DefaultDeviceUpdated", new DefaultDeviceUpdatedArgs { DefaultDevices = new Dictionary<DataFlow, string> { [DataFlow.Render] = "d" } });
            Assert.Single(_sent);
        }

        [Fact]
        public void PendingEntries_MergeFieldByField_KeepCreated_AndARemovalReplacesThem()
        {
            Raise("DeviceRemoved", new DeviceRemovedArgs { DeviceId = "first" });
            // Takes the immediate first send out of the way, so every event below lands in the
            // same pending batch.
            Next();

            Raise("SessionCreated", new SessionCreatedArgs { SessionId = "new", Name = "App", Volume = 0.5f });
            Raise("SessionUpdated", new SessionUpdatedArgs { SessionId = "new", Mute = true });
            Raise("SessionUpdated", new SessionUpdatedArgs { SessionId = "gone", Name = "Gone", Volume = 0.3f });
            Raise("SessionRemoved", new SessionRemovedArgs { SessionId = "gone", Path = @"C:\gone.exe" });
            Raise("SessionRemoved", new SessionRemovedArgs { SessionId = "back" });
            Raise("SessionUpdated", new SessionUpdatedArgs { SessionId = "back", Volume = 0.7f });
            Raise("DeviceCreated", new DeviceCreatedArgs { DeviceId = "plugged", Name = "USB", Volume = 1f });
            Raise("DeviceUpdated", new DeviceUpdatedArgs { DeviceId = "plugged", Mute = true });
            Raise("DeviceUpdated", new DeviceUpdatedArgs { DeviceId = "unplugged", Volume = 0.2f });
            Raise("DeviceRemoved", new DeviceRemovedArgs { DeviceId = "unplugged" });
            var batch = Next();

            var created = batch.Sessions["new"];
            // Created then updated: the update's mute joins the created entry's volume and name,
            // and Created stays set.
            Assert.Equal((true, true, 0.5f, "App"), (created.Created.Value, created.Mute.Value, created.Volume.Value, created.Name));
            var gone = batch.Sessions["gone"];
            // Updated then removed: the removal replaces the entry, so the volume and name are
            // gone and only the removal's path remains.
            Assert.Equal((true, null, null, @"C:\gone.exe"), (gone.Removed.Value, gone.Volume, gone.Name, gone.Path));
            // Removed then updated: the later update replaces the removal, so Removed is no longer
            // set.
            Assert.Equal((null, 0.7f), (batch.Sessions["back"].Removed, batch.Sessions["back"].Volume));

            // The cast also checks that the merged entry is still a DeviceCreatedArgs after the
            // update.
            var plugged = (DeviceCreatedArgs)batch.Devices["plugged"];
            Assert.Equal((true, true, 1f, "USB"), (plugged.Created.Value, plugged.Mute.Value, plugged.Volume.Value, plugged.Name));
            Assert.Equal((true, null), (batch.Devices["unplugged"].Removed.Value, batch.Devices["unplugged"].Volume));
        }
    }
}
