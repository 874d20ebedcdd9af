using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Query.Internal;

namespace SabioAPI.Services;

/// <summary>
///   Generador de SQL para PostgreSQL que ordena como Firebird: en cada ORDER BY sobre una
///   expresión que puede ser nula agrega NULLS FIRST (ascendente) o NULLS LAST (descendente),
///   y completa el orden con las columnas de la clave primaria de la primera tabla que no
///   estén ya ordenadas, para que los empates salgan siempre en el mismo orden.
/// </summary>
public sealed class OrdenComoFirebirdSqlGeneratorFactory : IQuerySqlGeneratorFactory
{
    private readonly QuerySqlGeneratorDependencies _dependencies;
    private readonly IRelationalTypeMappingSource _typeMappingSource;
    private readonly INpgsqlSingletonOptions _opciones;
    public OrdenComoFirebirdSqlGeneratorFactory(QuerySqlGeneratorDependencies dependencies, IRelationalTypeMappingSource typeMappingSource, INpgsqlSingletonOptions opciones)
    { _dependencies = dependencies; _typeMappingSource = typeMappingSource; _opciones = opciones; }
    public QuerySqlGenerator Create() => new Generador(_dependencies, _typeMappingSource, _opciones.PostgresVersion);

    private sealed class Generador(QuerySqlGeneratorDependencies dependencies, IRelationalTypeMappingSource typeMappingSource, Version versionPostgres)
        : NpgsqlQuerySqlGenerator(dependencies, typeMappingSource, false, versionPostgres)
    {
        /// <summary>Los nulos van primero en orden ascendente y últimos en descendente, salvo en
        /// columnas que no admiten nulos.</summary>
        protected override System.Linq.Expressions.Expression VisitOrdering(Microsoft.EntityFrameworkCore.Query.SqlExpressions.OrderingExpression ordering)
        {
            var dato = base.VisitOrdering(ordering);
            if (ordering.Expression is not Microsoft.EntityFrameworkCore.Query.SqlExpressions.ColumnExpression { IsNullable: false })
                Sql.Append(ordering.IsAscending ? " NULLS FIRST" : " NULLS LAST");
            return dato;
        }

        /// <summary>
        /// Agrega al final del ORDER BY las columnas de la clave primaria de la primera tabla que no
        /// figuren ya en el orden. No aplica cuando la base no escribió ORDER BY (sin orden, o sólo
        /// por constantes sin límite), con DISTINCT ni con GROUP BY.
        /// </summary>
        /// <param name="selectExpression">La consulta cuyo orden se genera.</param>
        protected override void GenerateOrderings(Microsoft.EntityFrameworkCore.Query.SqlExpressions.SelectExpression selectExpression)
        {
            var antes = Sql.CommandTextLength;
            base.GenerateOrderings(selectExpression);
            if (Sql.CommandTextLength == antes || selectExpression.IsDistinct || selectExpression.GroupBy.Count > 0) return;

            if (selectExpression.Tables is not [Microsoft.EntityFrameworkCore.Query.SqlExpressions.TableExpression { Table: Microsoft.EntityFrameworkCore.Metadata.ITable { PrimaryKey: { } clave }, } tabla, ..])
                return;

            var ordenadas = selectExpression.Orderings.Select(o => o.Expression).OfType<Microsoft.EntityFrameworkCore.Query.SqlExpressions.ColumnExpression>()
                .Where(c => c.TableAlias == tabla.Alias).Select(c => c.Name).ToHashSet();
            var sql = Dependencies.SqlGenerationHelper;
            foreach (var columna in clave.Columns.Where(c => !ordenadas.Contains(c.Name)))
                Sql.Append(", ").Append(sql.DelimitIdentifier(tabla.Alias)).Append(".").Append(sql.DelimitIdentifier(columna.Name));
        }
    }
}
