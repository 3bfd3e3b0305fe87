/*
 * Wraps Win32 calls from user32 and kernel32 for reading key state, dragging a window, managing
 * the process console and setting the system clock.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Security.Permissions;



namespace Helpers
{
    [DebuggerStepThrough()]
    public static class WinAPI
    {
        [DllImport("user32.dll")]
        public static extern Int16 GetKeyState(int virtualKeyCode);


        public enum VK : int
        {
            Control = 0x11,
            Alt = 0x12,
            Shift = 0x10
        }

        /// <summary>
        /// GetKeyState sets the high-order bit, 32768, while the key is held down. The low bit,
        /// which tracks toggle state, is ignored.
        /// </summary>
        public static bool IsDown(this VK key)
        {         
            short i = WinAPI.GetKeyState((int)key);
            return i.IsFlagSet(32768);
        }


        private const uint WM_SYSCOMMAND = 0x112;
        private const uint DOMOVE = 0xF012;
        private const uint DOSIZE = 0xF008;

        [DllImport("user32", CharSet = CharSet.Auto)]
        static internal extern bool PostMessage(IntPtr hWnd, uint Msg, uint WParam, uint LParam);
        [DllImport("user32", CharSet = CharSet.Auto)]
        internal static extern bool ReleaseCapture();


        /// <summary>
        /// Releases mouse capture first so the system can take over the mouse, then posts the
        /// DOMOVE system command to F's window. Reading F.Handle creates the window handle if it
        /// does not exist yet.
        /// </summary>
        public static void StartCapture(Control F)
        {
            WinAPI.ReleaseCapture();
            WinAPI.PostMessage(F.Handle, WM_SYSCOMMAND, DOMOVE, 0);
        }

        [DllImport("kernel32.dll", EntryPoint = "AllocConsole", SetLastError = true)]
        static extern bool allocconsole();

        [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
        static extern bool _attachConsole(int pid_or_minus1);

        /// <summary>
        /// Passing -1 attaches to the parent process's console. Each of these wrappers returns
        /// false on failure, and because of SetLastError, Marshal.GetLastWin32Error gives the
        /// reason.
        /// </summary>
        public static bool AttachConsole()
        {
            return _attachConsole(-1);
        }
        public static bool AttachConsole(int pid)
        {
            return _attachConsole(pid);
        }
        public static bool AllocConsole()
        {
            return allocconsole();
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeConsole();




        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetStdHandle(
           int nStdHandle);


        /// <summary>
        /// The fields follow the Win32 SYSTEMTIME layout in sequential order, so reordering them
        /// would corrupt the values passed to the native calls.
        /// </summary>
        public struct SystemTime
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Millisecond;
        }

        /// <summary>
        /// SetSystemTime interprets the fields as UTC, while SetLocalTime below uses the local time
        /// zone. Both need the privilege to change the system time.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetSystemTime(ref SystemTime sysTime);


        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetLocalTime(ref SystemTime sysTime);

        #region window
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetConsoleWindow();

        [DllImport("user32")]
        private static extern IntPtr GetSystemMenu(IntPtr hwnd, int bRevert);

        [DllImport("user32")] private static extern int DeleteMenu(
           IntPtr hMenu,
           int nPosition,
           int wFlags);
        [DllImport("user32")] private static extern int EnableMenuItem(
           IntPtr hMenu,
           int uIDEnableItem,
           int uEnable);

        [DllImport("user32")]
        private static extern int GetMenuItemCount(IntPtr hMenu);

        private const int SC_CLOSE = 0xF060;
        private const int MF_BYCOMMAND = 0x0;
        private const int MF_BYPOSITION = 0x400;
        private const int MF_DISABLED = 0x2;
        private const int SW_SHOW = 5;

        [DllImport("user32")] public static extern bool ShowWindow(IntPtr handle, int nCmdShow);

        /// <summary>
        /// Deletes the Close command from the console window's system menu, which disables its
        /// close button.
        /// </summary>
        public static void Prohibit_Close_Console()
        {
            IntPtr handle = WinAPI.GetConsoleWindow();
            IntPtr systemMenu = WinAPI.GetSystemMenu(handle, 0);
            WinAPI.DeleteMenu(systemMenu, SC_CLOSE, MF_BYCOMMAND);
        }

        /// <summary>
        /// The value 0 is SW_HIDE. When the process has no console window, the handle is zero and
        /// nothing happens.
        /// </summary>
        public static void HideConsole()
        {
            IntPtr handle = WinAPI.GetConsoleWindow();
            if (handle != IntPtr.Zero)
                WinAPI.ShowWindow(handle, 0);
        }

        public static void ShowConsole()
        {
            IntPtr handle = WinAPI.GetConsoleWindow();
            if (handle != IntPtr.Zero)
                WinAPI.ShowWindow(handle, WinAPI.SW_SHOW);
        }

        #endregion
    }
}
