/*
 * Copies the mapped property values of a LINQ to SQL entity into a new instance using reflection.
 * DF turns a type into a data record that splits its properties into the primary key, the other
 * mapped columns and the association properties. The public Clone and CloneAll overloads look up
 * that record for T and pass it to the private Clone, which does the copying. The copy is shallow:
 * each property of the new object receives the same value the source holds.
 */
using System;
using System.Linq;
using System.Data.Linq.Mapping;
using System.Reflection;
using System.Data.Linq;
using Helpers.Attr;

namespace Helpers.Data.Linq
{
   public static class CloneColumns
    {
        /// <summary>
        /// Only instance properties, public or not, that have both a getter and a setter are
        /// considered. The key is the first property whose ColumnAttribute has IsPrimaryKey set, or
        /// null if there is none. Columns holds every other property with a ColumnAttribute.
        /// Associations holds every property with an AssociationAttribute, whether or not it also
        /// has a ColumnAttribute.
        /// </summary>
        private static readonly Func<Type, data> DF = CachingFunc.Create((Type T) =>
        {
            var columns = (from p in T.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                           where p.CanRead && p.CanWrite
                           select new { property = p, columnAttribute = p.GetAttribute<ColumnAttribute>() }).ToList();

            return new data()
            {
                PrimaryKeyColumn = columns.Where(k => k.columnAttribute != null && k.columnAttribute.IsPrimaryKey).Select(k => k.property).FirstOrDefault(),

                Columns = (from p in columns
                           let ca = p.columnAttribute
                           where ca != null && !ca.IsPrimaryKey
                           select p.property).ToArray(),
                Associations = (from p in columns
                                where p.property.GetAttribute<AssociationAttribute>() != null
                                select p.property).ToArray()
            };
        });

        private class data
        {
            public PropertyInfo PrimaryKeyColumn;
            public PropertyInfo[] Columns, Associations;
        }
        /// <summary>
        /// Builds the copy with T's parameterless constructor and then assigns the non-key columns.
        /// The key is assigned only when requested and when a key property exists. Associations are
        /// copied only for CopyAssociations; any other behavior leaves them at whatever the
        /// constructor set.
        /// </summary>
        static T Clone<T>(T obj, data P, CloneBehavior cb, bool copyPrimaryKeyValue) where T : new()
        {
            T neo = new T();

            foreach (var q in P.Columns)
            {
                var v = q.GetValue(obj, null);
                q.SetValue(neo, v, null);
            }

            if (copyPrimaryKeyValue)
            {
                var pkc = P.PrimaryKeyColumn;
                if (pkc != null)
                {
                    var v = pkc.GetValue(obj, null);
                    pkc.SetValue(neo, v, null);
                }
            }

            switch (cb)
            {
                case CloneBehavior.CopyAssociations:
                    foreach (var a in P.Associations)
                    {
                        var v = a.GetValue(obj, null);
                        a.SetValue(neo, v, null);
                    }
                    break;
            }
            return neo;
        }
        /// <summary>
        /// Always copies the primary key value, so the clone keeps the source's identity.
        /// </summary>
        public static T Clone<T>(T obj, CloneBehavior behavior) where T : new()
        {
            return Clone(obj, behavior, true);
        }
        public static T Clone<T>(T obj, CloneBehavior cloneBehavior, bool copyPrimaryKeyValue) where T : new()
        {
            var P = DF(typeof(T));
            return Clone(obj, P, cloneBehavior, copyPrimaryKeyValue);
        }

        /// <summary>
        /// The property layout is looked up once, but cloning is deferred: each enumeration of the
        /// result creates new clones, and each one copies the primary key.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> CloneAll<T>(System.Collections.Generic.IEnumerable<T> src, CloneBehavior behavior) where T : new()
        {
            var P = DF(typeof(T));
            return from i in src
                   select Clone(i, P, behavior, true);
        }
        /// <summary>
        /// Associations are skipped by default.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> CloneAll<T>(System.Collections.Generic.IEnumerable<T> src) where T : new()
        {
            return CloneAll(src, CloneBehavior.SkipAssociations);
        }
    }
}
