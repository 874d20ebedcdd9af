/*
 * Integration tests that build a disposable PostgreSQL database with one open week and one Monday
 * slaughter plan, then check the weekly consolidation and the week close against it. The nested
 * fixture creates the schema and the seed rows once. Each test gets its service from Servicio,
 * whose context factory hands out fresh contexts on that same database, so the service and the
 * assertions read the same rows. The close test checks the messages the service returns, then
 * rereads the week's state through a new context.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Faenas.Planificacion;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Weekly consolidation on PostgreSQL (FaenasConsolidadoService): orders are spread by delivery day through the
// FAE_DIAS_ENT matrix and stock goes to the boxes family; virtual branches count in the total but get no
// column; closing the week lists the meat branches that sent no order.
public class FaenasConsolidadoTests : IClassFixture<FaenasConsolidadoTests.Base>
{
    /// <summary>
    /// xUnit builds this fixture once for the whole class, so both tests share the database it
    /// seeds. Anything one test writes, such as the state the close test gives week 5, stays there
    /// for the other test.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_faenas_consolidado";
        /// <summary>
        /// Only these tables are created. Each name must match the quoted table name in the EF
        /// create script, ignoring case, or that table is left out without any error.
        /// </summary>
        private static readonly string[] Tablas = { "FAE_SEMANAS", "FAE_PLAN_FAENA", "FAE_PEDIDOS", "FAE_PED_STOCK", "FAE_SUC_PARAM", "DEPOSITOS", "FAE_DIAS_ENT" };

        public Base()
        {
            // Lets Npgsql write DateTime values of any Kind, such as the local DateTime.Today used
            // in the seed rows, without the UTC check of its newer timestamp mapping.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // Runs against the maintenance database because a database cannot be dropped while
                // you are connected to it. WITH (FORCE) ends sessions left over from an earlier
                // run, so the drop does not fail.
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_faenas_consolidado WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_faenas_consolidado", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // Takes the DDL from the EF model and splits it on a semicolon plus newline, giving
            // one statement per piece. Statements for other tables, and any index or constraint
            // statements, are thrown away.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // The trailing space after the quoted name makes the match exact, so FAE_PEDIDOS
                // does not also pull in a table whose name only starts with it. Braces are doubled
                // because ExecuteSqlRaw treats the text as a format string and would otherwise
                // read them as placeholders.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL from every public column that is not part of a key. This lets the
            // seed rows below leave unrelated required fields unset, while key columns keep their
            // constraint.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");

            // Week 5, Monday slaughter (plan 50). Branch A ordered 10 halves and 4 quarters, virtual branch B
            // 30 halves, branch C (meat) nothing. Monday halves deliver Tuesday, quarters Wednesday.
            db.Fae_Semanas.Add(new Fae_SemanasModel { Numero = 5, Anio = 2026, Semana = 10, Fecdes = new DateTime(2026, 3, 2), Fechas = new DateTime(2026, 3, 8), Estado = "A", Feccar = new DateTime(2026, 3, 1) });
            db.Fae_Plan_Faena.Add(new Fae_Plan_FaenaModel { Numero = 50, Semana = 5, Diafae = 1 });
            db.Fae_Pedidos.Add(new Fae_PedidosModel { Numero = 1, Planfa = 50, Deposi = 1, Medent = 10, Cuarte = 4, Medtot = 12, Proman = "N", Esvirt = "N", Feccar = DateTime.Today });
            db.Fae_Pedidos.Add(new Fae_PedidosModel { Numero = 2, Planfa = 50, Deposi = 2, Medent = 30, Medtot = 30, Proman = "N", Esvirt = "S", Feccar = DateTime.Today });
            db.Fae_Ped_Stock.Add(new Fae_Ped_StockModel { Numero = 1, Semana = 5, Deposi = 1, Articu = "HUESO", Cantid = 5, Diaent = 4, Feccar = DateTime.Today });
            db.Fae_Suc_Param.Add(new Fae_Suc_ParamModel { Numero = 1, Deposi = 1, Codsuc = "A", Tracar = "S", Esvirt = "N" });
            db.Fae_Suc_Param.Add(new Fae_Suc_ParamModel { Numero = 2, Deposi = 2, Codsuc = "B", Tracar = "S", Esvirt = "S" });
            db.Fae_Suc_Param.Add(new Fae_Suc_ParamModel { Numero = 3, Deposi = 3, Codsuc = "C", Tracar = "S", Esvirt = "N" });
            db.Depositos.Add(new DepositosModel { Numero = 3, Nombre = "Oeste" });
            db.Fae_Dias_Ent.Add(new Fae_Dias_EntModel { Numero = 1, Diafae = 1, Presen = "M", Diaent = 2, Semsig = "N", Famili = "G" });
            db.Fae_Dias_Ent.Add(new Fae_Dias_EntModel { Numero = 2, Diafae = 1, Presen = "Q", Diaent = 3, Semsig = "N", Famili = "G" });
            db.SaveChanges();
        }

        /// <summary>
        /// Returns a new context on the test database on every call; the caller owns it and
        /// disposes it.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Ignores the alias argument and always points at the test database, with a separate
        /// context per call.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    private static FaenasConsolidadoService Servicio()
    {
        var acceso = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA"), new Claim("UserId", "7")], "test")) }
        };
        // Builds the service as a request from user 7 of alias EMPRESA would see it. The nested
        // FaenasSemanasService shares the same accessor but gets its own factory instance.
        return new(acceso, new Fabrica(), new FaenasSemanasService(acceso, new Fabrica(), null!, null!), new FaenasDiasEntregaService(), null!);
    }

    [Fact]
    public async Task Reparte_por_dia_de_entrega_y_deja_sin_columna_a_la_sucursal_virtual()
    {
        var r = await Servicio().ObtenerAsync(5);

        Assert.True(r.Success);
        // 42 matches the week's total halves: A's Medtot of 12 plus virtual B's 30.
        Assert.Equal(42, r.Totales.SubtotalMedias);
        // Only the non-virtual order counts here, giving A's 12 with B left out.
        Assert.Equal(12, r.Totales.MediasBocasReales);
        // C has a branch parameter row but no order, which makes it the only outlet still pending.
        Assert.Equal(1, r.Totales.BocasPendientes);
        // B is virtual and C ordered nothing, so A is the only column.
        Assert.Equal(new[] { "A" }, r.MatrizColgado.Sucursales);
        // Tuesday: A's 10 halves plus B's 30, which add to the row total only.
        var martes = r.MatrizColgado.Filas.Single(f => f.DiaEntrega == 2);
        Assert.Equal(40, martes.Total);
        Assert.Equal(10, martes.PorSucursal["A"]);
        // A's 4 quarters land on day 3, following the second matrix row (Presen Q, Diaent 3).
        Assert.Equal(4, r.MatrizColgado.Filas.Single(f => f.DiaEntrega == 3).PorSucursal["A"]);
        // Stock goes to the boxes family on its own delivery day.
        Assert.Equal(5, r.MatrizCajas.Filas.Single(f => f.DiaEntrega == 4).PorSucursal["A"]);
    }

    [Fact]
    public async Task Cerrar_la_semana_la_deja_cerrada_y_avisa_las_sucursales_sin_pedido()
    {
        var r = await Servicio().CerrarSemanaAsync(new ConsolidadoCerrarSemanaRequestDTO { Semana = 5 });

        Assert.True(r.Exito);
        // C ordered nothing, and its name comes from DEPOSITOS row 3, which supplies the text of
        // the message.
        Assert.Contains(r.Pasos, p => p.StartsWith("C - Oeste cerró sin pedido"));
        // B is the virtual branch and did send an order, so no step may start with its code.
        Assert.DoesNotContain(r.Pasos, p => p.StartsWith("B"));
        using var db = Base.Nuevo();
        // Rereads the week through a fresh context, so the state comes from the database and not
        // from entities the service has tracked.
        Assert.Equal("C", db.Fae_Semanas.Single(s => s.Numero == 5).Estado);
    }
}
