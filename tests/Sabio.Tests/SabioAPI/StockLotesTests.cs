/*
 * Builds one PostgreSQL database for the whole class through the Base fixture, with the serial and
 * movement tables. It seeds two lots and a serial number across accounting, non-accounting and
 * stock movements, then queries MovimientosSerialLoteService. Each movement's quantity counts with
 * its voucher's stock sign, vouchers that do not affect stock contribute nothing, and stock
 * adjustments are added only when asked for. The tests only read, so the shared seed stays valid
 * for both.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Stock.Lotes;
using SabioAPI.Services;
using SabioAPI.Services.Stock;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Stock de lotes on PostgreSQL: MovimientosSerialLoteService suma los movimientos contables y no contables
// de cada lote o serial con el signo de stock de su comprobante; los de stock (ajustes) solo si se piden.
public class StockLotesTests : IClassFixture<StockLotesTests.Base>
{
    /// <summary>
    /// xUnit creates this once for the class through IClassFixture, before the first test runs.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_lotes";

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            // The drop and create run from the maintenance database, because a database cannot be
            // dropped by a session connected to it.
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // FORCE disconnects sessions left from a previous run so the drop succeeds.
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_lotes WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_lotes", con);
                create.ExecuteNonQuery();
            }
            using var db = new Fabrica().CreateDbContext("t");
            // Only these tables are created from the model's script.
            string[] tablas = ["SERIALES", "COMPROBANTES", "MOVCONTABLES", "MOVSERIALESCONTABLES", "MOVNOCONTABLES", "DETMOVNOCONART", "MOVSERIALESNOCON", "MOV_ARTICULOS", "DET_MOV_ARTICULOS", "MOVSERIALESART"];
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // Braces are doubled so ExecuteSqlRaw does not read them as parameter
                // placeholders.
                if (tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL from every non-key column so the seed rows can set only the columns
            // the test data needs.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // 1: lote L-1 del artículo A; 2: número de serie del artículo A; 3: lote L-2 del artículo B.
            // FC entra stock (+), VT sale (-), PR no afecta stock, AJ es el ajuste de stock (-).
            db.Database.ExecuteSqlRaw(@"
                INSERT INTO ""SERIALES"" (""NUMINT"", ""CODART"", ""ESLOTE"", ""LOTE"") VALUES (1, 'A', 1, 'L-1'), (2, 'A', 0, ''), (3, 'B', 1, 'L-2');
                INSERT INTO ""COMPROBANTES"" (""CODIGO"", ""AFESTK"", ""SIGSTK"") VALUES ('FC', 1, '+'), ('VT', 1, '-'), ('PR', 0, '+'), ('AJ', 1, '-');
                INSERT INTO ""MOVCONTABLES"" (""ASIENT"", ""COMPRO"") VALUES (10, 'FC'), (11, 'PR');
                INSERT INTO ""MOVSERIALESCONTABLES"" (""ASIENT"", ""REGLON"", ""NROSER"", ""CANTID"") VALUES (10, 1, 1, 10), (10, 2, 2, 1), (11, 1, 1, 50), (10, 3, 3, 4);
                INSERT INTO ""MOVNOCONTABLES"" (""NUMINT"", ""COMPRO"") VALUES (20, 'VT');
                INSERT INTO ""DETMOVNOCONART"" (""NUMINT"", ""NUMERO"") VALUES (200, 20);
                INSERT INTO ""MOVSERIALESNOCON"" (""NOCONT"", ""NROSER"", ""CANTID"") VALUES (200, 1, 3);
                INSERT INTO ""MOV_ARTICULOS"" (""NROINT"", ""COMPRO"") VALUES (30, 'AJ');
                INSERT INTO ""DET_MOV_ARTICULOS"" (""NUMERO"", ""NROINT"", ""CANTID"") VALUES (300, 30, 2);
                INSERT INTO ""MOVSERIALESART"" (""MOVART"", ""NROSER"") VALUES (300, 1);");
        }
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Every alias connects to the fixture's database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Base.Cadena).Options);
    }

    /// <summary>
    /// The context carries only an Alias claim.
    /// </summary>
    private static MovimientosSerialLoteService Servicio() => new(new Fabrica(), new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMP")], "test")) }
    });

    [Fact]
    public async Task Lista_los_lotes_con_su_stock_sin_ajustes_ni_comprobantes_que_no_mueven_stock()
    {
        // Without adjustments, L-1 gets +10 from FC and -3 from VT, and the 50 under PR is ignored
        // because PR does not affect stock, leaving 7. Serial 2 is not a lot and L-2 belongs to
        // article B, so L-1 is the only item.
        var res = await Servicio().ListarLotesAsync(new StockLotesFiltrosDTO { Codart = "A" });

        Assert.True(res.Success);
        var lote = Assert.Single(res.Items);
        Assert.Equal("L-1", lote.Lote);
        Assert.Equal(7m, lote.Stklote);
    }

    [Fact]
    public async Task Con_ajustes_suma_los_movimientos_de_stock_y_los_seriales_van_a_CanSer()
    {
        // With adjustments on, AJ's -2 reaches serial 1 through detail row 300, which
        // MOVSERIALESART links to it: 10 - 3 - 2 = 5.
        var sumas = (await Servicio().SumarPorNroserAsync([1, 2], true)).ToDictionary(s => s.Nroser);

        Assert.Equal(5m, sumas[1].CanLote);
        Assert.Equal(0m, sumas[1].CanSer);
        // Serial 2 is not a lot (ESLOTE 0), so its 1 unit from FC lands in CanSer and CanLote
        // stays 0.
        Assert.Equal(1m, sumas[2].CanSer);
        Assert.Equal(0m, sumas[2].CanLote);
    }
}
