/*
 * Wraps a one-argument function so each argument's result is computed once and afterwards served
 * from a dictionary. Every overload funnels into the three-argument Create; the extension methods
 * and shorter overloads only fill in a new Dictionary or interlocked = true. The cache lives
 * inside the returned delegate for as long as that delegate is kept.
 */
using System;
using System.Collections.Generic;

namespace Helpers
{
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerStepThrough]
    public static class CachingFunc
    {
        public static Func<TParam1, TResult> CreateCachingFunc<TParam1, TResult>(this Func<TParam1, TResult> func)
        {
            return CachingFunc.Create(func);
        }
        public static Func<TParam1, TResult> CreateCachingFunc<TParam1, TResult>(this Func<TParam1, TResult> func, bool interlocked)
        {
            return CachingFunc.Create(func, interlocked);
        }
        public static Func<TParam1, TResult> CreateCachingFunc<TParam1, TResult>(this Func<TParam1, TResult> func, IDictionary<TParam1, TResult> cacheInstance)
        {
            return CachingFunc.Create(func, cacheInstance);
        }

        public static Func<TParam1, TResult> Create<TParam1, TResult>(Func<TParam1, TResult> func)
        {
            return Create(func, new Dictionary<TParam1, TResult>());
        }

        public static Func<TParam1, TResult> Create<TParam1, TResult>(Func<TParam1, TResult> func, IDictionary<TParam1, TResult> cacheInstance)
        {
            return Create(func, cacheInstance, true);
        }

        public static Func<TParam1, TResult> Create<TParam1, TResult>(Func<TParam1, TResult> func, IDictionary<TParam1, TResult> cacheInstance, bool interlocked)
        {
            // One monitor per wrapper: two wrappers built over the same cacheInstance lock on
            // different objects.
            var monitor = new object();

            Func<TParam1, TResult> ret = (TParam1 p1) =>
            {
                TResult res;
                if (cacheInstance.TryGetValue(p1, out res))
                    return res;
                // If func throws, nothing is added, so the next call with that argument computes
                // again.
                res = func(p1);
                cacheInstance.Add(p1, res);
                return res;
            };

            if (!interlocked) return ret;

            return (TParam1 p) =>
            {
                // func runs inside the lock, so a slow miss holds up every caller; the lock also
                // keeps two concurrent misses for one key from both reaching Add, which throws on
                // a duplicate key.
                lock (monitor)
                    return ret(p);
            };
        }

        public static Func<TParam1, TResult> Create<TParam1, TResult>(Func<TParam1, TResult> func, bool interlocked)
        {
            return Create(func, new Dictionary<TParam1, TResult>(), interlocked);
        }
    }

}
