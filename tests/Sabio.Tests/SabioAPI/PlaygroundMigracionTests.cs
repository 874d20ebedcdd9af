/*
 * Tests two playground pieces. The first is the static mapping of Firebird column descriptors to
 * Postgres type names. The second is PlaygroundAjustes.AplicarAsync applying a batch of
 * adjustments to an in-memory SQLite base, with a scripted IPlaygroundService that records front
 * changes. A local factory hands every context the same open connection, so the service reads the
 * tables the raw SQL created.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Playground;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Consola.Estructura.Modelo;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Playground.Fabrica;

namespace Sabio.Tests.SabioAPI;

/// <summary>The move of a client base to Postgres (types) and a playground rule change.</summary>
public class PlaygroundMigracionTests
{
    [Fact]
    public void Los_tipos_de_Firebird_pasan_a_Postgres_con_su_escala()
    {
        // An INTEGER with scale -2 is a NUMERIC(9,2) in Firebird; CHAR in OCTETS holds bytes.
        Assert.Equal("numeric(10,2)", PlaygroundMigracion.TipoPostgres(new PlaygroundMigracion.Columna { Tipo = 8, Escala = -2, Subtipo = 1 }));
        // Largo is dropped for the bytea result but kept as the length of the varchar on the next
        // line.
        Assert.Equal("bytea", PlaygroundMigracion.TipoPostgres(new PlaygroundMigracion.Columna { Tipo = 14, Charset = 1, Largo = 16 }));
        Assert.Equal("varchar(40)", PlaygroundMigracion.TipoPostgres(new PlaygroundMigracion.Columna { Tipo = 37, Largo = 40 }));
    }

    /// <summary>
    /// Ignores the alias and builds every context on the one connection it was given, because each
    /// new connection to an in-memory SQLite base would open its own empty database.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    [Fact]
    public async Task Un_tramo_que_cierra_el_circuito_no_entra_y_los_cambios_siguientes_si()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        // The connection stays open for the whole test, since the in-memory database lives only as
        // long as it does.
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // REGLACOMPR already chains PED to REM to FAC, so the FAC to PED tramo tried below
            // would close that chain into a loop.
            cmd.CommandText = """
                CREATE TABLE COMPROBANTES (CODIGO TEXT, DESCRI TEXT);
                CREATE TABLE PARAMETROS (CODIGO TEXT, TEXTO1 TEXT);
                INSERT INTO COMPROBANTES VALUES ('PED', 'Pedido'), ('REM', 'Remito'), ('FAC', 'Factura');
                INSERT INTO PARAMETROS VALUES ('REGLACOMPR', 'PED->REM;REM->FAC');
                """;
            cmd.ExecuteNonQuery();
        }
        var front = new List<string>();
        // Only the two listed members are scripted; ConfigurarFront records each key it gets so
        // the test can see which front changes went through.
        var playground = ContabilidadAsientosTests.Doble<IPlaygroundService>.Con(new()
        {
            ["ConfigurarFront"] = a => { front.Add((string)a![0]!); return "Se configuró " + a[0] + "."; },
            ["LimpiarCachesAsync"] = _ => Task.FromResult(""),
        });
        var ajustes = new PlaygroundAjustes(playground, null!, new Fabrica(conexion));

        var r = await ajustes.AplicarAsync("DEMO", [
            new PlaygroundAjusteDTO { Tipo = "tramo", De = "FAC", A = "PED" },
            new PlaygroundAjusteDTO { Tipo = "config_front", Clave = "Tema", Valor = "oscuro" },
        ], CancellationToken.None);

        // The rejected tramo comes back in NoAplicados instead of throwing. The config_front after
        // it is still applied, and one failure is enough to make Success false.
        var fallido = Assert.Single(r.NoAplicados);
        Assert.Equal("tramo", fallido.Operacion);
        Assert.Contains("vuelve sobre sí mismo", fallido.Motivo);
        Assert.Equal(["Tema"], front);
        Assert.False(r.Success);
    }
}
