/*
 * Compression and serializer choices exposed through a parameters interface; Deflate and Xml are
 * the zero defaults.
 */
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.ServiceModel;

namespace Helpers
{
    public interface ICompressionParameters
    {
        CompressionType CompressionType { get; }
        SerializerType SerializerType { get; }
    }
    public enum CompressionType { Deflate, LZMA, None, Gzip };
    public enum SerializerType { Xml, Binary };
}
