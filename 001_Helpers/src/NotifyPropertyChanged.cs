/*
 * Raises PropertyChanged on an object from outside it by reading the event's backing field through
 * reflection, and can also raise it for every property that depends on the changed one.
 * Dependencies come from DepData records built from all instance properties and kept in cache per
 * type. getDeps expands the starting name into the full set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Reflection;
using System.Diagnostics;

using System.Collections.Concurrent;

using Helpers.DataBindings;

namespace Helpers
{
    [DebuggerStepThrough]
    public static class NotifyPropertyChanged
	{
		private static readonly ConcurrentDictionary<Type, Dictionary<string, DepData>> cache = new ConcurrentDictionary<Type, Dictionary<string, DepData>>();
		
		private static Dictionary<string, DepData> Get(Type type)
		{
			// Two threads can both miss and build the dictionary; the later assignment replaces
			// the earlier one.
			if (cache.ContainsKey(type))
				return cache[type];
				
			var props = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			
			// Keys are property names, so two properties with the same name, such as one hiding a
			// base property, make ToDictionary throw.
			var rv = (from p in props
					select new DepData(p)).ToDictionary(k => k.Name);
			
			cache[type] = rv;
			
			return rv;
		}
		
		private static List<string> getDeps(object obj, params string[] d0)
		{
			var dd = Get(obj.GetType());
			
			var list = new List<string>();
					
			list.AddRange(d0);
			
			bool changed;
			
			// Repeats passes until one adds nothing. For example, with B depending on A and C
			// depending on B, starting from A: B is added, then C in the same pass or the next,
			// and a final empty pass ends the loop. Properties marked Everything always join. The
			// list only grows, so the loop ends.
			do
			{
				changed = false;
	
				foreach (var kvp in dd)
					if (!list.Contains(kvp.Key))
						if (kvp.Value.Everything || list.Intersect(kvp.Value.Deps).Any())
						{
							list.Add(kvp.Key);
							changed = true;
						}
			}
			while (changed);
			
			return list;
		}
      
		public static void NotifyChanged(this INotifyPropertyChanged obj, string property0)
        {
			NotifyChanged(obj, property0, false);
		}

        public static void NotifyChanged<T, Q>(this T obj, Expression<Func<T, Q>> selector, bool process_dependencies = false) where T : INotifyPropertyChanged
        {
            string p = DataBindings.DataBindings.getName(selector);
            NotifyChanged(obj, p, process_dependencies);
        }

        private static FieldInfo getPropertyChangedField(Type T)
        {
            // Walks from the runtime type up through its base types, because the field behind a
            // field-like event belongs to the class that declares the event.
            for(var i=T; i!=null; i=i.BaseType)
            {
                const BindingFlags bf = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.GetField | BindingFlags.FlattenHierarchy;

                var e = i.GetField("PropertyChanged", bf);

                if (e != null)
                    return e;
            }
            return null;
        }

		public static void NotifyChanged(this INotifyPropertyChanged obj, string property0, bool process_dependencies)
        {
			// A null object is ignored; a missing or differently typed field throws; no
			// subscribers means nothing is raised.
			if (obj == null) return;

            var type = obj.GetType();

            var propField = getPropertyChangedField(type);

			if (propField == null || propField.FieldType != typeof(PropertyChangedEventHandler))
				throw new ApplicationException(
					string.Format("Внутренняя ошибка, PropertyChanged не найден (класс {0})", type.Name));

			var PropertyChanged = (PropertyChangedEventHandler)propField.GetValue(obj);

			if (PropertyChanged == null) return;

			if (!process_dependencies)
			{
				PropertyChanged(obj, new PropertyChangedEventArgs(property0));
				return;
			}

			// Names are raised in list order with the given name first, even when it is not a
			// property of the type.
			var all_deps = getDeps(obj, property0);

			foreach (var dep in all_deps)
			{
				PropertyChanged(obj, new PropertyChangedEventArgs(dep));
            }
        }
    }

	[DebuggerStepThrough]
    public class DepNameAttribute : Attribute
	{
		public string Name { get; private set; }

		public DepNameAttribute(string name)
        {
			Name = name;
        }
    }
	
	[DebuggerStepThrough]
    public class NotifyOnPropertyChangedAttribute : Attribute
    {
		public bool Everything { get; set; }
        
		public string[] Names { get; private set; }

        public NotifyOnPropertyChangedAttribute(params string[] names)
        {
            Names = names;
        }
    }

}
