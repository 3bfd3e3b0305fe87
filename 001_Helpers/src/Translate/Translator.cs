/*
 * Maps a value through parallel arrays. TranslateFrom stores the value and a map of candidates,
 * and To or ToType find the value's index in the map and return the entry at that index in the
 * array given. The given array must have the same length as the map, or ArgumentException is
 * thrown.
 */
using System;
using System.Linq.Expressions;

namespace Helpers.Translate
{
    /// <summary>
    /// перевод значений
    /// </summary>
  public class Translator<T>
  {
    /// <summary>
    /// Orig - оригинальное значение
    /// map - массив перевода
    /// </summary>
    public Translator(T value, params T[] map) {
      this.orig_value = value;
      this.map = map;
    }

    public T To(params T[] new_values) {
      if(new_values.Length != this.map.Length)
        throw new ArgumentException();

      // Array.IndexOf compares with Equals and takes the first match:
      // 2.TranslateFrom(1,2,3).To(10,20,30) gives 20, while a value not in the map returns itself.
      var index = Array.IndexOf(this.map, this.orig_value);
      if(index == -1)
        return this.orig_value;

      return new_values[index];
    }

    public Q To<Q>(Q default_value, params Q[] new_values) {
      return ToType(default_value, new_values);
    }

    public Q ToType<Q>(Q default_value, params Q[] new_values) {
      if(new_values.Length != this.map.Length)
        throw new ArgumentException();

      var index = Array.IndexOf(this.map, this.orig_value);
      // A different result type has no original value to fall back on, so default_value is
      // returned.
      if(index == -1)
        return default_value;

      return new_values[index];
    }

    public T orig_value;

    public T[] map;
  }

  /// <summary>
  /// Вспомогательные методы расширения для поиска соответствий
  /// </summary>
  public static class Translator
  {
    #region Сопоставления

    /// <summary>
    /// Объект для трансляции значений
    /// </summary>
    public static Translator<T> TranslateFrom<T>(this T value, params T[] map) {
      return new Translator<T>(value, map);
    }

    #endregion
  }

}
