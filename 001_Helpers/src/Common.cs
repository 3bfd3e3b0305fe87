/*
 * Byte-array utilities plus a serial-port event-mask tweak. ByteArray builds, splits, slices,
 * compares and hex-formats byte arrays, comparing contents through the C runtime's memcmp only
 * after cheap reference, null and length checks. extention_methods reaches into a SerialPort's
 * base stream by reflection to get its Win32 handle, then narrows the port's event mask with
 * SetCommMask.
 */
using System.IO.Ports;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Helpers
{
    [System.Diagnostics.DebuggerStepThrough]
    public static class ByteArray
    {
        /// <summary>
        /// рекомендуется не вызывать прямо, используйте ByteArray.Equals вместо прямых вызовов
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int memcmp(byte[] b1, byte[] b2, UIntPtr count);
        public static string ToString(this byte[] A, string separator)
        {
            string ret = BitConverter.ToString(A);
            if (ret != "-")
                ret = ret.Replace("-", separator);

            return ret;
        }
        public static byte[] Concat(IEnumerable<byte[]> parts)
        {
            return Concat(parts.ToArray());
        }

        public static byte[] Concat(params byte[][] args)
        {
            // Two passes: the first sums lengths so the result is allocated once, the second
            // copies each part at its running offset; a null part throws.
            int length = 0;
            foreach (byte[] part in args)
                length += part.Length;

            byte[] b = new byte[length];
            int offs = 0;
            foreach (byte[] part in args)
            {
                part.CopyTo(b, offs);
                offs += part.Length;
            }

            return b;
        }

        public static byte[][] Split(byte[] data, int sz)
        {
            // Chunk count rounds up: 10 bytes with sz 4 gives num 2, then 8 < 10 makes it 3, and
            // the chunks hold 4, 4 and 2 bytes.
            int num = data.Length / sz;
            if (num * sz < data.Length)
                num++;
            byte[][] ret = new byte[num][];
            // One scratch buffer is reused for every read, so each chunk is copied out at exactly
            // the count read.
            byte[] buf = new byte[sz];
            MemoryStream ms = new MemoryStream(data);
            for (int i = 0; i < num; i++)
            {
                int count = ms.Read(buf, 0, sz);
                ret[i] = new byte[count];
                Array.Copy(buf, ret[i], count);
            }

            return ret;
        }

        public static byte[] xor(byte[] a, byte[] b)
        {//делает побайтовый xor массивов a, b
            // The result takes a's length; b must be at least that long, and extra bytes in b are
            // ignored.
            byte[] ret = new byte[a.Length];
            for (int i = 0; i < a.Length; i++)
                ret[i] = (byte)(a[i] ^ b[i]);
            return ret;
        }

        public static sbyte[] ToSbyteArray(byte[] a)
        {
            var ret = new sbyte[a.Length];
            for (int i = 0; i < a.Length; i++)
                ret[i] = (sbyte)a[i];
            return ret;
        }

        public static byte[] FromSbyteArray(sbyte[] s)
        {
            var ret = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
                ret[i] = (byte)s[i];
            return ret;

        }

        public static string ToString(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }
        public static bool Equals(this byte[] a, byte[] b) { return Compare(a, b); }
        public static bool Compare(byte[] a, byte[] b)
        {
            // The same reference, including both null, counts as equal before any null or length
            // test.
            if (a == b) return true;
            if (a == null || b == null) return false;//не совпадают по ссылкам, значит считаем, что не равны
            if (a.Length != b.Length) return false;

            // memcmp runs only on arrays of equal length, so it reads no further than either one.
            return memcmp(a, b, (UIntPtr)(ulong)a.Length) == 0;
        }

        [Obsolete("bad performance, do not use it")]
        public static bool Compare(byte[] a, int aoffs, byte[] b, int boffs, int len)
        {

            if (a == b && aoffs == boffs) return true;
            if (a == null || b == null) return false;
            for (int i = 0; i < len; i++) 
                if (a[aoffs + i] != b[boffs + i])
                    return false;


            return true;
        }

        public static byte[] New(params byte[] data)
        {
            // Returns the params array itself, so New(1, 2, 3) is a short array literal.
            return data;
        }

        public static byte[] GetBytes(this byte[] A, int offset, int length)
        {
            byte[] ret = new byte[length];
            Buffer.BlockCopy(A, offset, ret, 0, length);
            return ret;
        }
        public static string ToString(params byte[][] parts)
        {
            // Three characters per byte cover two hex digits and a separator; parts are joined
            // with the same dash used inside each part, so the output reads like one array's
            // string.
            var sb = new StringBuilder(parts.Sum((i) => i.Length) * 3);
            for (int i = 0; i < parts.Length; i++)
            {
                sb.Append(BitConverter.ToString(parts[i]));
                if (i != parts.Length - 1)
                    sb.Append('-');
            }
            return sb.ToString();
        }

        public static byte[] SubArray(this byte[] array, int offset, int length)
        {
            var ret = new byte[length];
            Buffer.BlockCopy(array, offset, ret, 0, length);
            return ret;
        }
    }



    [System.Diagnostics.DebuggerStepThrough]
    public static class extention_methods
    {
        const int EV_RXCHAR = 1;
        const int EV_RXFLAG = 2;
        const int STD_FLAGS = 507;
        const int errorEvents = 271;
        const int receivedEvents = 3;
        const int pinChangedEvents = 376;

        const SerialPinChange enable_all_PinChangedEvents = (SerialPinChange)pinChangedEvents;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetCommMask(SafeFileHandle hFile, int dwEvtMask);
        public static void TurboMode(this SerialPort com1, SerialPortMode mode)
        {
            com1.TurboMode(mode, (SerialPinChange)pinChangedEvents);
        }

        public static void TurboMode(this SerialPort com1, SerialPortMode mode, SerialPinChange whitelisted_events)
        {
            var bs = com1.BaseStream;
            FieldInfo fi = bs.GetType().GetField("_handle", BindingFlags.NonPublic | BindingFlags.Instance);
            // If the base stream has no private _handle field, the method returns without touching
            // the port.
            if (fi == null) return;
            var handle = fi.GetValue<SafeFileHandle>(bs);
            // The mask starts from STD_FLAGS; with Disable_DataReceived_Event the EV_RXCHAR and
            // EV_RXFLAG bits are cleared, so received-character events are no longer requested.
            int curr_flags = STD_FLAGS;
            if ((mode & SerialPortMode.Disable_DataReceived_Event) == SerialPortMode.Disable_DataReceived_Event)
                curr_flags &= ~(EV_RXCHAR | EV_RXFLAG);
            
            // ~all | whitelisted keeps every bit outside the pin-change set plus the whitelisted
            // pin-change bits; the one-argument overload whitelists the whole set, so there only
            // the data-received bits can be dropped.
            var enabled_flags = ~enable_all_PinChangedEvents | whitelisted_events;
            curr_flags &= (int)enabled_flags; 

            SetCommMask(handle, curr_flags);
        }
    }

}
