/*
 * Integration tests of batch costing and of saving a quartering, run on a disposable PostgreSQL
 * database. The fixture seeds batch 1 with two carcass halves and one deboning whose detail holds
 * two incomes and three outflows, plus batch 2 with no halves. CalcularAsync takes a context the
 * caller opened and a batch number, and gives null when there is nothing to cost. A stub parameter
 * service returns default costing parameters, so the asserted totals follow directly from the
 * seeded kilos, amounts and per-kilo labour. The quartering test adds its own batch 3 and saves
 * through FaenasTrozadoService with a counting key sequence.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;
using QuataTia.DTOs.Faenas.Parametros;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Slaughter costing on PostgreSQL (pg_ctlcluster 15 main start): FaenasCosteoService.CalcularAsync gathers
// what a slaughter batch cost (carcass halves, deboning incomes and outflows with their labour) and costs it.
public class FaenasCosteoTests : IClassFixture<FaenasCosteoTests.Base>
{
    /// <summary>
    /// Built once for the class. Batch 3, half 13 and the quartering row written by the quartering
    /// test stay in the shared database afterwards.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_faenas";
        /// <summary>
        /// FAE_TROZADO, ARTICULOS and FAE_SUC_PARAM start empty; only FAE_TROZADO is written later,
        /// by the quartering test.
        /// </summary>
        private static readonly string[] Tablas = { "FAE_FAENAS", "FAE_MEDIAS", "FAE_TROZADO", "FAE_DESPOSTE", "FAE_DESP_DET", "ARTICULOS", "FAE_SUC_PARAM" };

        public Base()
        {
            // Lets Npgsql write the local, non-UTC DateTime values used in the seed rows.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // WITH (FORCE) ends leftover sessions so the drop cannot be blocked.
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_faenas WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_faenas", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // Keeps only the CREATE TABLE statements for the listed tables. Braces are doubled
                // because ExecuteSqlRaw treats the text as a format string.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Removes NOT NULL from non-key columns so the seed rows can omit unrelated required
            // fields.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");

            // Batch 1: two halves (one quartered), one deboning with two incomes of quarter D and
            // three outflows (one by-product). Batch 2 exists with no halves.
            db.Fae_Faenas.Add(new Fae_FaenasModel { Numero = 1, Fecha = new DateTime(2026, 3, 2), Cabeza = 1, Modcom = "K", Estado = "A", Feccar = new DateTime(2026, 3, 2) });
            db.Fae_Faenas.Add(new Fae_FaenasModel { Numero = 2, Fecha = new DateTime(2026, 3, 3), Cabeza = 0, Modcom = "K", Estado = "A", Feccar = new DateTime(2026, 3, 3) });
            // The halves differ in Destin, yet the carcass total asserted below adds the Subtot of
            // both.
            db.Fae_Medias.Add(new Fae_MediasModel { Numero = 11, Faena = 1, Correl = 1, Kilos = 110m, Subtot = 330000m, Destin = "C" });
            db.Fae_Medias.Add(new Fae_MediasModel { Numero = 12, Faena = 1, Correl = 2, Kilos = 105m, Subtot = 315000m, Destin = "E" });
            db.Fae_Desposte.Add(new Fae_DesposteModel { Numero = 21, Faena = 1 });
            db.Fae_Desp_Det.Add(new Fae_Desp_DetModel { Numero = 31, Despos = 21, Tipo = "I", Cuarto = "D", Articu = "", Kilos = 50m, Essubp = "N", Tipbol = "", Tippro = "" });
            db.Fae_Desp_Det.Add(new Fae_Desp_DetModel { Numero = 32, Despos = 21, Tipo = "I", Cuarto = "D", Articu = "", Kilos = 40m, Essubp = "N", Tipbol = "", Tippro = "" });
            db.Fae_Desp_Det.Add(new Fae_Desp_DetModel { Numero = 33, Despos = 21, Tipo = "E", Cuarto = "D", Articu = "LOMO", Kilos = 6m, Essubp = "N", Mokg = 120.5m, Tipbol = "", Tippro = "" });
            db.Fae_Desp_Det.Add(new Fae_Desp_DetModel { Numero = 34, Despos = 21, Tipo = "E", Cuarto = "D", Articu = "NALGA", Kilos = 20m, Essubp = "N", Mokg = 100m, Tipbol = "", Tippro = "" });
            db.Fae_Desp_Det.Add(new Fae_Desp_DetModel { Numero = 35, Despos = 21, Tipo = "E", Cuarto = "D", Articu = "GRASA", Kilos = 9m, Essubp = "S", Mokg = 0m, Tipbol = "", Tippro = "" });
            db.SaveChanges();
        }

        /// <summary>
        /// Each call returns a new context that the caller disposes.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    /// <summary>The batch's costing parameters, as the versioned parameter table would resolve them.</summary>
    private sealed class Parametros : IFaenasParametrosService
    {
        /// <summary>
        /// Both resolvers return a default DTO, so costing runs with that DTO's default values. The
        /// remaining members throw NotSupportedException if anything calls them.
        /// </summary>
        public Task<FaenaParametrosCosteoDTO> ResolverAsync(Contexto db, Fae_FaenasModel faena) => Task.FromResult(new FaenaParametrosCosteoDTO());
        public Task<FaenaParametrosCosteoDTO> ResolverVigenteAsync(Contexto db, DateTime fecha) => Task.FromResult(new FaenaParametrosCosteoDTO());
        public Task<FaenasParametrosResponseDTO> ObtenerAsync(int version) => throw new NotSupportedException();
        public Task<FaenaAccionResponseDTO> GuardarParametrosAsync(ParametroGuardarRequestDTO request) => throw new NotSupportedException();
        public Task<FaenaAccionResponseDTO> GuardarCatalogosAsync(CatalogosGuardarRequestDTO request) => throw new NotSupportedException();
    }

    /// <summary>
    /// Only the parameter service is supplied; CalcularAsync is handed its context by the caller.
    /// </summary>
    private static FaenasCosteoService Servicio() => new(null, null, null, new Parametros(), null);

    [Fact]
    public async Task Canal_mano_de_obra_y_kilos_nobles_salen_de_medias_y_egresos_del_desposte()
    {
        using var db = Base.Nuevo();

        var r = await Servicio().CalcularAsync(db, 1);

        Assert.NotNull(r);
        // 330000 + 315000, the Subtot of batch 1's two halves.
        Assert.Equal(645000m, r!.TotalCanal);
        // 120.5 × 6 + 100 × 20 + 0 × 9
        Assert.Equal(2723m, r.TotalManoObra);
        // Los subproductos (ESSUBP = S) van aparte de los kilos nobles.
        Assert.Equal(26m, r.KgNoble);
        // 9 is GRASA's outflow. The 26 noble kilos above are LOMO's 6 plus NALGA's 20, and the 90
        // income kilos do not count toward either figure.
        Assert.Equal(9m, r.KgSubproducto);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Ignores the alias and always returns a fresh context on the test database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    [Fact]
    public async Task El_trozado_que_repite_una_media_sin_fila_graba_una_sola_fila()
    {
        using (var db = Base.Nuevo())
        {
            // Batch 3 has a single half, number 13 with correlative 1, and no FAE_TROZADO row yet.
            db.Fae_Faenas.Add(new Fae_FaenasModel { Numero = 3, Fecha = new DateTime(2026, 3, 4), Cabeza = 1, Modcom = "K", Estado = "1", Feccar = new DateTime(2026, 3, 4) });
            db.Fae_Medias.Add(new Fae_MediasModel { Numero = 13, Faena = 3, Correl = 1, Kilos = 100m, Destin = "E" });
            await db.SaveChangesAsync();
        }
        // Key counter: each GetNextAsync call returns the next integer starting at 41.
        int numero = 40;
        var servicio = new FaenasTrozadoService(
            new Microsoft.AspNetCore.Http.HttpContextAccessor { HttpContext = new Microsoft.AspNetCore.Http.DefaultHttpContext { User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity([new System.Security.Claims.Claim("Alias", "demo")], "test")) } },
            new Fabrica(),
            ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new() { ["GetNextAsync"] = _ => Task.FromResult(++numero) }),
            new Parametros(),
            ContabilidadAsientosTests.Doble<IFaenasRomaneoService>.Con(new()));

        // Both items point at correlative 1. The assertion shows that only the later one, 30 kg,
        // ends up stored.
        var r = await servicio.GuardarAsync(new FaenaTrozadoGuardarRequestDTO
        {
            Faena = 3,
            Items = [new FaenaTrozadoItemDTO { Correlativo = 1, KgCortito = 20m }, new FaenaTrozadoItemDTO { Correlativo = 1, KgCortito = 30m }],
        });

        Assert.True(r.Success, r.Error?.Detail);
        using var leer = Base.Nuevo();
        // Exactly one row for half 13, holding 30 kg; a null Kgcort would read as 0.
        Assert.Equal([30m], await leer.Fae_Trozado.Where(t => t.Media == 13).Select(t => t.Kgcort ?? 0).ToListAsync());
    }

    [Fact]
    public async Task Sin_medias_o_sin_faena_no_hay_costeo()
    {
        using var db = Base.Nuevo();

        // Batch 2 exists but has no halves.
        Assert.Null(await Servicio().CalcularAsync(db, 2));
        // Batch 99 does not exist at all.
        Assert.Null(await Servicio().CalcularAsync(db, 99));
    }
}
