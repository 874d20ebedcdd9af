/*
 * Builds a fresh PostgreSQL database and brings it to the schema. It then blocks one library view
 * by creating a table with the view's name. The test checks that the startup update reports that
 * object as not entered, and that the next run creates it once the table is gone. The stamp file
 * under the public path is deleted before and after, so no stamp from an earlier run is present
 * when the test starts.
 */
using Microsoft.Extensions.Options;
using Npgsql;
using SabioAPI.Configuration;
using SabioAPI.GlobalUsings;
using SabioAPI.Services;
using SabioAPI.Services.Esquema;
using SabioAPI.Services.PuestaAlDia;
using Xunit;

namespace Sabio.Tests.SabioAPI;

/// <summary>La puesta al día de una base PostgreSQL al arrancar (EstructuraPostgres) y su sello.</summary>
[Collection("Pools de Npgsql")]
public class EstructuraPostgresTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    [Fact]
    public async Task Un_objeto_de_la_biblioteca_que_no_entro_se_reintenta_en_el_arranque_siguiente()
    {
        const string nombre = "sabio_test_d57_estructura";
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            // WITH (FORCE) drops the database even while sessions are still open on it. Cloning
            // template0 with C collation and UTF8 gives an empty database with fixed ordering.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            await new NpgsqlCommand($"CREATE DATABASE {nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre);
        await cn.OpenAsync();
        // PlanAsync compares the live database with the built schema and AplicarAsync runs that
        // plan, so the tables exist before the conflicting table is added.
        await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
        // Una tabla ocupa el nombre de una vista de la biblioteca: la primera pasada no la crea.
        await new NpgsqlCommand("CREATE TABLE v_crm_equipos (x int)", cn).ExecuteNonQueryAsync();

        var empresa = new EmpresaConfig { Alias = "testd57", Server = "127.0.0.1", Port = 5432, Database = nombre, User = "postgres", Pass = "postgres" };
        var sello = Path.Combine(global::Comunes.FuncionesComunes.PUBLIC_PATH, "estructura", "testd57.postgres.json");
        File.Delete(sello);
        var estructura = new EstructuraPostgres(new ConnectionPoolConfigurationService(Options.Create(new ConnectionPoolOptions())));
        try
        {
            // The first run must report exactly one object not entered: the view whose name the
            // table holds.
            Assert.Contains("1 sin entrar", await estructura.PonerAlDiaAsync(empresa, default));
            await new NpgsqlCommand("DROP TABLE v_crm_equipos", cn).ExecuteNonQueryAsync();

            await estructura.PonerAlDiaAsync(empresa, default);

            // In pg_class, relkind 'v' marks a view, so this shows that the second run replaced
            // the table's name with the view.
            Assert.Equal('v', await new NpgsqlCommand("SELECT relkind FROM pg_class WHERE relname = 'v_crm_equipos'", cn).ExecuteScalarAsync());
        }
        finally { File.Delete(sello); }
    }
}
