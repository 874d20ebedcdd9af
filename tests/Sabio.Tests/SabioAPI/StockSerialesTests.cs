using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Services.Comprobantes;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Stock of serial numbers and lots on PostgreSQL (pg_ctlcluster 15 main start): SerialesComprobanteHelper
// adds up the movements (SEGMOVSE) of each serial number, per deposit or over all of them, and offers the
// serials of an article that still have stock.
public class StockSerialesTests : IClassFixture<StockSerialesTests.Base>
{
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_seriales";

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_seriales WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_seriales", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE \"SERIALES\" ", StringComparison.OrdinalIgnoreCase))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Columns the rows below leave empty may be null here; the keys stay required.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            db.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS \"SEGMOVSE\" (\"NROSER\" integer NOT NULL, \"DEPOSI\" smallint NOT NULL, \"CANSER\" numeric(15,4), \"CANLOTE\" numeric(15,4))");

            // 1: serial number that came in, went out and came in again (deposit 1), plus one unit in deposit 2.
            // 2: lot of 10 with 4 taken out. 3: serial number with no movements. 4: serial number of
            // article A that went out (no stock). 5: lot of another article.
            Serial(db, 1, "S-001", "A", false, null);
            Serial(db, 2, "", "A", true, "L-77");
            Serial(db, 3, "S-003", "A", false, null);
            Serial(db, 4, "S-004", "A", false, null);
            Serial(db, 5, "", "B", true, "L-99");
            db.SaveChanges();
            foreach (var (nroser, deposi, canser, canlote) in new[]
                     {
                         (1, 1, 1m, 0m), (1, 1, -1m, 0m), (1, 1, 1m, 0m), (1, 2, 1m, 0m),
                         (2, 1, 0m, 10m), (2, 1, 0m, -4m),
                         (4, 1, 1m, 0m), (4, 1, -1m, 0m),
                         (5, 1, 0m, 3m),
                     })
                db.Database.ExecuteSqlRaw("INSERT INTO \"SEGMOVSE\" VALUES ({0}, {1}, {2}, {3})", nroser, (short)deposi, canser, canlote);
        }

        private static void Serial(Contexto db, int numint, string serial, string codart, bool eslote, string? lote)
            => db.Seriales.Add(new SerialesModel { Numint = numint, Serial = serial, Codart = codart, Provee = 0, Eslote = eslote, Lote = lote ?? "", Gtin = "", Serart = "", Fecven = new DateTime(2027, 1, numint) });

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    [Fact]
    public async Task Las_unidades_y_el_lote_son_la_suma_de_los_movimientos()
    {
        using var db = Base.Nuevo();

        var stock = await SerialesComprobanteHelper.StockAsync(db, [1, 2, 3]);

        Assert.Equal(2m, stock[1].Unidades);
        Assert.Equal(6m, stock[2].Lote);
        Assert.Equal(0m, stock[2].Unidades);
        // Sin movimientos: cero, no falta la clave.
        Assert.Equal(new SerialesComprobanteHelper.StockSerial(0m, 0m), stock[3]);
    }

    [Fact]
    public async Task Con_deposito_solo_cuentan_sus_movimientos()
    {
        using var db = Base.Nuevo();

        var stock = await SerialesComprobanteHelper.StockAsync(db, [1], deposito: 2);

        Assert.Equal(1m, stock[1].Unidades);
    }

    [Fact]
    public async Task Disponibles_son_los_del_articulo_con_stock_y_primero_los_lotes()
    {
        using var db = Base.Nuevo();

        var disponibles = await SerialesComprobanteHelper.DisponiblesAsync(db, "A", 1);

        // 3 no tiene movimientos y 4 ya salió; 5 es de otro artículo.
        Assert.Equal([2, 1], disponibles.Select(d => d.Numint));
        Assert.Equal("L-77", disponibles[0].Serial);
        Assert.Equal(6m, disponibles[0].Cantidad);
        Assert.Equal(1m, disponibles[1].Cantidad);
    }
}
