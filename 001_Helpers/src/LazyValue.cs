/*
 * Factory methods wrap a function in a LazyValue<T>, with or without options, and Aborting exposes
 * a per-thread flag read from aborting_context.
 */
using System;

namespace Helpers
{
    interface IAborting
    {
        bool aborting { get; }
    }
    [System.Diagnostics.DebuggerStepThrough]
    public static class LazyValue
    {
        public static LazyValue<T> Create<T>(Func<T> F)
        {
            return new LazyValue<T>(F);
        }

        public static LazyValue<T> Create<T>(Func<T> F, LazyValueOptions options)
        {
            return new LazyValue<T>(F, options);
        }

        /// <summary>
        /// ThreadStatic gives each thread its own value, null until that thread assigns it, so
        /// Aborting throws InvalidOperationException on any thread where no context is set.
        /// </summary>
        [ThreadStatic]
        internal static IAborting aborting_context;

        public static bool Aborting
        {
            get {
                if (aborting_context == null)
                    throw new InvalidOperationException("Допускается вызов только из инициализатора LazyValue<T>");
                else
                    return aborting_context.aborting;
            }
        }
    }
}
