/*
 * Loads a value on first use through the given getter, once and under a lock, and keeps it until
 * Reset. Loading can also start at construction on a thread-pool thread, optionally at
 * below-normal priority, or later through MaterializeAsync. AbortGettingValue makes loads that
 * have not yet begun throw OperationCanceledException.
 */
using System;
using System.Threading;

namespace Helpers
{
    public class LazyValue<T> : IAborting
    {
        T _value;
        bool _aborting;
        readonly object lock_get_value = new object(), lock_aborting = new object();
        readonly Func<T> Getter;

        LazyValue() { }
        public LazyValue(Func<T> getter) : this(getter, LazyValueOptions.None) { }
        public LazyValue(Func<T> getter, LazyValueOptions begin_get_value_now)
        {
            Getter = getter;
            // With BeginGetValueAsync the load starts at once on the thread pool; its errors are
            // swallowed, so after a failure the next Value call runs Getter again.
            if (begin_get_value_now.IsFlagSet(LazyValueOptions.BeginGetValueAsync))
                if (begin_get_value_now.IsFlagSet(LazyValueOptions.LowPriority))
                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // Thread pool threads are reused, so the priority goes back to normal
                        // after this work item.
                        System.Threading.Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                        try
                        {
                            Materialize();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Normal;
                        }
                    });
                else
                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            Materialize();
                        }
                        catch
                        {
                        }
                    });
        }

        /// <summary>
        /// Returns default(T) without running Getter while nothing is loaded.
        /// </summary>
        public T InstantValue { get { return HasValue ? Value : default(T); } }
        public bool HasValue { get; set; }
        public T Value
        {
            get
            {
                // The unlocked check keeps reads after loading cheap; the second check inside the
                // lock covers a thread that finished loading while this one waited.
                if (HasValue)
                    return _value;
                lock (lock_get_value)
                {
                    if (HasValue)
                        return _value;
                    // Nothing in this class clears the abort flag, so after AbortGettingValue
                    // every load of a value not yet cached throws.
                    lock (lock_aborting)
                        if (_aborting)
                            throw new OperationCanceledException();
                        else
                            _aborting = false;
                    // aborting_context points at this instance only while Getter runs; the finally
                    // resets it even when Getter throws, which also leaves HasValue false.
                    LazyValue.aborting_context = this;
                    try
                    {
                        _value = Getter();
                        HasValue = true;
                        return _value;
                    }
                    finally { LazyValue.aborting_context = null; }
                }
            }
        }
        public static implicit operator T(LazyValue<T> lv) { return lv.Value; }
        /// <summary>
        /// Принудительно подгружает значение.
        /// </summary>
        /// <returns></returns>
        public T Materialize() { return Value; }
        public IAsyncResult MaterializeAsync(Action<T> cb)
        {
            Action act = () =>
            {
                try
                {
                    var V = Materialize();
                    Event.InvokeIfNotNull(cb, V);
                }
                catch { }
            };
            // The work runs through the delegate's BeginInvoke; exceptions from loading or from cb
            // are swallowed, and the parameterless overload passes a null cb.
            return act.BeginInvoke(null, null);
        }
        public IAsyncResult MaterializeAsync()
        {
            return MaterializeAsync(null);
        }

        /// <summary>
        /// Does not stop a Getter that is already running; it only affects the check made when a
        /// load begins.
        /// </summary>
        public void AbortGettingValue()
        {
            lock (lock_aborting)
                _aborting = true;
        }

        bool IAborting.aborting { get { return _aborting; } }

        public static implicit operator LazyValue<T>(Func<T> F)
        {
            return new LazyValue<T>(F);
        }

        /// <summary>
        /// Clears only HasValue: the old value stays in _value, the next Value call runs Getter
        /// again, and InstantValue returns default meanwhile.
        /// </summary>
        public void Reset() { HasValue = false; }
    }
}
