/*
 * XML-serializable table and column descriptions; both names serialize as a Name attribute, and
 * columns serialize as nested elements.
 */
using System.Xml.Serialization;

namespace Helpers.DatabaseSchema
{
    public struct Table
    {

        [XmlAttribute(AttributeName = "Name")]
        public string TableName;

        public Column[] Columns;

    }

    public struct Column
    {

        [XmlAttribute(AttributeName = "Name")]
        public string Name;

    }

}
