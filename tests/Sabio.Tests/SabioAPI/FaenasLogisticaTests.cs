/*
 * Integration tests of how a batch's deboned products are split among branches, run on a
 * disposable PostgreSQL database. It is seeded with one deboning, two branches in different
 * freight zones, and their orders for the batch's week. The service reads through a factory that
 * always opens a new context on the test database. The read test checks the split worked out from
 * the orders and the freight it costs. The save test checks that an over-allocated plan is refused
 * and leaves nothing behind.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Faenas.Costeo;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Distribution of a slaughter batch's deboning among branches on PostgreSQL (FaenasLogisticaService): with no
// saved plan each branch gets the available kilos in proportion to its halves ordered that week, and the
// freight per kilo comes from its zone; a plan that over-allocates a product cannot be confirmed.
public class FaenasLogisticaTests : IClassFixture<FaenasLogisticaTests.Base>
{
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_faenas_logistica";
        /// <summary>
        /// FAE_DISTRIB and FAE_DIST_DET start empty, so batch 1 has no saved plan when the read
        /// test runs.
        /// </summary>
        private static readonly string[] Tablas = { "FAE_FAENAS", "FAE_DESPOSTE", "FAE_DESP_DET", "ARTICULOS", "FAE_DISTRIB", "FAE_DIST_DET",
            "SUCURSALES", "SXZ", "FAE_SEMANAS", "FAE_PEDIDOS", "FAE_PLAN_FAENA" };

        public Base()
        {
            // Lets Npgsql write the local, non-UTC DateTime values used in the seed rows.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // WITH (FORCE) ends leftover sessions so the drop cannot be blocked.
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_faenas_logistica WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_faenas_logistica", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // Keeps only the CREATE TABLE statements for the listed tables. Braces are doubled
                // for ExecuteSqlRaw's format handling.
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

            // Batch 1 (week 5) deboned 100 kg of LOMO plus a by-product; branch 1 (zone N, 10 $/kg) ordered
            // 30 halves and branch 2 (zone S, 2 $/kg) 90.
            db.Fae_Faenas.Add(new Fae_FaenasModel { Numero = 1, Fecha = new DateTime(2026, 3, 4), Cabeza = 1, Modcom = "K", Estado = "A", Feccar = new DateTime(2026, 3, 4) });
            db.Fae_Desposte.Add(new Fae_DesposteModel { Numero = 21, Faena = 1 });
            // Two LOMO outflow rows, 60 kg and 40 kg; together they form the 100 kg asserted as
            // available.
            db.Fae_Desp_Det.Add(new Fae_Desp_DetModel { Numero = 31, Despos = 21, Tipo = "E", Cuarto = "D", Articu = "LOMO", Kilos = 60m, Essubp = "N", Tipbol = "", Tippro = "" });
            db.Fae_Desp_Det.Add(new Fae_Desp_DetModel { Numero = 32, Despos = 21, Tipo = "E", Cuarto = "D", Articu = "LOMO", Kilos = 40m, Essubp = "N", Tipbol = "", Tippro = "" });
            db.Fae_Desp_Det.Add(new Fae_Desp_DetModel { Numero = 33, Despos = 21, Tipo = "E", Cuarto = "D", Articu = "GRASA", Kilos = 9m, Essubp = "S", Tipbol = "", Tippro = "" });
            // Branch 1 is in zone N and branch 2 in zone S. Deposi ties each branch to its order
            // below.
            db.Sucursales.Add(new SucursalesModel { Numero = 1, Deposi = 1, Codsuc = "A", Nombre = "Centro", Zona = "N", Tipdes = "C", Marca = "S", Esvirt = "N" });
            db.Sucursales.Add(new SucursalesModel { Numero = 2, Deposi = 2, Codsuc = "B", Nombre = "Sur", Zona = "S", Tipdes = "G", Marca = "N", Esvirt = "N" });
            // Freight rate per kilo for each zone, looked up through the branch's Zona.
            db.SxZ.Add(new SxZModel { Zona = "N", Prekg = 10m });
            db.SxZ.Add(new SxZModel { Zona = "S", Prekg = 2m });
            db.Fae_Semanas.Add(new Fae_SemanasModel { Numero = 5, Anio = 2026, Semana = 10, Fecdes = new DateTime(2026, 3, 2), Fechas = new DateTime(2026, 3, 8), Estado = "A", Feccar = new DateTime(2026, 3, 1) });
            db.Fae_Plan_Faena.Add(new Fae_Plan_FaenaModel { Numero = 7, Semana = 5, Diafae = 1 });
            // Medtot values of 30 and 90 give shares of 30/120 and 90/120, that is 25% and 75%.
            db.Fae_Pedidos.Add(new Fae_PedidosModel { Numero = 41, Planfa = 7, Deposi = 1, Medtot = 30, Feccar = new DateTime(2026, 3, 1) });
            db.Fae_Pedidos.Add(new Fae_PedidosModel { Numero = 42, Planfa = 7, Deposi = 2, Medtot = 90, Feccar = new DateTime(2026, 3, 1) });
            db.SaveChanges();
        }

        /// <summary>
        /// Each call returns a new context that the caller disposes.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    private static FaenasLogisticaService Servicio() => new(new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA")], "test")) }
    }, new Fabrica(), null!);

    [Fact]
    public async Task Sin_plan_precarga_por_proporcion_de_pedidos_y_cobra_flete_por_zona()
    {
        var r = await Servicio().ObtenerAsync(1);

        Assert.True(r.Success);
        Assert.True(r.PrecargadoDesdePedidos);
        // Los subproductos no se distribuyen.
        var lomo = Assert.Single(r.Productos);
        // 60 + 40 LOMO kilos.
        Assert.Equal(100m, lomo.Disponible);
        // 100 × 30 / 120.
        Assert.Equal(25m, lomo.Asignaciones.Single(a => a.Deposito == 1).Kilos);
        // 100 × 90 / 120.
        Assert.Equal(75m, lomo.Asignaciones.Single(a => a.Deposito == 2).Kilos);
        // 25 × 10 + 75 × 2
        Assert.Equal(400m, r.CostoFleteTotal);
    }

    [Fact]
    public async Task No_confirma_un_plan_que_asigna_mas_de_lo_disponible()
    {
        // 80 + 30 = 110 kg of LOMO, against only 100 kg available.
        var r = await Servicio().GuardarAsync(new LogisticaGuardarRequestDTO
        {
            Faena = 1,
            Confirmar = true,
            Asignaciones = { new LogisticaAsignacionGuardarDTO { Articulo = "LOMO", Deposito = 1, Kilos = 80m },
                             new LogisticaAsignacionGuardarDTO { Articulo = "LOMO", Deposito = 2, Kilos = 30m } }
        });

        // The whole plan is refused, and the assertion below shows that not even a header row is
        // written.
        Assert.False(r.Success);
        using var db = Base.Nuevo();
        // FAE_DISTRIB starts empty in the fixture, so an empty table here means nothing was saved.
        Assert.Empty(db.Fae_Distrib);
    }
}
