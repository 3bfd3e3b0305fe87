/*
 * CompressedObject<T> keeps a value as a serialized, compressed byte array that travels as a
 * message body, with the compression and serializer kinds sent as headers. Setting Value encodes
 * at once, and every read of Value decodes a fresh copy. CompressedStreamOfObjects<T> packs an
 * array into one Deflate-compressed binary XML stream and yields the items back lazily. Both use
 * the per-T serializer held in CompressedObject<T>.dcs, and all binary reading here is bounded by
 * Consts.quotas.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.IO.Compression;

using System.ServiceModel;
using System.Runtime.Serialization;
using SharpCompress.Compressors.LZMA;

namespace Helpers
{
    static class Consts
    {
        public const int maxObjects = int.MaxValue;
        
        /// <summary>
        /// Limits for the binary readers: input with more than 1000 nesting levels, an array over
        /// 1000000 items or a string over 1000000 characters fails to read.
        /// </summary>
        public static readonly XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas
        {
            MaxArrayLength = 1000000,
            MaxBytesPerRead = int.MaxValue,
            MaxDepth = 1000,
            MaxNameTableCharCount = 1000,
            MaxStringContentLength = 1000000
        };
    }

    [MessageContract]
    public struct CompressedObject<T> : ICompressionParameters
    {
        /// <summary>
        /// Holds the serializer from create_serializer, shared by every CompressedObject&lt;T&gt;
        /// and CompressedStreamOfObjects&lt;T&gt; of the same T.
        /// </summary>
        internal static readonly LazyValue<DataContractSerializer> dcs = new LazyValue<DataContractSerializer>(create_serializer);
        
        /// <summary>
        /// The two kinds are set before Value because the Value setter reads them to pick the
        /// compression and encoding.
        /// </summary>
        internal CompressedObject(CompressionType ct, SerializerType st, T value)
            : this()
        {
            CompressionType = ct;
            SerializerType = st;

            this.Value = value;
        }

        private static DataContractSerializer create_serializer()
        {
            // Ignores extension data and preserves object references, so cycles and shared
            // references survive; there is no item count limit.
            return new DataContractSerializer(typeof(T), (System.Collections.Generic.IEnumerable<Type>) null, int.MaxValue,
                true, true, (IDataContractSurrogate) null);
        }

        private static Stream CreateCompressionStream(Stream stream, CompressionType compressionType, CompressionMode mode)
        {
            // None returns the same stream, so the serializer reads or writes the raw bytes
            // directly; an unknown kind throws NotSupportedException.
            switch (compressionType)
            {
                case CompressionType.Deflate:
                    return new DeflateStream(stream, mode);
                case CompressionType.LZMA:
                    return create_lzma(stream, mode);
                case CompressionType.None:
                    return stream;
                case CompressionType.Gzip:
                    return new GZipStream(stream, mode);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The encoder's 5-byte properties are stored ahead of the data and read back first; the
        /// data ends with an end marker, written when the returned stream is closed.
        /// </summary>
        private static Stream create_lzma(Stream stream, CompressionMode mode)
        {
            if (mode == CompressionMode.Compress)
            {
                var lzma = new LzmaStream(new LzmaEncoderProperties(true), false, stream);
                stream.Write(lzma.Properties, 0, lzma.Properties.Length);
                return lzma;
            }
            var properties = new byte[5];
            if (stream.Read(properties, 0, properties.Length) != properties.Length)
                throw new EndOfStreamException();
            return new LzmaStream(properties, stream);
        }

        private static T deserialize(Stream stm, SerializerType st)
        {
            switch (st)
            {
                case SerializerType.Xml:
                    // Xml reads text XML straight from the stream; Binary wraps the stream in a
                    // binary XML reader bounded by Consts.quotas.
                    return (T)dcs.Value.ReadObject(stm);
                case SerializerType.Binary:
                    {
                        var bin_stm = XmlDictionaryReader.CreateBinaryReader(stm, Consts.quotas);

                        return (T)dcs.Value.ReadObject(bin_stm);
                    }
                default:
                    throw new NotSupportedException();
            }
        }

        private static void serialize(Stream stm, SerializerType st, T value)
        {
            // Both branches close the stream, directly or through the writer, which flushes the
            // last compressed block into the memory stream before the setter copies it.
            switch (st)
            {
                case SerializerType.Xml:
                    dcs.Value.WriteObject(stm, value);
                    stm.Close();
                    return;
                case SerializerType.Binary:
                    var bin_writer = XmlDictionaryWriter.CreateBinaryWriter(stm);
                    dcs.Value.WriteObject(bin_writer, value);
                    bin_writer.Close();
                    return;
                default:
                    throw new NotSupportedException();
            }
        }

        [MessageHeader]
        public CompressionType CompressionType { get; private set; }

        [MessageHeader]
        public SerializerType SerializerType { get; private set; }

        [MessageBodyMember]
        private byte[] SerializedValue;

        public T Value
        {
            get {
                // A default(CompressedObject<T>) has no bytes and reads as default(T) instead of
                // failing.
                if (SerializedValue == null)
                    return default(T);
                               
                // читаем
                using (var mem = new MemoryStream(SerializedValue))
                {
                    // Each read decompresses and deserializes again and returns a new object, so
                    // changes made to it are not kept unless it is assigned back.
                    var compressed = CreateCompressionStream(mem, CompressionType, CompressionMode.Decompress);

                    return deserialize(compressed, SerializerType);
                }
            }
            set {
                using (var mem = new MemoryStream())
                {
                    var compressed = CreateCompressionStream(mem, CompressionType, CompressionMode.Compress);

                    serialize(compressed, SerializerType, value);

                    SerializedValue = mem.ToArray();
                }
            }
        }

        private void dump(string path)
        {
            var fn = Guid.NewGuid().ToString() + "." + CompressionType.ToString();

            using (var fstm = new FileStream(Path.Combine(path, fn), FileMode.Create))
                fstm.Write(SerializedValue, 0, SerializedValue.Length);
        }

        public static implicit operator T(CompressedObject<T> @this)
        {
            return @this.Value;
        }

        /// <summary>
        /// Converting from T goes through From, so it uses Deflate compression with binary XML.
        /// </summary>
        public static implicit operator CompressedObject<T>(T obj)
        {
            return CompressedObject.From(obj);
        }

        public override string ToString()
        {
            return Value?.ToString();
        }

        public byte[] Raw
        {
            // Exposes the stored array itself, not a copy; it is null when nothing was ever
            // assigned.
            get { return SerializedValue; }
        }
    }

    /// <summary>
    /// Carries one value as a message header rather than in the body; the conversions let it stand
    /// in wherever T is expected.
    /// </summary>
    [MessageContract]
    public struct GenericMessage<T>
    {
        [MessageHeaderAttribute]
        public T Value { get; set; }

        public static implicit operator GenericMessage<T>(T t)
        {
            return new GenericMessage<T> { Value = t };
        }

        public static implicit operator T(GenericMessage<T> v)
        {
            return v.Value;
        }
    }

    public static class CompressedStreamOfObjects
    {
        public static CompressedStreamOfObjects<T> Create<T>(T[] data)
        {
            return new CompressedStreamOfObjects<T>(data);
        }
    }

    [MessageContract]
    public class CompressedStreamOfObjects<T>
    {
        static DataContractSerializer dcs { get { return CompressedObject<T>.dcs.Value; } }

        private CompressedStreamOfObjects()
        {
        }

		/// <summary>
		/// Создаёт серилиализованный поток объектов массива data.
		/// </summary>
        public CompressedStreamOfObjects(T[] data)
        {
            var rawms = new MemoryStream();

            // leaveOpen is true: closing the writer closes this Deflate stream and flushes its
            // last block, but rawms stays open for the position read and the rewind below.
            var ms = new DeflateStream(rawms, CompressionMode.Compress, true);

            XmlDictionaryWriter xdr = XmlDictionaryWriter.CreateBinaryWriter(ms);

            // All items go inside one data element, one after another, with no per-item length, so
            // the reader depends on Count to know how many to read.
            xdr.WriteStartElement("data", "http://schemas.microsoft.com/2003/10/Serialization/");

            for(int i=0; i<data.Length; i++)
                dcs.WriteObject(xdr, data[i]);

            xdr.WriteEndElement();
            xdr.Close();

			// After the flush, Position equals the compressed byte count. For example, if Deflate
			// produced 512 bytes, CompressedSize is 512, and the stream is then rewound to 0 so
			// the body is sent from its start.
			CompressedSize = rawms.Position;
                        
            rawms.Position = 0;

            this.stream = rawms;

            // Count is the array length; a null array has already thrown at data.Length above.
            Count = data.Length;
        }

        public CompressedStreamOfObjects(System.Collections.Generic.IEnumerable<T> data)
            : this(data.ToArray())
        { }

        [MessageHeader]
        public long CompressedSize { get; private set; }

        [MessageHeader]
        public int Count { get; private set; }

        [MessageBodyMember]
        Stream stream;

        /// <summary>
        /// Lazy, single pass. It consumes the shared stream from its current position and closes it
        /// when the enumeration ends, so only the first enumeration sees the items.
        /// </summary>
        public System.Collections.Generic.IEnumerable<T> Items
        {
            get
            {
                using (var ds = new DeflateStream(stream, CompressionMode.Decompress))
                using (var xdr = XmlDictionaryReader.CreateBinaryReader(ds, Consts.quotas))
                {
                    xdr.ReadStartElement("data");

                    // Reads exactly Count objects; if the stream holds fewer, ReadObject fails
                    // rather than stopping early.
                    for (int i = 0; i < Count; i++)
                    {
                        yield return (T)dcs.ReadObject(xdr);
                    }
                
                    xdr.ReadEndElement();
                }
            }
        }

		public static implicit operator CompressedStreamOfObjects<T>(T[] array)
		{
			return new CompressedStreamOfObjects<T>(array);
		}
    }

    public static class CompressedObject
    {
        public static CompressedObject<T> From<T>(T uncompressed_object)
        {
            return From(uncompressed_object, CompressionType.Deflate, SerializerType.Binary);
        }

        public static CompressedObject<T> From<T>(T uncompressed_object, CompressionType ct, SerializerType st)
        {
            return new CompressedObject<T>(
                ct,
                st,
                uncompressed_object);
        }

        public static CompressedObject<T> From<T>(T uncompressed_object, ICompressionParameters icp)
        {
            // Copies only the two kinds from icp. Since CompressedObject<T> implements
            // ICompressionParameters, one compressed object can supply the settings for another.
            return From<T>(uncompressed_object, icp.CompressionType, icp.SerializerType);
        }
    }
}
