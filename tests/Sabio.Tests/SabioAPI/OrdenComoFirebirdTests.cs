/*
 * Each test builds a Npgsql context with the SQL generator factory swapped in, then checks the
 * text from ToQueryString. ToQueryString renders the SQL without running it, so the connection
 * string is never used to reach a server.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using SabioAPI.Services;
using Xunit;

namespace Sabio.Tests.SabioAPI;

// OrdenComoFirebirdSqlGeneratorFactory: on PostgreSQL, ORDER BY sorts nulls as Firebird does and
// ends with the primary key columns not already ordered.
public class OrdenComoFirebirdTests
{
    /// <summary>
    /// Id becomes the key by convention. Nombre is a nullable column and Numero a non-nullable one,
    /// the two cases the NULLS checks tell apart.
    /// </summary>
    private sealed class Fila
    {
        public int Id { get; set; }
        public string? Nombre { get; set; }
        public int Numero { get; set; }
    }

    private sealed class Contexto(DbContextOptions<Contexto> o) : DbContext(o)
    {
        public DbSet<Fila> Filas => Set<Fila>();
    }

    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>()
        .UseNpgsql("Host=127.0.0.1;Database=x;Username=x;Password=x")
        .ReplaceService<IQuerySqlGeneratorFactory, OrdenComoFirebirdSqlGeneratorFactory>()
        .Options);

    [Fact]
    public void NulosPrimeroAscendenteYUltimosDescendente_ClaveAlFinal()
    {
        using var db = Nuevo();
        var asc = db.Filas.OrderBy(f => f.Nombre).ToQueryString();
        Assert.Contains("\"Nombre\" NULLS FIRST", asc);
        // Ordering by Nombre alone gets the key Id appended last as a tie-breaker.
        Assert.EndsWith(", f.\"Id\"", asc.TrimEnd());

        var desc = db.Filas.OrderByDescending(f => f.Nombre).ToQueryString();
        Assert.Contains("DESC NULLS LAST", desc);
    }

    [Fact]
    public void ColumnaNoNulaSinNulls_ClaveYaOrdenadaNoSeRepite_DistinctSinClave()
    {
        using var db = Nuevo();
        var porNumero = db.Filas.OrderBy(f => f.Numero).ToQueryString();
        // Numero can never be null, so it gets no NULLS clause.
        Assert.DoesNotContain("NULLS", porNumero);

        var porId = db.Filas.OrderBy(f => f.Id).ToQueryString();
        // Only matches after ORDER BY count; with Id already ordered, it must appear there once.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(porId, "\"Id\"").Where(m => porId.IndexOf("ORDER BY") < m.Index));

        var distinto = db.Filas.Select(f => f.Nombre).Distinct().OrderBy(n => n).ToQueryString();
        // The distinct projection has only Nombre, so the key is not appended.
        Assert.DoesNotContain("\"Id\"", distinto);
    }

    [Fact]
    public void OrdenSoloPorConstanteSinLimite_SinOrderByNoAgregaClave()
    {
        using var db = Nuevo();
        var constante = db.Filas.OrderBy(f => 1).ToQueryString();
        // A constant ordering is dropped entirely, and no key is added without an ORDER BY.
        Assert.EndsWith("FROM \"Filas\" AS f", constante.TrimEnd());
    }
}
