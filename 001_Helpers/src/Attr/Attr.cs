/*
 * Extension helpers that read custom attributes from reflection members through System.Attribute
 * and return them typed as the requested attribute.
 */
using System;
using System.Reflection;

namespace Helpers.Attr
{
    [System.Diagnostics.DebuggerStepThrough]
    public static class Attr
    {
        public static T GetAttribute<T>(this MemberInfo I) where T : Attribute
        {
            // GetCustomAttribute returns null when the attribute is absent and throws
            // AmbiguousMatchException when more than one is applied; the result then goes through
            // toType.
            return Attribute.GetCustomAttribute(I, typeof(T)).toType<T>();
        }


        public static bool IsDefined<T>(this MemberInfo I) where T : Attribute
        {
            return Attribute.IsDefined(I, typeof(T));
        }

        public static T[] GetAttributes<T>(this MemberInfo I) where T : Attribute
        {
            var ret = Attribute.GetCustomAttributes(I, typeof(T));
            return Array.ConvertAll(ret, a => (T)a);
        }

        public static T[] GetAttributes<T>(this MemberInfo I, bool inherit) where T : Attribute
        {
            Attribute[] ret = Attribute.GetCustomAttributes(I, typeof(T), inherit);
            return Array.ConvertAll(ret, a => (T)a);
        }

        /// <summary>
        /// Reads T1 from the type T2 itself, so the member is named by a type argument instead of a
        /// MemberInfo.
        /// </summary>
        public static T1 GetAttribute<T1, T2>() where T1 : Attribute
        {
            return typeof(T2).GetAttribute<T1>();
        }
    }

}
