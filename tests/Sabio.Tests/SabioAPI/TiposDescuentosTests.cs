/*
 * Tests TiposDescuentosService against a hand-built in-memory SQLite table. The HttpContext's user
 * either carries an Alias claim or has none. Three rows cover ENGRUPO null, 0 and 1, so both
 * filters are exercised.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;

namespace Sabio.Tests.SabioAPI;

// Discount types (TiposDescuentosService): individual discounts are the rows not marked Engrupo (false or
// unset), group discounts those marked true; the company comes from the Alias claim.
public class TiposDescuentosTests
{
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        /// <summary>
        /// The alias is ignored; the single open connection is what keeps the in-memory table
        /// alive.
        /// </summary>
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private static (TiposDescuentosService Servicio, SqliteConnection Conexion) Armar(string? alias)
    {
        var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // DESCRI is left null in every row.
            cmd.CommandText = """
                CREATE TABLE TIPOS_DESCUENTOS (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT, DESCRI TEXT, COLOR TEXT,
                    DESACT INTEGER, ENGRUPO INTEGER, CTRVIG INTEGER, SUMCOB INTEGER);
                INSERT INTO TIPOS_DESCUENTOS (NUMERO, NOMBRE, ENGRUPO) VALUES (1, 'Oferta', NULL), (2, 'Liquidacion', 0), (3, 'Promo marca', 1);
                """;
            cmd.ExecuteNonQuery();
        }
        var http = new DefaultHttpContext();
        if (alias != null)
            http.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", alias)], "test"));
        // The caller gets the connection and must dispose it.
        return (new TiposDescuentosService(new HttpContextAccessor { HttpContext = http }, new Fabrica(conexion)), conexion);
    }

    [Fact]
    public async Task Individuales_son_los_no_agrupados_y_en_grupo_los_marcados()
    {
        var (servicio, conexion) = Armar("EMPRESA");
        using (conexion)
        {
            // Argument 0 asks for individual types, which are rows 1 (null) and 2 (0).
            var individuales = await servicio.ObtenerTiposDescuentoAsync(0);
            Assert.Equal(new short[] { 1, 2 }, individuales.Select(t => t.Numero).OrderBy(n => n));
            // A null DESCRI comes back as an empty string.
            Assert.Equal("", individuales.Single(t => t.Numero == 2).Descri);

            // Argument 1 asks for grouped types, which is only row 3.
            var enGrupo = await servicio.ObtenerTiposDescuentoAsync(1);
            Assert.Equal(new short[] { 3 }, enGrupo.Select(t => t.Numero));
            Assert.True(enGrupo[0].Engrupo);
        }
    }

    [Fact]
    public async Task Sin_empresa_no_hay_tipos()
    {
        var (servicio, conexion) = Armar(null);
        using (conexion)
            Assert.Empty(await servicio.ObtenerTiposDescuentoAsync(0));
    }
}
