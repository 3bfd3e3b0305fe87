/*
 * Mutable box for one value that announces each assignment through PropertyChanged and can be
 * created implicitly from a bare T.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Helpers
{
    public class ValueHolder<T> : INotifyPropertyChanged
    {
        T _value = default(T);
        public T Value
        {
            // Synchronized locks on the holder instance, so get and set exclude each other, and
            // the event is raised while that lock is still held.
            [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.Synchronized)]
            get
            {
                return _value;
            }
            [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.Synchronized)]
            set
            {
                _value = value;
                // Raised on every set, even when the new value equals the old one.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public ValueHolder()
        {
        }

        public ValueHolder(T value)
        {
            _value = value;
        }

        public static implicit operator ValueHolder<T>(T value)
        {
            return new ValueHolder<T>(value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            return _value?.ToString();
        }

        /// <summary>
        /// The hash follows the current value, and is 0 for null, so it changes whenever Value is
        /// set.
        /// </summary>
        public override int GetHashCode()
        {
            return _value?.GetHashCode() ?? 0;
        }
    }
}
