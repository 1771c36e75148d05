// Stand-in for Microsoft.Win32.SystemEvents, whose package throws off Windows: a Linux process
// sees SIGCONT when it is woken after being stopped, and that is raised as PowerModes.Resume.
using System.Runtime.InteropServices;

namespace Microsoft.Win32
{
    public static class SystemEvents
    {
        private static readonly PosixSignalRegistration _resume = PosixSignalRegistration.Create(PosixSignal.SIGCONT,
            context => PowerModeChanged?.Invoke(null, new PowerModeChangedEventArgs(PowerModes.Resume)));

        public static event PowerModeChangedEventHandler PowerModeChanged;
    }
}
