/*
 * Serializes objects to and from the binary XML encoding of DataContractSerializer. Each
 * serializer is built per type through CachingFunc and is also handed to the Deflate helpers
 * through dcs<T>. Serializers preserve object references, so shared references and cycles
 * round-trip, and they set no item count limit. Reading applies Consts.quotas.
 */
using System;
using System.IO;

using System.Xml;
using System.Runtime.Serialization;

using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Helpers
{
    public static class BinaryDataContractSerializer
    {
        private static readonly Func<Type, DataContractSerializer> _dcs = CachingFunc.Create((Type t) => new DataContractSerializer(t, (IEnumerable<Type>) null, int.MaxValue,
            false, true, (IDataContractSurrogate) null), true);

        internal static DataContractSerializer dcs<T>()
        {
			return _dcs(typeof(T));
        }

		public static byte[] Serialize(object obj, Type type)
		{
			using (var ms = new MemoryStream())
			{
				XmlDictionaryWriter bwr = XmlDictionaryWriter.CreateBinaryWriter(ms);

				_dcs(type).WriteObject(bwr, obj);

				// Closing the writer flushes the binary XML into ms before ToArray copies it;
				// ToArray still works after the memory stream is closed.
				bwr.Close();

				return ms.ToArray();
			}
		}

        public static byte[] Serialize<T>(T obj)
        {
            using(var ms = new MemoryStream())
            {
                XmlDictionaryWriter bwr = XmlDictionaryWriter.CreateBinaryWriter(ms);

                dcs<T>().WriteObject(bwr, obj);

                bwr.Close();

                return ms.ToArray();
            }
        }

        public static T Unserialize<T>(System.IO.Stream stm)
        {
            XmlDictionaryReader  rdr = XmlDictionaryReader.CreateBinaryReader(stm, Consts.quotas);

            return (T)dcs<T>().ReadObject(rdr);
        }

        public static T Unserialize<T>(byte[] data)
        {
            using (var ms = new MemoryStream(data))
                return Unserialize<T>(ms);                
        }
    }
}
