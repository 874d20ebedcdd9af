/*
 * Checks TarjetasLiquidacionService against a real PostgreSQL database that the Base fixture
 * builds. xUnit creates Base once for the class, so all four tests share the seeded rows. Rows
 * that the deletion test removes are gone for any test that runs after it in the same run. Each
 * test opens its own context with Base.Nuevo and passes it straight to the service.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Tesoreria;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Card coupons on PostgreSQL: a coupon's payments are the collections of its voucher, and only a
// movement still in portfolio can be deleted, together with its two ledger lines.
public class TarjetasLiquidacionTests : IClassFixture<TarjetasLiquidacionTests.Base>
{
    public sealed class Base : IDisposable
    {
        /// <summary>
        /// Server-level connection with no database. It is used against the default postgres
        /// database to drop and recreate the test database.
        /// </summary>
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_tarjetas";
        /// <summary>
        /// Only these tables are copied from the model's create script; every other table in the
        /// model is left out.
        /// </summary>
        private static readonly string[] Tablas = { "CUPONES", "COBRANZAS", "CABCOBRANZAS", "MOVCUPONES", "MOVCONTABLES", "DETASIENTOS", "V_TARJETAS" };

        public Base()
        {
            // Npgsql's legacy switch lets DateTime values of unspecified kind map to timestamp
            // without time zone, which the seed and the filter dates in the tests rely on.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // WITH (FORCE) ends lingering connections so the drop succeeds. Because Dispose
                // does nothing, the database stays after the run until the next run drops it here.
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_tarjetas WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_tarjetas", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // The EF script is split on ";\n" into single statements, and only CREATE TABLE
            // statements for the listed tables run. Braces are doubled because ExecuteSqlRaw reads
            // {n} as parameter placeholders.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL from every column in the public schema that is not part of a key, so
            // seed rows can leave out fields the tests don't need.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // The coupon's payments are matched on voucher type, point of sale, branch and number.
            // Here those are B, 2, 1 and 00000010.
            db.Cupones.Add(new CuponesModel { Numint = 1, Tarjet = 1, Numtar = "4500", Monto = 100m, Compro = "00000010", Tadoct = "B", Punven = 2, Numsuc = 1, Nrocom = "00000010" });
            // Same voucher number, another point of sale: not this coupon's payment.
            db.Cobranzas.Add(new CobranzasModel { Numcob = 50, Nrocom = "00000010", Tadoct = "B", Punven = 2, Numsuc = 1 });
            db.Cobranzas.Add(new CobranzasModel { Numcob = 51, Nrocom = "00000010", Tadoct = "B", Punven = 3, Numsuc = 1 });
            // Header 50 supplies client 700 and its name for collection 50, the one the movements
            // test expects.
            db.Cabcobranzas.Add(new CabcobranzasModel { Numero = 50, Codcli = 700, Nomcli = "CLIENTE UNO" });
            db.Cabcobranzas.Add(new CabcobranzasModel { Numero = 51, Codcli = 701, Nomcli = "CLIENTE DOS" });
            db.Movcupones.Add(new MovcuponesModel { Numint = 1, Asient = 90, Reglon = 3, Estado = 1, Caja = 11 });
            db.Movcupones.Add(new MovcuponesModel { Numint = 1, Asient = 91, Reglon = 1, Estado = 2, Caja = 11 });
            foreach (short r in new short[] { 2, 3, 4, 5 })
                db.Detasientos.Add(new DetasientosModel { Numero = 90, Reglon = r, Cuenta = "1105", Tipo = r % 2 == 0 ? "D" : "H", Monto = 100m });
            db.SaveChanges();
            // A coupon taken in the afternoon of 10 March.
            db.Database.ExecuteSqlRaw(@"INSERT INTO ""V_TARJETAS"" (""NUMINT"", ""TARJET"", ""CUENTA"", ""ASIENT"", ""REGLON"", ""NUMEST"", ""FECHA"", ""CTACTE"", ""NUMSUC"", ""NROCAJ"", ""PRESUP"")
                VALUES (1, 1, 0, 90, 3, 1, '2026-03-10 15:30', 0, 1, 0, 0)");
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

        public void Dispose() { }
    }

    [Fact]
    public async Task Los_movimientos_del_cupon_son_las_cobranzas_de_su_comprobante_con_el_cliente()
    {
        using var db = Base.Nuevo();
        var movs = await new TarjetasLiquidacionService().ObtenerMovimientosCuponAsync(db, 1);

        // Only collection 50 matches, since 51 differs in point of sale. Punven 2 confirms which
        // one came back.
        var m = Assert.Single(movs);
        Assert.Equal(700, m.CodCli);
        Assert.Equal("CLIENTE UNO", m.NomCli);
        Assert.Equal((short)2, m.Punven);
    }

    [Fact]
    public async Task La_consulta_hasta_un_dia_incluye_los_cupones_de_ese_dia_con_hora()
    {
        using var db = Base.Nuevo();
        // Both bounds are the day at midnight. The coupon taken later that day must still count,
        // so the upper bound has to cover the whole day.
        var dia = new DateTime(2026, 3, 10);
        var r = await new TarjetasLiquidacionService().ConsultarTarjetasAsync(db, new ConsultaTarjetasFiltrosDTO { FechaDesde = dia, FechaHasta = dia });

        Assert.Equal(1, r.TotalCount);
    }

    [Fact]
    public async Task No_elimina_un_movimiento_que_ya_no_esta_en_cartera()
    {
        using var db = Base.Nuevo();
        // Entry 91's movement has Estado 2, so it is refused with exactly this message and nothing
        // is deleted.
        var r = await new TarjetasLiquidacionService().EliminarMovimientoCuponAsync(db, 1, 91, 1);

        Assert.False(r.Success);
        Assert.Equal("Solo se pueden eliminar movimientos en cartera.", r.Error!.Detail);
    }

    [Fact]
    public async Task Eliminar_un_movimiento_en_cartera_borra_sus_dos_renglones()
    {
        using var db = Base.Nuevo();
        var r = await new TarjetasLiquidacionService().EliminarMovimientoCuponAsync(db, 1, 90, 3);

        Assert.True(r.Success, r.Error?.Detail);
        Assert.False(await db.Movcupones.AnyAsync(m => m.Asient == 90));
        Assert.Equal(new short[] { 2, 5 }, await db.Detasientos.Where(d => d.Numero == 90).OrderBy(d => d.Reglon).Select(d => d.Reglon).ToArrayAsync());
    }
}
