// Stand-in for SoundSwitch.Audio.Manager (served by no registry): there is no COM apartment here, so the
// delegate runs on the caller's thread.
using System;

namespace SoundSwitch.Audio.Manager.Interop.Com.Threading
{
    public static class ComThread
    {
        public static void Invoke(Action action) => action();

        public static T Invoke<T>(Func<T> func) => func();
    }
}
