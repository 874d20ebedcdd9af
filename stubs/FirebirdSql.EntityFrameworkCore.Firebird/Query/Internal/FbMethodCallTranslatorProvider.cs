// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): string.Contains / StartsWith as Firebird's CONTAINING / STARTING WITH
// (FbQuerySqlGenerator writes the two functions as those predicates), string.Substring as SUBSTRING(x FROM start + 1 [FOR length])
// (Firebird counts from 1), string.ToUpper as UPPER(x), and DateTime.AddDays (FbMemberTranslatorProvider).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Query.Internal
{
    public class FbMethodCallTranslatorProvider : RelationalMethodCallTranslatorProvider
    {
        /// <summary>
        /// Firebird's CONTAINING ignores case, so a Contains translated here matches "ABC" for
        /// "abc", unlike the ordinal string.Contains run in memory.
        /// </summary>
        public const string Containing = "CONTAINING";
        public const string StartingWith = "STARTING WITH";
        public const string Substring = "SUBSTRING";

        public FbMethodCallTranslatorProvider(RelationalMethodCallTranslatorProviderDependencies dependencies)
            : base(dependencies)
        {
            AddTranslators(new IMethodCallTranslator[] { new FbStringTranslator(dependencies.SqlExpressionFactory),
                new FbMemberTranslatorProvider.FbDateTimeTranslator(dependencies.SqlExpressionFactory) });
        }

        class FbStringTranslator : IMethodCallTranslator
        {
            static readonly MethodInfo Contiene = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) });
            static readonly MethodInfo EmpiezaCon = typeof(string).GetMethod(nameof(string.StartsWith), new[] { typeof(string) });
            static readonly MethodInfo Desde = typeof(string).GetMethod(nameof(string.Substring), new[] { typeof(int) });
            static readonly MethodInfo DesdeLargo = typeof(string).GetMethod(nameof(string.Substring), new[] { typeof(int), typeof(int) });
            static readonly MethodInfo Mayusculas = typeof(string).GetMethod(nameof(string.ToUpper), System.Type.EmptyTypes);
            readonly ISqlExpressionFactory _sql;

            public FbStringTranslator(ISqlExpressionFactory sql) => _sql = sql;

            public SqlExpression Translate(SqlExpression instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
            {
                if ((method.Equals(Desde) || method.Equals(DesdeLargo)) && instance != null)
                {
                    return _sql.Function(Substring, new[] { instance, _sql.Add(arguments[0], _sql.Constant(1)) }.Concat(arguments.Skip(1)),
                        nullable: true, argumentsPropagateNullability: arguments.Select(_ => true).Append(true), method.ReturnType, instance.TypeMapping);
                }
                if (method.Equals(Mayusculas) && instance != null)
                {
                    return _sql.Function("UPPER", new[] { instance }, nullable: true, argumentsPropagateNullability: new[] { true }, method.ReturnType, instance.TypeMapping);
                }
                // EndsWith, ToLower, Trim and other string methods fall through to null here, so a
                // query using them fails to translate, though the real provider translates them.
                string nombre = method.Equals(Contiene) ? Containing : method.Equals(EmpiezaCon) ? StartingWith : null;
                if (nombre == null || instance == null)
                {
                    return null;
                }
                var tipo = ExpressionExtensions.InferTypeMapping(instance, arguments[0]);
                return _sql.Function(nombre, new[] { _sql.ApplyTypeMapping(instance, tipo), _sql.ApplyTypeMapping(arguments[0], tipo) },
                    nullable: true, argumentsPropagateNullability: new[] { true, true }, typeof(bool));
            }
        }
    }
}
