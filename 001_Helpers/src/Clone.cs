/*
 * Makes shallow copies by calling the protected Object.MemberwiseClone through a delegate compiled
 * once from an expression tree, because the method cannot be called directly from outside the
 * object. Fields are copied as they are, so referenced objects end up shared; a value type is
 * boxed, copied, then unboxed.
 */
using System;
using System.Reflection;

using System.Linq.Expressions;

namespace Helpers
{
    public static class Clone
    {
        private static readonly Func<object, object> _memberwiseClone = create_memberwiseclone_func();

        private static Func<object, object> create_memberwiseclone_func()
        {
            var mi = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            var p1 = Expression.Parameter(typeof(object),                                "p1");
            var mc = Expression.Call(p1, mi);
            var le = Expression.Lambda<Func<object, object>>(mc, p1);
            return le.Compile();
        }

        public static T Instance<T>(T instance)
        {
            return CloneInstance(instance);
        }

        public static T CloneInstance<T>(T instance)
        {
            return (T)_memberwiseClone(instance);
        }
    }
}
