/*
 * Helpers that keep going past exceptions. SkipErrors pulls items from a sequence and calls
 * MoveNext again after it throws, unless it threw InvalidOperationException. Ignore runs an
 * action, swallows whatever it throws and can print it to the console, standard error or debug
 * output, formatted by fmt.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Helpers
{
    [DebuggerStepThrough]
    [DebuggerNonUserCode]
    public static class Exceptions
    {
        ///
        /// Пропускает ошибки, возникающие при перечислении src, не прерывая перечисления
        ///
        public static IEnumerable<T> SkipErrors<T>(this IEnumerable<T> src)
        {
            return SkipErrors(src, null);
        }

        public static IEnumerable<T> SkipErrors<T>(this IEnumerable<T> src, Action<Exception> onError)
        {
            using (var E = src.GetEnumerator())
            {
                T current;
                // The same enumerator is used for every call, so after a failure the next attempt
                // continues from wherever the failing MoveNext left it; a null onError just skips
                // reporting.
                while (AttemptToYieldNext(E, onError, out current))
                {
                    yield return current;
                }
            }
        }
        private static bool AttemptToYieldNext<T>(IEnumerator<T> E, Action<Exception> onError, out T current)
        {
            // An InvalidOperationException means the enumerator itself can't go on (its collection
            // was modified, or it was disposed), so that error ends the sequence instead of a retry.
            for (; ; )
            {
                try
                {
                    var result = E.MoveNext();
                    current = result ? E.Current : default(T);
                    return result;
                }
                catch (Exception ee)
                {
                    // Other exceptions are reported and the loop calls MoveNext again.
                    if (onError != null)
                        onError(ee);
                    if (ee is InvalidOperationException)
                    {
                        current = default(T);
                        return false;
                    }
                }
            }
        }

        ///
        /// Пропускает любое исключение, возникающее после вызова D
        ///
        public static void Ignore(Action D)
        {
            Ignore(D, true);
        }

        public static void Ignore(Action A, bool print_exception)
        {
            // true maps to DefaultOutput and false to None, which writes nothing.
            Ignore(A, print_exception ? IgnoreFlags.DefaultOutput : IgnoreFlags.None);
        }

        public static void Ignore(Action A, IgnoreFlags flags)
        {
            try { A(); }
            catch (Exception E)
            {
                // Only the bits covered by ConsoleErrWriteLine reach the switch; a value matching
                // none of its cases writes nothing, and the exception is still swallowed.
                switch (flags & IgnoreFlags.ConsoleErrWriteLine)
                {
                    case IgnoreFlags.ConsoleWriteLine: Console.WriteLine(fmt(E, flags)); break;
                    case IgnoreFlags.DebugPrint: System.Diagnostics.Debug.Print(fmt(E, flags)); break;
                    case IgnoreFlags.ConsoleErrWriteLine: Console.Error.WriteLine(fmt(E, flags)); break;
                    default: break;
                    case IgnoreFlags.None: break;
                }
            }
        }

        static string fmt(Exception E, IgnoreFlags flags)
        {
            // Verbose gives the full ToString with stack trace; otherwise only the type name, a
            // colon and the message.
            if (flags.HasFlag(IgnoreFlags.Verbose))
                return E.ToString();
            else
                return string.Format("{0}: {1}", E.GetType().Name, E.Message);
        }
    }
}
