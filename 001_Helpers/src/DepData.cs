/*
 * Reads a property's notification attributes. Name defaults to the property name unless
 * DepNameAttribute gives one. Deps is empty and Everything is false when
 * NotifyOnPropertyChangedAttribute is absent.
 */
using System.Reflection;
using Helpers.Attr;

namespace Helpers
{
    class DepData
    {
        readonly NotifyOnPropertyChangedAttribute da;
        readonly DepNameAttribute dna;
        readonly PropertyInfo pi;

        public string Name { get { if (dna == null) return pi.Name; return dna.Name; } }
        public string[] Deps { get { if (da == null) return new string[0]; return da.Names; } }
        
        public bool Everything {get { return da != null && da.Everything; }}


        public DepData(PropertyInfo pi)
        {
            this.pi = pi;
            da = pi.GetAttribute<NotifyOnPropertyChangedAttribute>();
            dna = pi.GetAttribute<DepNameAttribute>();
        }
    }
}
