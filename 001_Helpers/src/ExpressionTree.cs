/*
 * Reads the member named in a lambda such as x => x.Name, either as a MemberInfo or as its name.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Diagnostics;

namespace Helpers
{
    [DebuggerStepThrough]
    public static class ExpressionTree
    {
        public static string GetMemberName<T>(this Expression<Func<T, object>> F)
        {
            return _GetMemberInfo(F.Body).Name;
        }
        public static MemberInfo GetMemberInfo<T>(this Expression<Func<T, object>> F)
        {
            return _GetMemberInfo(F.Body);
        }
        static MemberInfo _GetMemberInfo(Expression E)
        {
            if (E is MemberExpression)
                return E.toType<MemberExpression>().Member;
            // A lambda returning object wraps a value-type member in a Convert node, so the
            // operand is unwrapped; any other body throws NotSupportedException.
            if (E is UnaryExpression)
                return _GetMemberInfo(E.toType<UnaryExpression>().Operand);
            throw new NotSupportedException();
        }
    }
}
