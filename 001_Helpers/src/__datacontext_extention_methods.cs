/*
 * Creates SQL indexes for LINQ to SQL entity types. Table and column names are resolved from the
 * DataContext mapping, and then a CREATE INDEX command is run. Columns are given as lambdas that
 * select members of T. Calls without an index name use "idx_" plus a new GUID, so every such call
 * creates a further index.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ComponentModel;

using System.Data.Common;

using System.Collections;
using System.Diagnostics.CodeAnalysis;


namespace Helpers
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class __datacontext_extention_methods
    {
        #region реализация

        public static int CreateUniqueIndex<T>(this DataContext ctx, params Expression<Func<T, object>>[] columns)
        {
            return ctx.create_index<T>("idx_" + System.Guid.NewGuid().ToString(), "UNIQUE", columns);
        }

        public static int CreateIndex<T>(this DataContext ctx, params Expression<Func<T, object>>[] columns)
        {
            return ctx.CreateIndex<T>("idx_" + System.Guid.NewGuid().ToString(), columns);
        }

        public static int CreateIndex<T>(this DataContext ctx, string index_name, params Expression<Func<T, object>>[] columns)
        {
            return ctx.create_index<T>(index_name, null, columns);
        }

        public static int CreateUniqueIndex<T>(this DataContext ctx, string index_name, params Expression<Func<T, object>>[] columns)
        {
            return ctx.create_index<T>(index_name, "UNIQUE", columns);
        }

        /// <summary>
        /// Doubles each closing bracket so the name can sit inside square brackets in SQL Server
        /// syntax; for example, a]b becomes a]]b and is then written as [a]]b]. Null stays null.
        /// </summary>
        private static string quote_name(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        private static int create_index<T>(this DataContext ctx, string index_name, string index_modifier, params Expression<Func<T, object>>[] columns)
        {
            MetaTable table = ctx.Mapping.GetTable(typeof(T));

            string table_name = table.TableName;

            IEnumerable<string> column_names = from c in columns
                                               select "[" + quote_name(table.getColumnName(c)) + "]";

            // {3} is the modifier, and null formats as empty. Example: CREATE UNIQUE INDEX
            // [idx_...] on [dbo].[Orders]([Id],[Date]); each part of a schema-qualified table
            // name is bracketed alone. Columns keep the order they were passed in.
            string sql = string.Format("CREATE {3} INDEX [{0}] on [{1}]({2})", quote_name(index_name), String.Join("].[", table_name.Split('.').Select(quote_name).ToArray()), String.Join(",", column_names.ToArray()), index_modifier);
            
            // Returns the value ExecuteCommand reports; a failing command, such as a duplicate
            // index name or duplicate rows under UNIQUE, surfaces as an exception.
            return ctx.ExecuteCommand(sql);
        }

        private static string getColumnName<T>(this MetaTable Table, Expression<Func<T, object>> C)
        {
            // A reference-type member gives a plain member access as the body. A value-type member
            // such as an int is boxed to object, which wraps the access in a Convert node, so it
            // goes to the UnaryExpression overload. Any other body throws NotImplementedException.
            if (C.Body is MemberExpression)
                return getColumnName(Table, (MemberExpression)C.Body);
            else if (C.Body is UnaryExpression)
                return getColumnName(Table, (UnaryExpression)C.Body);
            else throw new NotImplementedException();
        }

        private static string getColumnName(this MetaTable Table, MemberExpression me)
        {
            // Single throws unless exactly one mapped data member matches, so only persisted
            // members can be indexed; MappedName is the column's name in the database.
            return Table.RowType.DataMembers.Single(dm => dm.Member == me.Member).MappedName;
        }

        private static string getColumnName(this MetaTable Table, UnaryExpression ue)
        {
            if (ue.Operand is MemberExpression)
                return getColumnName(Table, (MemberExpression)ue.Operand);
            else
                throw new NotImplementedException();
        }

        #endregion
    }
}
