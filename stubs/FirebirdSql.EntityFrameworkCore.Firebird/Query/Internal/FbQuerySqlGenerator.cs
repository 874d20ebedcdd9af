// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): the SELECT generator; the relational one, whose OFFSET/FETCH Firebird 3 reads,
// with FROM RDB$DATABASE for a SELECT without tables (Any/Exists), CONTAINING / STARTING WITH and SUBSTRING(x FROM start FOR length) for
// FbMethodCallTranslatorProvider's functions, EXTRACT(part FROM x) for FbMemberTranslatorProvider's and || for string concatenation.
using FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure.Internal;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Query.Internal
{
    public class FbQuerySqlGenerator : QuerySqlGenerator
    {
        readonly IFbOptions _fbOptions;

        public FbQuerySqlGenerator(QuerySqlGeneratorDependencies dependencies, IFbOptions fbOptions)
            : base(dependencies)
        {
            _fbOptions = fbOptions;
        }

        // Firebird wants a FROM: SELECT CASE WHEN EXISTS (...) ... END FROM RDB$DATABASE.
        protected override void GeneratePseudoFromClause() => Sql.Append(" FROM RDB$DATABASE");

        // Firebird joins strings with ||; + is arithmetic only (dialect 3).
        protected override string GetOperator(SqlBinaryExpression binaria)
            => binaria.OperatorType == ExpressionType.Add && binaria.Type == typeof(string) ? " || " : base.GetOperator(binaria);

        protected override Expression VisitSqlFunction(SqlFunctionExpression funcion)
        {
            if (funcion.Instance != null || funcion.Name is not (FbMethodCallTranslatorProvider.Containing or FbMethodCallTranslatorProvider.StartingWith
                or FbMemberTranslatorProvider.Extract or FbMethodCallTranslatorProvider.Substring))
            {
                return base.VisitSqlFunction(funcion);
            }
            bool extrae = funcion.Name == FbMemberTranslatorProvider.Extract, corta = funcion.Name == FbMethodCallTranslatorProvider.Substring;
            Sql.Append(extrae ? "EXTRACT(" : corta ? "SUBSTRING(" : "(");
            Visit(funcion.Arguments[0]);
            Sql.Append(extrae || corta ? " FROM " : " " + funcion.Name + " ");
            Visit(funcion.Arguments[1]);
            if (funcion.Arguments.Count > 2)
            {
                Sql.Append(" FOR ");
                Visit(funcion.Arguments[2]);
            }
            Sql.Append(")");
            return funcion;
        }
    }
}
