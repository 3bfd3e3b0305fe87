/*
 * A dictionary whose indexer fills in missing entries on demand. A read of an absent key calls
 * OnNeedValue, which by default calls Getter, and stores the result in the inner dictionary. Every
 * other member forwards directly to that inner dictionary and never loads anything.
 */
using System;
using System.Collections.Generic;

namespace Helpers.Data.Linq
{
    class LazyDictionary<Tkey,Tvalue>:IDictionary<Tkey,Tvalue>
    {
        readonly IDictionary<Tkey, Tvalue> d = new Dictionary<Tkey, Tvalue>();
        /// <summary>
        /// Must be set before the indexer reads a missing key, because a null delegate makes
        /// OnNeedValue throw NullReferenceException.
        /// </summary>
        public Func<Tkey, Tvalue> Getter { get; set; }

        /// <summary>
        /// Override this to produce missing values without Getter.
        /// </summary>
        protected virtual Tvalue OnNeedValue(Tkey key)
        {
            return Getter(key);
        }
        #region IDictionary<Tkey,Tvalue> Members

        public void Add(Tkey key, Tvalue value)
        {
            d.Add(key, value);
        }

        public bool ContainsKey(Tkey key)
        {
            return d.ContainsKey(key);
        }

        public ICollection<Tkey> Keys
        {
            get { return d.Keys; }
        }

        public bool Remove(Tkey key)
        {
            return d.Remove(key);
        }

        /// <summary>
        /// Unlike the indexer, this and ContainsKey report only entries that are already stored and
        /// never produce a value.
        /// </summary>
        public bool TryGetValue(Tkey key, out Tvalue value)
        {
            return d.TryGetValue(key, out value);

        }

        public ICollection<Tvalue> Values
        {
            get { return d.Values; }
        }

        /// <summary>
        /// The first read of key k calls OnNeedValue(k) once and stores the result, so later reads
        /// return that stored value. If OnNeedValue throws, nothing is stored. If it adds k itself,
        /// the Add below throws because the key already exists.
        /// </summary>
        public Tvalue this[Tkey key]
        {
            get
            {
                Tvalue value;
                if (d.TryGetValue(key, out value))
                    return value;

                value = OnNeedValue(key);
                d.Add(key, value);
                return value;
            }
            // Adds or overwrites without calling OnNeedValue.
            set
            {
                d[key] = value;

            }
            
        }
        #endregion

        #region ICollection<KeyValuePair<Tkey,Tvalue>> Members

        public void Add(KeyValuePair<Tkey, Tvalue> item)
        {
            d.Add(item);
        }

        public void Clear()
        {
            d.Clear();
        }

        public bool Contains(KeyValuePair<Tkey, Tvalue> item)
        {
            return d.Contains(item);
        }

        public void CopyTo(KeyValuePair<Tkey, Tvalue>[] array, int arrayIndex)
        {
            d.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return d.Count; }
        }

        public bool IsReadOnly
        {
            get { return d.IsReadOnly; }
        }

        public bool Remove(KeyValuePair<Tkey, Tvalue> item)
        {
            return d.Remove(item);
        }

        #endregion

        #region IEnumerable<KeyValuePair<Tkey,Tvalue>> Members

        public IEnumerator<KeyValuePair<Tkey, Tvalue>> GetEnumerator()
        {
            return d.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return d.GetEnumerator();
        }

        #endregion

    }
}
