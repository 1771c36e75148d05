/*
 * Start stores the current input and output port counts as a baseline before the timer runs; each
 * tick compares fresh counts with the stored pair and replaces it only on a difference, so one
 * change raises one event. The event fires on a thread-pool thread, not the caller's.
 */
using System;
using System.Timers;
namespace Core.Utils
{
    /// <summary>
    /// Raises DevicesChanged when the number of MIDI input or output ports changes, checked once a
    /// second.
    /// </summary>
    internal class MidiDeviceWatcher
    {
        private readonly Timer _timer = new Timer(1000) { AutoReset = true };
        private uint _inputs;
        private uint _outputs;

        public event EventHandler DevicesChanged;

        public void Start()
        {
            _inputs = NativeMethods.midiInGetNumDevs();
            _outputs = NativeMethods.midiOutGetNumDevs();
            _timer.Elapsed += Timer_Elapsed;
            _timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var inputs = NativeMethods.midiInGetNumDevs();
            var outputs = NativeMethods.midiOutGetNumDevs();
            // Only counts are compared, so one port removed and another added within one second
            // raises nothing.
            if (inputs == _inputs && outputs == _outputs) return;

            _inputs = inputs;
            _outputs = outputs;
            DevicesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
