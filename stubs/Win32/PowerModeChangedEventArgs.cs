// Stand-in for Microsoft.Win32.SystemEvents, whose package throws off Windows.
using System;

namespace Microsoft.Win32
{
    public delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

    public class PowerModeChangedEventArgs : EventArgs
    {
        public PowerModeChangedEventArgs(PowerModes mode)
        {
            Mode = mode;
        }

        public PowerModes Mode { get; }
    }
}
