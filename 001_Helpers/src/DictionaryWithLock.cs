/*
 * Dictionary that carries its own lock object for callers to synchronize on.
 */
using System.Collections.Generic;

namespace Helpers
{
    public class DictionaryWithLock<K, V> : Dictionary<K, V>
    {
        private readonly object _lock = new object();
        public object Lock
        { get { return _lock; } }
    }
}
