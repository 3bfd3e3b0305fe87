/*
 * Adds FormatWith, which passes a format string and its arguments straight to string.Format;
 * EditorBrowsable hides the class from IntelliSense.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace System
{
    [DebuggerNonUserCode]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [DebuggerStepThrough]
    public static class string_format_extention_method
    {
        public static string FormatWith(this string s, params object[] p)
        {
            return string.Format(s, p);
        }
    }
}
