// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): string.Contains / StartsWith as Firebird's CONTAINING / STARTING WITH
// (FbQuerySqlGenerator writes the two functions as those predicates), and DateTime.AddDays (FbMemberTranslatorProvider).
using System.Collections.Generic;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Query.Internal
{
    public class FbMethodCallTranslatorProvider : RelationalMethodCallTranslatorProvider
    {
        public const string Containing = "CONTAINING";
        public const string StartingWith = "STARTING WITH";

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
            readonly ISqlExpressionFactory _sql;

            public FbStringTranslator(ISqlExpressionFactory sql) => _sql = sql;

            public SqlExpression Translate(SqlExpression instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
            {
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
