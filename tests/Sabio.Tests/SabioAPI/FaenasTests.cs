/*
 * Builds a PostgreSQL database holding only four FAE tables taken from the EF model's create
 * script, removes NOT NULL from every column outside a key, and seeds plans, orders and stock rows
 * once for the class through the fixture. FaenasStockService.RecalcularAsync then recalculates
 * week 5 on one context, and a second context reads the rows back. The fixture and the test share
 * state only through the database.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Services.Faenas;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Weekly hanging stock on PostgreSQL (pg_ctlcluster 15 main start): FaenasStockService.RecalcularAsync
// sums the week's non-virtual orders per hanging category and passes availability down the cascade
// M (halves) -> Q (quarters) -> C/H/P: each child gets its parent's available minus the parent's order.
public class FaenasTests : IClassFixture<FaenasTests.Base>
{
    /// <summary>
    /// xUnit builds this fixture once for the class, before the first test, and the same database
    /// then serves every test in it.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_faenas_stock";
        /// <summary>
        /// Only the CREATE TABLE statements for these names run. Indexes, foreign keys and the
        /// other tables in the script are skipped, so the seed rows need no master rows.
        /// </summary>
        private static readonly string[] Tablas = { "FAE_STOCK_SEM", "FAE_PEDIDOS", "FAE_PLAN_FAENA", "FAE_PED_STOCK" };

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_faenas_stock WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_faenas_stock", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // The EF script is split on ";\n", which assumes every statement ends with a semicolon
            // at the end of a line.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // The quote and the trailing space after the name keep a longer table name that
                // starts with the same letters from matching. ExecuteSqlRaw reads braces as format
                // placeholders, so braces in the script are doubled.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Loops over information_schema and drops NOT NULL on every column that is not part of
            // a key constraint, so the seed can leave out fields these checks never read.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");

            // Week 5 has plan 50 with one real order (30 halves, 20 quarters) and one virtual order;
            // plan 60 belongs to week 6. Halves: 10 left over + 90 scheduled.
            db.Fae_Plan_Faena.Add(new Fae_Plan_FaenaModel { Numero = 50, Semana = 5, Diafae = 1 });
            // Plan 60 belongs to week 6, so order 3 (7 halves, 7 quarters) must not count toward
            // week 5.
            db.Fae_Plan_Faena.Add(new Fae_Plan_FaenaModel { Numero = 60, Semana = 6, Diafae = 1 });
            db.Fae_Pedidos.Add(new Fae_PedidosModel { Numero = 1, Planfa = 50, Deposi = 1, Medent = 30, Cuarte = 20, Esvirt = "N", Feccar = DateTime.Today });
            // Esvirt "S" marks the virtual order; its 100 halves and 100 quarters would push the M
            // and Q orders to 130 and 120 if they were counted.
            db.Fae_Pedidos.Add(new Fae_PedidosModel { Numero = 2, Planfa = 50, Deposi = 2, Medent = 100, Cuarte = 100, Esvirt = "S", Feccar = DateTime.Today });
            db.Fae_Pedidos.Add(new Fae_PedidosModel { Numero = 3, Planfa = 60, Deposi = 1, Medent = 7, Cuarte = 7, Esvirt = "N", Feccar = DateTime.Today });
            // Stock rows are numbered 100 to 104 for M, Q, C, H, P. Only M has a remnant (10) and
            // a scheduled amount (90), so 100 halves are available at the top of the cascade.
            int numero = 100;
            foreach (var categoria in new[] { "M", "Q", "C", "H", "P" })
                db.Fae_Stock_Sem.Add(new Fae_Stock_SemModel { Numero = numero++, Semana = 5, Catcol = categoria, Stkrem = categoria == "M" ? 10 : 0, Medpro = categoria == "M" ? 90 : 0, Feccar = DateTime.Today });
            db.SaveChanges();
        }

        /// <summary>
        /// Each call returns a new context with no model customizer; callers dispose it.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    [Fact]
    public async Task Disponible_de_colgadas_baja_en_cascada_restando_el_pedido_real_del_padre()
    {
        // The recalculation runs on its own context, which is disposed before the read, so the
        // assertions see what reached the database rather than entities tracked by that context.
        using (var db = Base.Nuevo())
            await new FaenasStockService(null, null, null, null).RecalcularAsync(db, new Fae_SemanasModel { Numero = 5 }, 1);

        using var leer = Base.Nuevo();
        // ToDictionaryAsync throws on a repeated Catcol, so exactly one row per category is
        // expected.
        var filas = await leer.Fae_Stock_Sem.AsNoTracking().Where(s => s.Semana == 5).ToDictionaryAsync(s => s.Catcol!);
        // Virtual orders and other weeks' orders don't count.
        Assert.Equal(30, filas["M"].Pedido);
        // Q's 20 is order 1's Cuarte alone.
        Assert.Equal(20, filas["Q"].Pedido);
        // Q = 10 + 90 - 30; C, H and P each get Q's 70 - 20.
        Assert.Equal(70, filas["Q"].Totdis);
        // Trace: M has 100 available and an order of 30, which leaves 70 for Q; Q's order of 20
        // leaves 50 for each child.
        Assert.Equal(50, filas["C"].Totdis);
        Assert.Equal(50, filas["H"].Totdis);
        Assert.Equal(50, filas["P"].Totdis);
    }
}
