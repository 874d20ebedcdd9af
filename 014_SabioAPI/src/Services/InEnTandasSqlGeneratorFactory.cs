using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure.Internal;
using FirebirdSql.EntityFrameworkCore.Firebird.Query.Internal;

namespace SabioAPI.Services;

/// <summary>
/// Fábrica de generador de SQL para Firebird: parte los <c>IN (...)</c> con más de 1500 valores en
/// tandas encadenadas con <c>OR</c> (o <c>AND</c> si es <c>NOT IN</c>), para no superar el tope de
/// valores por <c>IN</c>.
/// </summary>
public sealed class InEnTandasSqlGeneratorFactory : IQuerySqlGeneratorFactory
{
    private readonly QuerySqlGeneratorDependencies _dependencias;
    private readonly IFbOptions _opcionesFb;

    // Máximo de valores que se dejan en un solo IN.
    private const int TopeFirebird = 1500;
    // Valores por cada tanda cuando se supera el tope.
    private const int Tanda = 1000;

    public InEnTandasSqlGeneratorFactory(
        QuerySqlGeneratorDependencies dependencies,
        IFbOptions opciones)
    {
        _dependencias = dependencies;
        _opcionesFb = opciones;
    }

    /// <summary>Crea el generador decorado con el troceo de los <c>IN</c> largos.</summary>
    public QuerySqlGenerator Create()
        => new Generador(_dependencias, _opcionesFb);

    private sealed class Generador : FbQuerySqlGenerator
    {
        public Generador(QuerySqlGeneratorDependencies dependencies, IFbOptions opciones)
            : base(dependencies, opciones)
        {
        }

        protected override void GenerateIn(InExpression inExpression, bool negated)
        {
            // Lists at or under the limit (1500) keep the provider's own SQL, so only longer lists
            // are split.
            var valores = inExpression.Values;
            if (valores == null || valores.Count <= TopeFirebird)
            {
                base.GenerateIn(inExpression, negated);
                return;
            }

            // The outer parentheses keep the OR chain together when it sits inside a larger AND.
            Sql.Append("(");
            var primero = true;
            // For 2500 values this gives chunks of 1000, 1000 and 500: "(x IN (...) OR x IN (...)
            // OR x IN (...))". With NOT IN, AND is used, so no chunk may contain the value.
            foreach (var trozo in valores.Chunk(Tanda))
            {
                if (!primero)
                {
                    Sql.Append(negated ? " AND " : " OR ");
                }

                var parcial = inExpression.Update(inExpression.Item, trozo);
                base.GenerateIn(parcial, negated);
                primero = false;
            }

            Sql.Append(")");
        }
    }
}
