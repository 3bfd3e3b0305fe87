/*
 * Option enums: a plain Options choice, IgnoreFlags output flags, and serial-port modes read by
 * TurboMode.
 */
using System.IO.Ports;
using System;
using Microsoft.Win32.SafeHandles;
using System.IO.IsolatedStorage;

namespace Helpers
{
    public enum Options
    {
        None = 0,
        Compact = 1,
    }

    [Flags]
    public enum IgnoreFlags : int
    {
        None = 0,
        Silent = 0,
        ConsoleWriteLine = 1,
        DebugPrint = 2,
        /// <summary>
        /// 3 equals ConsoleWriteLine | DebugPrint, so a flag test for either of those also matches
        /// this value.
        /// </summary>
        ConsoleErrWriteLine = 3,
        DefaultOutput = DebugPrint,
        Verbose = 65536,
    }
    [Flags]
    public enum SerialPortMode : int
    {
        Standard = 0,
        Disable_DataReceived_Event = 1,
    }
}
