/*
 * Builds CREATE INDEX statements for the foreign-key columns in a DataContext's mapping, and
 * AutoCreateIndexes executes them against the database.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Data.Linq.Mapping;





namespace Helpers.Data.Linq
{
    public static class SQLGenerator
    {
        public static IEnumerable<string> GenerateIndexesSQL(this DataContext context)
        {
            // Keeps the associations whose own key is not a primary key but points at one, which
            // means the side that holds the foreign key.
            var p = from t in context.Mapping.GetTables()
                    from a in t.RowType.Associations
                    where !a.ThisKeyIsPrimaryKey && a.OtherKeyIsPrimaryKey
                    select a;

            var ops = p.ToArray();

            // The number in each name is the association's position in the whole list, so names
            // stay distinct across tables. For example, if entry 2 is on table Orders with key
            // CustomerID, the result is CREATE INDEX IDX_Orders_2 ON [Orders]([CustomerID]).
            return from ai in ops.Select((ass, idx) => new { ass, idx })
                   let a = ai.ass
                   let idx = ai.idx
                   let @base = (from item in a.ThisKey
                                select "[{0}]".FormatWith(item.MappedName)).Join(",")
                   let baseTable = a.ThisKey[0].DeclaringType.Table.TableName
                   select "CREATE INDEX IDX_{1}_{0} ON [{1}]({2})".FormatWith(idx, baseTable, @base);
        }
       
        public static void AutoCreateIndexes(this DataContext context)
        {
            foreach (var s in context.GenerateIndexesSQL())
                context.ExecuteCommand(s);
        }
    }
}
