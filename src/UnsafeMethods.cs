/*
 * Windows user32 imports using Unicode strings; SetLastError lets callers read a failure code with
 * Marshal.GetLastWin32Error. GetWindowText supplies the foobar2000 window title.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NowPlaying
{
    abstract class UnsafeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr FindWindow([In] string className, [In] string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int GetWindowText([In] IntPtr windowHandle, [Out] StringBuilder windowText, [In] int maxCount);
    }
}
