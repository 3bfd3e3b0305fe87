/*
 * Builds a snapshot of a LINQ to SQL mapping: each mapped table with the names of its persistent
 * members. The snapshot can be turned into XML, or written as binary XML and hashed with MD5, so
 * two mappings can be compared through one string.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using Helpers.Xml;
using System.IO;

namespace Helpers.DatabaseSchema
{
    public struct DatabaseSchema
    {
        public Table[] Tables;

        public static DatabaseSchema FromDataContext(DataContext db)
        {
            // Tables are sorted by row type name, not table name, and columns by member name, so
            // the same mapping always gives the same order and therefore the same XML and hash.
            var tables =
                from t in db.Mapping.GetTables()
                orderby t.RowType.Name
                select new Table
                {
                    TableName = t.TableName,
                    Columns = columnsOf(t.RowType),
                };

            return new DatabaseSchema
            {
                Tables = tables.ToArray()
            };
        }

        public static string DataContextToXml(DataContext db)
        {
            return XmlExtentionMethods.ToXml(FromDataContext(db));
        }

        private static Column[] columnsOf(MetaType metaType)
        {
            return (from m in metaType.DataMembers
                    where m.IsPersistent
                    orderby m.Name
                    select new Column
                    {
                        Name = m.Name,
                    }).ToArray();
        }

        public string GetMD5Hash()
        {
            using (var memoryStream = new MemoryStream())
            {
                var binaryWriter = XmlDictionaryWriter.CreateBinaryWriter(memoryStream);
                this.ToXml(binaryWriter);
                // Flush is needed before ToArray, or bytes still buffered in the writer would be
                // missing from the hashed input.
                binaryWriter.Flush();
                var bytes = memoryStream.ToArray();

                var cryptoMd5 = MD5.Create();
                cryptoMd5.TransformFinalBlock(bytes, 0, bytes.Length);
                // The 16-byte hash becomes 32 uppercase hex digits once the dashes that
                // BitConverter puts between bytes are removed.
                return BitConverter.ToString(cryptoMd5.Hash).Replace("-", "");
            }
        }
    }
}
