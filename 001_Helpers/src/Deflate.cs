/*
 * Deflate-compresses the binary XML form written with the serializer from
 * BinaryDataContractSerializer, and reverses it with the reader limits in Consts.quotas.
 */
using System.IO;
using System.IO.Compression;

using System.Xml;
using System.Runtime.Serialization;

namespace Helpers
{
    public static class Deflate
    {
        static DataContractSerializer dcs<T>()
        {
            return BinaryDataContractSerializer.dcs<T>();
        }

        public static byte[] Serialize<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, obj);
                return ms.ToArray();
            }
        }
		
        private static void Serialize<T>(Stream uncompressed_stm, T data)
        {
            DeflateStream stm = new DeflateStream(uncompressed_stm, CompressionMode.Compress);

            XmlDictionaryWriter bwr = XmlDictionaryWriter.CreateBinaryWriter(stm);

            dcs<T>().WriteObject(bwr, data);

            // Closing the writer also closes the Deflate stream, which writes its final block into
            // the memory stream before Serialize(T) copies it with ToArray.
            bwr.Close();
        }

        private static T Unserialize<T>(Stream compressed_stm)
        {
            DeflateStream stm = new DeflateStream(compressed_stm, CompressionMode.Decompress);

            XmlDictionaryReader rdr = XmlDictionaryReader.CreateBinaryReader(stm, Consts.quotas);

            return (T)dcs<T>().ReadObject(rdr);
        }

        public static T Unserialize<T>(byte[] data)
        {
            using (var ms = new MemoryStream(data))
                return Unserialize<T>(ms);                
        }
    }
}
