using System;
using Helpers.Debug;

namespace Helpers
{
    /// <summary>
    /// Используется при ленивой загрузке значений типа T.
    /// </summary>
    public struct CachedValue<T>
    {
        /// <summary>
        /// Возвращает <see langword="true"/>, если <see cref="CachedValue{T}.Value"/> Уже загружено и можно обратиться к его значению.
        /// </summary>
        public bool IsCached { get; set; }

        /// <summary>
        /// Возвращает значение
        /// </summary>
        public T Value { get; private set; }
        /// <summary>
        /// Converting from a value always marks it cached, even for null or default.
        /// </summary>
        public static implicit operator CachedValue<T>(T v) { return new CachedValue<T> { IsCached = true, Value = v }; }
        /// <summary>
        /// Converting back does not check IsCached; an uncached instance yields default(T).
        /// </summary>
        public static implicit operator T(CachedValue<T> v) { return v.Value; }

        public override string ToString()
        {
            // Throws NullReferenceException when cached with a null reference.
            return IsCached ? Value.ToString() : "(not cached)";
        }
    }
    public static class AutoCachedValue
    {
        public static AutoCachedValue<T> Create<T>(Func<T> F)
        {
            return new AutoCachedValue<T>(F);
        }
    }

    /// <summary>
    /// Используется когда вычисление значения выполняется отложенно. Когда значение запрошено - оно будет вычислено функцией <see cref="AutoCachedValue{T}.GetValueFunc"/>, помечено как кэшированное, возвращено, и до тех пор, пока значение в кэше не будет сброшено методом <see cref="AutoCachedValue{T}.Invalidate"/> - при вызове будет возвращено уже кэшированное значение.
    /// </summary>
    public class AutoCachedValue<T>
    {
        private T _value;
        object L = new object();

        /// <summary>
        /// Создаёт экземпляр класса с незаданной функцией получения значения. <see cref="AutoCachedValue{T}.GetValueFunc"/>
        /// </summary>
        public AutoCachedValue() { }

        /// <summary>
        /// Создаёт экземпляр класса с заданной функцией получения значения. <see cref="AutoCachedValue{T}.GetValueFunc"/>
        /// </summary>
        /// <param name="GetValueFunc"></param>
        public AutoCachedValue(Func<T> GetValueFunc)
        {
            this.GetValueFunc = GetValueFunc;
        }

        /// <summary>
        /// Используется для вычисления значения, которое нужно вернуть
        /// </summary>
        public Func<T> GetValueFunc { get; set; }

        /// <summary>
        /// Возвращает <see langword="true"/>, если значение кэшировано. Если после этого запросить <see cref="AutoCachedValue{T}.Value"/>, будет возвращено кэшированное значение.
        /// </summary>
        public bool IsCached { get; private set; }

        /// <summary>
        /// Сбрасывает кэшированное значение. При следующем запросе <see cref="AutoCachedValue{T}.Value"/> будет снова вычислено <see cref="AutoCachedValue{T}.GetValueFunc"/>
        /// </summary>
        public void Invalidate()
        {
            // _value keeps the old object until the next read replaces it.
            lock (L)
                IsCached = false;
        }
        public T Value
        {
            get
            {
                // The lock makes concurrent first reads call GetValueFunc only once; it runs while
                // holding the lock.
                lock (L)
                {
                    if (IsCached)
                        return _value;
                    // If GetValueFunc throws, IsCached stays false and the next read retries; a
                    // null GetValueFunc throws here.
                    _value = GetValueFunc();
                    IsCached = true;
                    return _value;
                }
            }
        }
        public static implicit operator AutoCachedValue<T>(Func<T> F)
        {
            return new AutoCachedValue<T>(F);
        }
    }
}
