/*
 * Extension helpers for collections, strings, flag and bit tests, numeric ranges, reflection and
 * cross-thread calls, most of them thin wrappers over framework methods. The one with real logic
 * formats integers compactly: tostr and next_sequence share a single enumerator, each
 * next_sequence call reads one run of consecutive values into a seq that prints as a number or a
 * range, and leaves the enumerator on the first value of the next run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Diagnostics;
using System.ComponentModel;
using System;
using System.Reflection;
using System.IO;

namespace Helpers
{
    [DebuggerStepThrough]
    public static class myExtensions
    {
        #region public static void DisposeIfNotNull(this IDisposable obj)
        /// <summary>
        /// Освобождает ресурсы объекта
        /// </summary>
        public static void DisposeIfNotNull(this IDisposable obj)
        {
            // Extension methods receive a null receiver without dereferencing it, so this check
            // lets callers write x.DisposeIfNotNull() on a null reference.
            if (obj == null)
                return;
            obj.Dispose();
        }
        #endregion

        #region public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        /// <summary>
        /// Adds items one at a time through IList.Add, so a fixed-size list such as an array throws
        /// on the first item.
        /// </summary>
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
                list.Add(item);
        }
        #endregion

        #region AddItems
        public static void AddItems<T>(this IList<T> list, params T[] items)
        {
            foreach (var item in items)
                list.Add(item);
        }
        #endregion

        ///
        /// ToString
        ///
        public static string ToString(this Exception E, Options o) 
        { 
            // Compact yields "TypeName: Message"; None and any other value fall through to the
            // full ToString with stack trace.
            switch (o) 
            { 
                case Options.None: break; 
                case Options.Compact:  return "{0}: {1}".FormatWith(E.GetType().Name, E.Message); 
            } 
            return E.ToString(); 
        }




        #region public static string ToString(this IEnumerable<int> src)
        /// <summary>
        /// Возвращает список, описанный как a,b,c-d где c!=b+1
        /// </summary>
        public static string ToString(this IEnumerable<int> src, Options o)
        {
            // A null sequence gives an empty string. Without Compact every number is listed; with
            // Compact runs are folded, so 1,2,3,5,7,8 gives "1-3,5,7-8".
            if (src == null)
                return "";
            switch (o)
            {
                case Options.None: break;
                case Options.Compact: return _toStringCompact(src);
            }
            return string.Join(",", src.Select(i => i.ToString()).ToArray());
        }

        private static string _toStringCompact(IEnumerable<int> src)
        {
            var arr = tostr(src).ToArray();
            return string.Join(",", arr);
        }
        /// <summary>
        /// An empty list yields nothing because the first MoveNext fails; otherwise next_sequence
        /// leaves E on the value that broke a run, which starts the next run, and the loop stops
        /// after the run marked eof.
        /// </summary>
        private static IEnumerable<string> tostr(IEnumerable<int> list)
        {
            using (var E = list.GetEnumerator())
                if (E.MoveNext())
                    for (; ; )
                    {
                        var s = next_sequence(E);
                        yield return s.ToString();
                        if (s.eof)
                            break;
                    }
        }

        /// <summary>
        /// Only ascending steps of exactly one extend a run. Tracing 1,2,3,5: start is 1; 2 equals
        /// 1+0+1 so cnt becomes 1; 3 equals 1+1+1 so cnt becomes 2; 5 is not 4, so run 1-3 is
        /// returned with E already on 5. Duplicates and descending values each start a new run, so
        /// 3,3 gives "3,3".
        /// </summary>
        private static seq next_sequence(IEnumerator<int> E)
        {
            var s = new seq { start = E.Current };
            while (E.MoveNext())
            {
                try
                {
                    // checked ends the run at int.MaxValue: the next expected value would
                    // overflow, so the value already read starts a new run instead of wrapping
                    // around.
                    int next = checked(s.start + s.cnt + 1);
                    if (E.Current != next)
                        return s;
                    s.cnt++;
                }
                catch (OverflowException)
                {
                    return s;
                }
            }
            // Reached only when the source is exhausted, which tells tostr to stop.
            s.eof = true;
            return s;
        }
        #endregion

        #region public static T2[] ToArrayOf<T1, T2>(this IEnumerable<T1> src, Func<T1, T2> converter)
        /// Возвращает преобразованных в другой тип элементов.
        ///
        ///<param name="src">Преобразуемый список</param>
        ///<param name="converter">Конвертер</param>
        public static T2[] ToArrayOf<T1, T2>(this IEnumerable<T1> src, Func<T1, T2> converter)
        {
            // Runs converter on every element immediately and returns an array.
            return src.Select(a => converter(a)).ToArray();
        }
        #endregion

        ///
        /// Concat
        /// 
        #region public static IEnumerable<T> Concat<T>(this IEnumerable<T> sequence, params T[] values)
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> sequence, params T[] values)
        {
            // The params values come after the sequence, and nothing is read until the result is
            // enumerated.
            return Enumerable.Concat(sequence, values);
        }
        #endregion

        ///
        /// CombineWithSequence
        ///
        public static IEnumerable<T3> CombineWithSequence<T1, T2, T3>(
            this IEnumerable<T1> s1,
            IEnumerable<T2> s2,
            Func<T1, T2, T3> resultSelector)
        {
            // Pairs elements by position and insists on equal lengths. Both enumerators advance
            // each round, so when one ends the other has already moved once more; if only one
            // ended, InvalidOperationException is thrown after the matched pairs were yielded,
            // e.g. [1,2,3] with [a,b] yields two results and then throws.
            using (var e1 = s1.GetEnumerator())
            using (var e2 = s2.GetEnumerator())
            {
                bool b1, b2;
                while (true)
                {
                    b1 = e1.MoveNext();
                    b2 = e2.MoveNext();
                    if (!(b1 && b2))
                        break;
                    var v1 = e1.Current;
                    var v2 = e2.Current;

                    yield return resultSelector(v1, v2);
                }
                if (b1 || b2)
                    throw new InvalidOperationException("CombineWithSequence: Входящие потоки были разной длины");
            }
            yield break;
        }

        ///
        /// NextDecimal
        ///
        public static decimal NextDecimal(this Random R)
        {
            // The result lies in [0, 1), as NextDouble does, and carries only a double's
            // precision.
            return (decimal)R.NextDouble();
        }

        ///
        /// InvokeFunc
        ///
        public static T InvokeFunc<T>(this ISynchronizeInvoke C, Func<T> F)
        {
            // Invoke runs F synchronously on the thread that owns C and returns its result as
            // object, which is cast back to T.
            return (T)C.Invoke(F, null);
        }

        ///
        /// InvokeAction
        ///
        public static void InvokeAction(this ISynchronizeInvoke C, Action A)
        {
           C.Invoke(A, null);
        }

        public static void InvokeAction<T>(this ISynchronizeInvoke C, Action<T> A, T p1) { _invokeAction(C, A, p1); }
        public static void InvokeAction<T1, T2>(this ISynchronizeInvoke C, Action<T1, T2> A, T1 p1, T2 p2) { _invokeAction(C, A, p1, p2); }
        public static void InvokeAction<T1, T2, T3>(this ISynchronizeInvoke C, Action<T1, T2, T3> A, T1 p1, T2 p2, T3 p3) { _invokeAction(C, A, p1, p2, p3); }

        /// <summary>
        /// The arguments are packed into an object array, boxing value types, and passed to Invoke
        /// in the order given.
        /// </summary>
        private static void _invokeAction(ISynchronizeInvoke C, Delegate d, params object[] parameters)
        {
            C.Invoke(d, parameters);
        }

        ///
        /// BeginInvokeAction
        ///
        public static IAsyncResult BeginInvokeAction(this ISynchronizeInvoke C, Action A)
        {
            // Returns at once; the IAsyncResult can be passed to C.EndInvoke to wait for the
            // action.
            return C.BeginInvoke(A, null);
        }
        public static IAsyncResult BeginInvokeAction<T1>(this ISynchronizeInvoke C, Action<T1> A, T1 p1) { return _beginInvokeAction(C, A, p1); }
        public static IAsyncResult BeginInvokeAction<T1,T2>(this ISynchronizeInvoke C, Action<T1,T2> A, T1 p1, T2 p2) { return _beginInvokeAction(C, A, p1, p2); }
        public static IAsyncResult BeginInvokeAction<T1, T2, T3>(this ISynchronizeInvoke C, Action<T1, T2, T3> A, T1 p1, T2 p2, T3 p3) { return _beginInvokeAction(C, A, p1, p2, p3); }
        
        private static IAsyncResult _beginInvokeAction(ISynchronizeInvoke C, Delegate d, params object[] parameters)
        {
            return C.BeginInvoke(d, parameters);
        }

        #region public static bool IsFlagSet<T>(this T A, T B) where T : IConvertible
        /// <summary>
        /// Возвращает true если флаги установлены
        /// </summary>
        public static bool IsFlagSet<T>(this T A, T B)
          where T : IConvertible
        {
            // True when every bit of B is also set in A, after both go through ToInt64. With A = 6
            // (110) and B = 4 (100) it is true; with B = 9 (1001) it is false. B = 0 always gives
            // true.
            var a = A.ToInt64(System.Globalization.CultureInfo.CurrentCulture);
            var b = B.ToInt64(System.Globalization.CultureInfo.CurrentCulture);
            return (a & b) == b;
        }
        #endregion

        #region public static bool IsFlagSet(this IConvertible A, IConvertible B)
        public static bool IsFlagSet(this IConvertible A, IConvertible B)
        {
            var a = A.ToInt64(System.Globalization.CultureInfo.CurrentCulture);
            var b = B.ToInt64(System.Globalization.CultureInfo.CurrentCulture);
            return (a & b) == b;
        }
        #endregion

        #region public static bool IsAnyFlagSet<T>(this T A, T B) where T : IConvertible
        public static bool IsAnyFlagSet<T>(this T A, T B)
          where T : IConvertible
        {
            var a = A.ToInt64(System.Globalization.CultureInfo.CurrentCulture);
            var b = B.ToInt64(System.Globalization.CultureInfo.CurrentCulture);
            // True when A and B share at least one bit, so B = 0 always gives false. A = 6 and B =
            // 9 share none; A = 6 and B = 12 share bit 2.
            return (a & b) != 0;
        }
        #endregion

        #region public static string Format(this string s, params object[] p)
        /// <summary>
        /// Возвращает s в котором {0}, {1}, и т.д. заменены соответствующими значениями из p.
        /// </summary>
        /// <param name="p">Значения, которыми нужно заменить {0}, {1}, {2}...</param>
        public static string Format(this string s, params object[] p)
        {
            // Same as FormatWith: s and p go directly to string.Format.
            return string.Format(s, p);
        }
        #endregion

        #region public static string Join(this IEnumerable<string> ss, string separator)
        /// <summary>
        /// Объединяет строки. Вспомогательный формат для string.Join(string, string[])
        /// </summary>
        public static string Join(this IEnumerable<string> ss, string separator)
        {
            return string.Join(separator, ss.ToArray());
        }
        #endregion

        #region public static string Join<T>(this IEnumerable<T> E, string separator)
        public static string Join<T>(this IEnumerable<T> E, string separator)
            
        {
            // Each element is formatted through "{0}", so null elements become empty strings.
            return E.Select(i => string.Format("{0}", i)).Join(separator);
        }
        #endregion

        #region public static string Join(this string[] ss, string separator)
        /// <summary>
        /// Объединяет строки. Вспомогательный формат для string.Join(string, string[])
        /// </summary>
        public static string Join(this string[] ss, string separator)
        {
            return string.Join(separator, ss);
        }
        #endregion

        #region public static bool IsNullOrEmpty(this string s)
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }
        #endregion

        #region public static bool IsNullOrEmptyOrSpaces(this string s)
        public static bool IsNullOrEmptyOrSpaces(this string s)
        {
            // Trim removes all white space, so tabs and line breaks also count as blank.
            return string.IsNullOrEmpty(s) || s.Trim() == "";
        }
        #endregion

        public static T CloneT<T>(this T A) where T : ICloneable
        {
            // Clone returns object; the cast throws InvalidCastException if it returns another
            // type.
            return (T)A.Clone();
        }

        #region public static bool IsNullOrEmpty(this Array array)
        public static bool IsNullOrEmpty(this Array array)
        {
            return array == null || array.Length <= 0;
        }
        #endregion

        #region public static void NotNullOrEmpty(this Array array)
        public static void NotNullOrEmpty(this Array array)
        {
            if (array.IsNullOrEmpty())
                throw new ArgumentException();
        }
        #endregion

        #region public static void NotNullOrEmpty(this Array array, string argName)
        public static void NotNullOrEmpty(this Array array, string argName)
        {
            // argName becomes the exception message, not its ParamName, because the one-string
            // ArgumentException constructor takes a message.
            if (array.IsNullOrEmpty())
                throw new ArgumentException(argName);
        }
        #endregion


        #region public static T CloneT<T>(this T A, bool null_is_ok) where T : class, ICloneable
        public static T CloneT<T>(this T A, bool null_is_ok) where T : class, ICloneable
        {
            // A null A returns null when null_is_ok is set and otherwise throws
            // NullReferenceException explicitly.
            if (A == null)
            {
                if (null_is_ok)
                    return null;
                else
                    throw new NullReferenceException();

            }
            return (T)A.Clone();
        }
        #endregion

        #region вспомогательные методы для работы с типизированным Reflection-ом
        /// <summary>
        /// The cast unboxes value-typed results, so T must match a value-typed field exactly; an
        /// int field read as long throws InvalidCastException.
        /// </summary>
        public static T GetValue<T>(this FieldInfo fi, object obj) { return (T)fi.GetValue(obj); }
        public static T GetValue<T>(this PropertyInfo pi, object obj, object[] index) { return (T)pi.GetValue(obj, index); }
        #endregion

        #region public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> D, TKey key)
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> D, TKey key)
        {
            return GetValueOrDefault(D, key, default(TValue));
        }
        #endregion

        #region public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey,TValue> D, TKey key, TValue default_value)
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> D, TKey key, TValue default_value)
        {
            var V = default_value;
            // TryGetValue sets V to default(TValue) when the key is missing, overwriting the
            // initial value, so default_value has to be assigned again.
            if (!D.TryGetValue(key, out V))
                V = default_value;
            return V;
        }
        #endregion

        #region public static bool In<T>(this T x, params T[] items)
        /// <summary>
        /// Проверяет принадлежность элемента списку значений.
        /// </summary>
        public static bool In<T>(this T x, HashSet<T> items)
        {
            // Uses the set's own comparer; the params overload below searches linearly with the
            // default equality comparer.
            return items.Contains(x);
        }

        public static bool In<T>(this T x, params T[] items)
        {
            return items.Contains(x);
        }
        #endregion

        #region public static T toType<T>(this object o)
        [DebuggerStepThrough]
        public static T toType<T>(this object o)
        {
            // The catch rethrows unchanged, so this behaves like a plain cast and
            // InvalidCastException reaches the caller with its original stack trace.
            try
            {
                return (T)o;
            }
            catch (InvalidCastException)
            {
                throw;
            }
        }
        #endregion

        #region public static string ForceLength(this string s, int L)
        public static string ForceLength(this string s, int L)
        {
            return ForceLength(s, L, ' ');
        }
        #endregion

        #region public static string ForceLength(this string s, int L, char padding_char)
        public static string ForceLength(this string s, int L, char padding_char)
        {
            // Null counts as empty, and the result has exactly L chars: "abc" with L 5 becomes
            // "abc  ", "abcdef" with L 4 becomes "abcd". A negative L makes Substring throw.
            string ss = s == null ? string.Empty : s;
            if (ss.Length >= L)
                return ss.Substring(0, L);
            else
                return ss.PadRight(L, padding_char);
        }
        #endregion

        #region public static string[] SplitTo(this string s, params int[] len)
        public static string[] SplitTo(this string s, params int[] len)
        {
            // Returns len.Length + 1 pieces, the last holding what is left: "ABCDEFG" split by 2,
            // 3 gives "AB", "CDE", "FG"; if the lengths add up to the whole string the last piece
            // is empty.
            if (len.Sum() > s.Length)
                throw new InvalidOperationException("Недостаточная длина строки");
            string[] ss = new string[len.Length + 1];
            int xx = 0;
            for (int i = 0; i < len.Length; i++)
            {
                ss[i] = s.Substring(xx, len[i]);
                xx += len[i];
            }
            ss[len.Length] = s.Substring(xx);
            return ss;
        }
        #endregion

        #region public static bool Between(this int K, int k1, int k2)
        /// <summary>Возвращает <see langword="true"/> если <paramref name="K"/> заключено между <paramref name="k1"/> и <paramref name="k2"/></summary>
        public static bool Between(this int K, int k1, int k2) { return K >= k1 && K <= k2; }
        public static bool Between(this uint K, uint k1, uint k2) { return K >= k1 && K <= k2; }
        /// <summary>
        /// The byte is widened to int and compared with int bounds, so bounds outside 0..255 are
        /// accepted.
        /// </summary>
        public static bool Between(this byte K, int k1, int k2) { return K >= k1 && K <= k2; }
        public static bool Between(this ushort K, ushort k1, ushort k2) { return K >= k1 && K <= k2; }
        public static bool Between(this short K, short k1, short k2) { return K >= k1 && K <= k2; }
        public static bool Between(this long K, long k1, long k2) { return K >= k1 && K <= k2; }
        public static bool Between(this ulong K, ulong k1, ulong k2) { return K >= k1 && K <= k2; }
        public static bool Between(this char K, char k1, char k2) { return K >= k1 && K <= k2; }
        #endregion

        #region public static bool Between<T>(this T K, T k1, T k2) where T : System.IComparable
        public static bool Between<T>(this T K, T k1, T k2)
          where T : IComparable
        {
            // Both bounds are inclusive: x <= 0 means k1 <= K and y >= 0 means k2 >= K; if k1 is
            // greater than k2, no K qualifies.
            int x = k1.CompareTo(K);
            int y = k2.CompareTo(K);

            return x <= 0 && y >= 0;
        }
        #endregion

        #region public static bool Between(this int? K, int k1, int k2)
        /// <summary>
        /// A null K makes both lifted comparisons false, so the result is false.
        /// </summary>
        public static bool Between(this int? K, int k1, int k2) { return K >= k1 && K <= k2; }
        #endregion

        #region public static bool IsBitSet(this int b, int bitnumber)
        public static bool IsBitSet(this int b, int bitnumber)
        {
            // Bits count from 0 at the least significant end; C# uses only the low five bits of an
            // int shift count, so bitnumber 32 tests bit 0 again.
            return (b & (1 << bitnumber)) != 0;
        }
        #endregion

        #region public static bool IsBitSet(this long b, int bitnumber)
        public static bool IsBitSet(this long b, int bitnumber)
        {
            // For long the shift count keeps its low six bits, so bits 0 to 63 can be tested.
            return (b & (1L << bitnumber)) != 0;
        }
        #endregion

        #region public static bool IsBitSet(this byte b, int bitnumber)
        public static bool IsBitSet(this byte b, int bitnumber)
        {
            // The byte is widened to int, so bitnumber 8 to 31 always gives false.
            return (b & (1 << bitnumber)) != 0;
        }
        #endregion

        public static string formatN2(this decimal x)
        {
            // N2 gives two decimals with the current culture's group separator, e.g. 1234.5
            // becomes 1,234.50 under an English culture.
            return "{0:N2}".FormatWith(x);
        }

        public static string formatN2(this decimal? x)
        {
            // A null value formats as an empty string.
            return "{0:N2}".FormatWith(x);
        }
        
        public static string formatN2(this double x)
        {
            return "{0:N2}".FormatWith(x);
        }
        
        public static string formatN2(this double? x)
        {
            return "{0:N2}".FormatWith(x);
        }

        public static string AppendToExeDir(this string filename)
        {
            // ApplicationBase is the base directory of the current AppDomain; Path.Combine returns
            // filename unchanged if it is already rooted.
            return Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, filename);
        }
        
        ///
        /// ToHashSet<T>
        ///
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> L)
        {
            // Duplicates collapse under the default equality comparer.
            return new HashSet<T>(L);
        }

        #region seq struct
        /// <summary>
        /// One run of consecutive integers: cnt counts the values after start, so start 7 with cnt
        /// 1 prints "7-8" and with cnt 0 prints "7"; eof marks the last run of the source.
        /// </summary>
        struct seq
        {
            public int start;
            public int cnt;
            public bool eof;
            public override string ToString()
            {
                if (cnt > 0)
                    return string.Format("{0}-{1}", start, start + cnt);
                else
                    return start.ToString();
            }
        }
        #endregion
    }
}
