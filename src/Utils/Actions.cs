/*
 * Presses a media key by sending its virtual key down and then up, and opens a Store app by
 * handing its app user model id to Explorer under shell:AppsFolder.
 */
using System;
using System.Diagnostics;
namespace Core.Utils
{
    /// <summary>
    /// Media keys and Store apps, as the front end's actions ask for them.
    /// </summary>
    public static class Actions
    {
        private const byte VK_MEDIA_NEXT_TRACK = 0xB0;
        private const byte VK_MEDIA_PREV_TRACK = 0xB1;
        private const byte VK_MEDIA_STOP = 0xB2;
        private const byte VK_MEDIA_PLAY_PAUSE = 0xB3;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        public static void MediaPlay() => PressKey(VK_MEDIA_PLAY_PAUSE);
        public static void MediaStop() => PressKey(VK_MEDIA_STOP);
        public static void MediaNext() => PressKey(VK_MEDIA_NEXT_TRACK);
        public static void MediaPrevious() => PressKey(VK_MEDIA_PREV_TRACK);

        public static void RunStoreApp(string appUserModelId)
        {
            // Process.Start can return null when no new process is started, hence the
            // null-conditional Dispose; the app is not waited for.
            Process.Start("explorer.exe", "shell:AppsFolder\\" + appUserModelId)?.Dispose();
        }

        private static void PressKey(byte key)
        {
            // The key-up call must follow, or the key is left held down.
            NativeMethods.keybd_event(key, 0, KEYEVENTF_EXTENDEDKEY, UIntPtr.Zero);
            NativeMethods.keybd_event(key, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
    }
}
