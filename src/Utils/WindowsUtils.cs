using System;
using System.Text;
namespace Core.Utils
{
    public static class WindowsUtils
    {
        /// <summary>
        /// Returns 0 when the window belongs to no process, as for a zero handle.
        /// </summary>
        public static int GetForegroundPid(IntPtr hWnd)
        {
            NativeMethods.GetWindowThreadProcessId(hWnd, out uint processId);
            return (int)processId;
        }

        public static string GetWindowTitle(IntPtr hWnd)
        {
            var title = new StringBuilder(NativeMethods.GetWindowTextLength(hWnd) + 1);
            NativeMethods.GetWindowText(hWnd, title, title.Capacity);
            return title.ToString();
        }
    }
}
