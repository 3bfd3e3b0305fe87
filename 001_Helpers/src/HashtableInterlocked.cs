using System.Collections;
using System.Collections.Generic;

namespace Helpers
{
    /// <summary>
    /// Обобщённый Hashtable, методы которого заключены в блокировки (lock-и). Таким образом, доступ к объекту возможен из разных потоков в любое время.
    /// Стоит учитывать, что выполняемые операции при работе с объектом равносильны последовательному выполнению операций Hashtable. Потоки могут ожидать друг друга при работе с этой коллекцией.
    /// </summary> 
    public class HashtableInterlocked<K, V> : Hashtable<K, V>
    {
        /// <summary>
        /// Locks on the base Hashtable's SyncRoot, so external code locking SyncRoot excludes these
        /// members too.
        /// </summary>
        object L { get { return SyncRoot; } }
        #region synchronized members
        /// <summary>
        /// Вызывает метод Hashtable[key].
        /// Эквивалентно:
        /// <code>lock (SyncRoot) Hashtable[key]</code> 
        /// </summary>
        public override V this[K key]
        {
            // Only the indexer and Remove are locked; other inherited members are not, and
            // read-then-write sequences are not atomic.
            get { lock (L) return base[key]; }
            set { lock (L) base[key] = value; }
        }
        /// <summary>
        /// Вызывает метод Hashtable.Remove(key). 
        /// Эквивалентно: 
        /// <code>lock (SyncRoot) Hashtable.Remove(key)</code>
        /// </summary>              
        public override void Remove(K key)
        {
            // Removing an absent key does nothing.
            lock (L)
                base.Remove(key);
        }
        #endregion
    }
}
