/*
 * Serializes an object to XML as a string, into a stream or through an XmlWriter. It uses an
 * XmlSerializer for the compile-time type T, not the object's runtime type, obtained from
 * getSerializer, which CachingFunc.Create builds around a constructor call. Only the string
 * overload checks for null, and it returns null.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Helpers.Xml {
  [System.Diagnostics.DebuggerStepThrough()]
  public static class XmlExtentionMethods  {
    public static string ToXml<T>(this T o) {
      if(o==null)
        return null;

      var ser = getSerializer(typeof(T));
      using(System.IO.StringWriter sw = new System.IO.StringWriter()) {
        ser.Serialize(sw, o);
        return sw.ToString();
      }
    }

    public static void ToXml<T>(this T o, System.IO.Stream stm) {
      var ser = getSerializer(typeof(T));
      ser.Serialize(stm, o);
    }

    public static void ToXml<T>(this T o, XmlWriter xwr) {
      var ser = getSerializer(typeof(T));
      ser.Serialize(xwr, o);
    }

    static readonly Func<Type, XmlSerializer> getSerializer =
    CachingFunc.Create((Type t) => new XmlSerializer(t));
  }
}
