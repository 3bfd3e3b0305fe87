/*
 * Serializes objects to text XML using a DataContractSerializer per type, built with default
 * settings through CachingFunc. The string form writes to a memory stream, rewinds it and reads it
 * back, returning the whole XML document as text.
 */
using System;
using System.IO;

using System.Runtime.Serialization;

using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;

namespace Helpers.Serialization
{
    public static class DCS
    {
        static readonly Func<Type, DataContractSerializer> dcs_cache = CachingFunc.Create((Type t) => new DataContractSerializer(t), true);

        public static DataContractSerializer GetDataContractSerializer(Type t)
        {
            return dcs_cache(t);
        }
        
        public static DataContractSerializer GetDataContractSerializer<T>()
        {
            return GetDataContractSerializer(typeof(T));
        }
          
        public static void Serialize<T>(Stream stm, T obj)
        {
            GetDataContractSerializer<T>().WriteObject(stm, obj);    
        }

        public static string Serialize<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                Serialize<T>(ms, obj);

                // Without the rewind the reader would start at the end and return an empty string.
                ms.Position = 0;

                return new StreamReader(ms).ReadToEnd();
            }
        }
    }
}
