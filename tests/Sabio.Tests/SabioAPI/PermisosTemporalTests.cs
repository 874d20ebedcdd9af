using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI;
using SabioAPI.Configuration;
using SabioAPI.Services;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Pantallas de la API on PostgreSQL: the screens are seeded in a temporary context (a transaction never
// committed) and the ones the company lacks are copied to it. The company's context retries as the factory
// sets it up (SabioFirebirdRetryExecutionStrategy), which refuses work inside a transaction of its own.
public class PermisosTemporalTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_permisos_temporal";

    private static Contexto Contexto() => new(new DbContextOptionsBuilder<Contexto>()
        .UseNpgsql(Cadena, pg => pg.ExecutionStrategy(d => new SabioFirebirdRetryExecutionStrategy(d, 2, TimeSpan.FromSeconds(1)))).Options);

    [Fact]
    public async Task Las_pantallas_sembradas_en_el_temporal_se_copian_a_la_empresa()
    {
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_permisos_temporal WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_permisos_temporal", con).ExecuteNonQuery();
        }
        using var db = Contexto();
        string tabla = db.Database.GenerateCreateScript().Split(";\n").Select(s => s.Trim()).First(s => s.StartsWith("CREATE TABLE \"USECASE\" "));
        db.Database.ExecuteSqlRaw(tabla);
        string codigo = PantallasDeLaApi.Todas[0].Codigo;

        using (var temporal = await PermisosHelper.CrearTemporalClonadoAsync(db, (_, p) => p, CancellationToken.None))
        {
            temporal.Usecase.Add(new UsecaseModel { Codigo = codigo, Descri = "Pantalla", Esnodo = true });
            await temporal.SaveChangesAsync();
            await PermisosHelper.ReplicarPantallasFaltantesDesdeScratchAsync(db, temporal, ApplicationConstants.PrefijosPantallasLDExport, "t");
        }

        Assert.Equal([codigo], await db.Usecase.AsNoTracking().Select(u => u.Codigo).ToListAsync());
    }
}
