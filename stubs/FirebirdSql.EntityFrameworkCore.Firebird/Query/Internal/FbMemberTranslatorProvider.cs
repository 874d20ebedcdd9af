// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): DateTime.Year / Month / Day as Firebird's EXTRACT(YEAR FROM x)
// (FbQuerySqlGenerator writes the EXTRACT function so), DateTime.Today as CURRENT_DATE and AddDays as DATEADD (FbMethodCallTranslatorProvider).
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Query.Internal
{
    public class FbMemberTranslatorProvider : RelationalMemberTranslatorProvider
    {
        public const string Extract = "EXTRACT";

        public FbMemberTranslatorProvider(RelationalMemberTranslatorProviderDependencies dependencies)
            : base(dependencies)
        {
            AddTranslators(new IMemberTranslator[] { new FbDateTimeTranslator(dependencies.SqlExpressionFactory) });
        }

        internal class FbDateTimeTranslator : IMemberTranslator, IMethodCallTranslator
        {
            static readonly MethodInfo SumarDias = typeof(DateTime).GetMethod(nameof(DateTime.AddDays), new[] { typeof(double) });
            readonly ISqlExpressionFactory _sql;

            public FbDateTimeTranslator(ISqlExpressionFactory sql) => _sql = sql;

            public SqlExpression Translate(SqlExpression instance, MemberInfo member, Type returnType, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
            {
                if (member.DeclaringType != typeof(DateTime))
                {
                    return null;
                }
                if (member.Name == nameof(DateTime.Today))
                {
                    return _sql.NiladicFunction("CURRENT_DATE", nullable: false, returnType);
                }
                // Only Year, Month and Day map here; Hour, Minute, Second and other parts give
                // null and so fail to translate, while the real provider extracts those too.
                string parte = member.Name switch { nameof(DateTime.Year) => "YEAR", nameof(DateTime.Month) => "MONTH", nameof(DateTime.Day) => "DAY", _ => null };
                return parte == null || instance == null ? null : _sql.Function(Extract, new[] { _sql.Fragment(parte), instance },
                    nullable: true, argumentsPropagateNullability: new[] { false, true }, returnType);
            }

            public SqlExpression Translate(SqlExpression instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
                => method.Equals(SumarDias) && instance != null
                    ? _sql.Function("DATEADD", new[] { _sql.Fragment("DAY"), _sql.Convert(arguments[0], typeof(int)), instance },
                        nullable: true, argumentsPropagateNullability: new[] { false, true, true }, method.ReturnType, instance.TypeMapping)
                    : null;
        }
    }
}
