/*
 * Declares user32 calls for registering and posting a window message. WM_SHOWME is registered by
 * name once, when the class is first used, and HWND_BROADCAST addresses all top-level windows.
 */
using System.Runtime.InteropServices;

namespace gardaNix
{
    internal class NativeMethods
    {
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");
        public const int HWND_BROADCAST = 0xffff;
        [DllImport("user32", EntryPoint = "PostMessage")]
        public static extern bool PostMessage(System.IntPtr hwnd, int msg, System.IntPtr wparam, System.IntPtr lparam);

        [DllImport("user32", EntryPoint = "RegisterWindowMessage")]
        public static extern int RegisterWindowMessage(string message);
    }
}
