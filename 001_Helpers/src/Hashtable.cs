using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Helpers
{
    /// <summary>
    /// Обобщённый Hashtable.
    /// </summary>
    ///<remarks>
    ///Эквивалентно System.Collections.Hashtable сильноструктурированный под K->V.
    ///</remarks> 
    public class Hashtable<K, V> : System.Collections.Hashtable
    {
        /// <summary>Инициализирует новый пустой экземпляр класса Hashtable, таблица хеширования которого использует методы <see cref="System.Collections.Generic.EqualityComparer`1"/> по умолчанию для типа ключа.
        /// </summary>
        public Hashtable()
        {
        }

        /// <summary>Инициализирует новый экземпляр класса Hashtable, элементы которого копируются из указанного объекта <see cref="System.Collections.Generic.IDictionary`2"/> и который использует методы <see cref="System.Collections.Generic.EqualityComparer`1"/> по умолчанию для типа ключа.
        ///</summary>
        ///
        ///<param name="d">Объект <see cref="System.Collections.Generic.IDictionary`2"/>.</param>
        ///<exception cref="T:System.ArgumentNullException">Параметр <paramref name="d"/> имеет значение null.</exception>
        ///<exception cref="T:System.ArgumentException">В словаре <paramref name="d"/> присутствуют дублирующиеся ключи.</exception>
        public Hashtable(Dictionary<K, V> d)
            : base(d)
        {
        }



        /// <summary>
        /// Получает или задает значение, соответствующее заданному ключу.
        /// </summary>
        /// 
        /// <returns>
        /// Значение, соответствующее указанному ключу.
        /// </returns>
        /// <param name="key">Ключ искомого значения. Или <see cref="T:System.Runtime.Serialization.ISerializable"/>, если этот класс пытается перенести ключ.</param>
        /// <exception cref="T:System.ArgumentNullException">Параметр <paramref name="key"/> является null.</exception>
        /// <filterpriority>1</filterpriority>
        public virtual V this[K key]
        {
            get
            {
                // Base Hashtable returns null for a missing key, so a missing key and a stored
                // null both read as default(V).
                object v = base[key];
                return v == null ? default(V) : (V)v;
            }
            // Setting an existing key overwrites it; a null key throws ArgumentNullException.
            set { base[key] = value; }
        }


        ///<summary>
        ///Removes the element with the specified key from the <see cref="Hashtable{K,V}"/>.
        ///If the <see cref="Hashtable{K,V}"/> does not contain an element with 
        ///the specified key, the <see cref="Hashtable{K,V}"/>
        ///remains unchanged. No exception is thrown.
        ///</summary>
        ///
        ///<param name="key">The key of the element to remove.</param>
        ///<exception cref="T:System.ArgumentNullException"><paramref name="key"/> is null.</exception>
        ///<exception cref="T:System.NotSupportedException">The <see cref="Hashtable{K,V}"/> is read-only.-or- The <see cref="Hashtable{K,V}"/> has a fixed size. </exception>
        public virtual void Remove(K key)
        {
            base.Remove(key);
        }
        /// <summary>
        /// Entries are copied; later changes to the Dictionary are not seen.
        /// </summary>
        public static implicit operator Hashtable<K, V>(Dictionary<K, V> D)
        {
            return new Hashtable<K, V>(D);
        }

    }
}
