/*
 * Checks TesoreriaService and LibroBancoService against a PostgreSQL database that Base builds
 * once per class. Base recreates the database, creates only the listed tables from the EF script,
 * drops NOT NULL on columns outside keys, and seeds the rows. The cheque test hands a context
 * straight to the service. The bank book test goes through LibroBancoService, which gets its
 * contexts from Fabrica and reads the alias and user from the claims of a DefaultHttpContext.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Treasury on PostgreSQL: an own cheque's movements (only the issued ones, state 5, with their
// destination's detail) and the bank book's view of an entry (debit/credit per line).
public class TesoreriaTests : IClassFixture<TesoreriaTests.Base>
{
    public sealed class Base : IDisposable
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_tesoreria";
        /// <summary>
        /// Only these tables are taken from the model's create script; queries against any other
        /// table would find it missing.
        /// </summary>
        private static readonly string[] Tablas = { "MOVCHEQUESPRO", "MOVCONTABLES", "TPARTICULARES", "ASIENTOS", "DETASIENTOS", "PLANCUENTAS" };

        public Base()
        {
            // Lets DateTime.Today, which is of local kind, be written to timestamp columns under
            // Npgsql's legacy mapping.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // WITH (FORCE) ends lingering connections. The database outlives the run because
                // Dispose does nothing.
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_tesoreria WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_tesoreria", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // The split on ";\n" yields single statements. Braces are doubled because
            // ExecuteSqlRaw treats {n} as placeholders.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Relaxes NOT NULL on columns outside keys so the seed can omit unneeded fields.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // Destination 3's detail is the text the cheque movement must report. Both
            // Movcontables rows point at it through Destin 3.
            db.Tparticulares.Add(new TparticularesModel { Partic = 3, Detail = "PAGO A PROVEEDOR" });
            // Cheque 100 of chequebook 1: issued (state 5) in entry 20, then deposited (state 1) in entry 21.
            foreach (var (asiento, estado) in new[] { (20, (short)5), (21, (short)1) })
            {
                // Both entries share the same header fields, so only the state on the cheque line
                // tells them apart.
                db.Movcontables.Add(new MovcontablesModel { Asient = asiento, Fecha = DateTime.Today, Compro = "OP", Nrocom = "1", Destin = 3, Total = 50m, Moneda = 1 });
                db.Movchequespro.Add(new MovchequesproModel { Numero = 100, Cheque = 1, Asient = asiento, Reglon = 1, Fecha = DateTime.Today, Estado = estado });
            }
            db.Plancuentas.Add(new PlancuentasModel { Cuenta = "1110", Descri = "BANCO NACION", Moneda = 1 });
            db.Plancuentas.Add(new PlancuentasModel { Cuenta = "2101", Descri = "PROVEEDORES", Moneda = 1 });
            // Concep carries a trailing space, while the expected concept is PAGO without it.
            db.Asientos.Add(new AsientosModel { Numero = 30, Asinum = 30, Fecha = DateTime.Today, Concep = "PAGO ", Tipo = 1, Respon = 7, Presup = false });
            // Entry 30 debits 80 to 2101 and credits 80 to 1110. The account names in PLANCUENTAS
            // are what the bank book must show.
            db.Detasientos.Add(new DetasientosModel { Numero = 30, Reglon = 1, Cuenta = "2101", Tipo = "D", Monto = 80m });
            db.Detasientos.Add(new DetasientosModel { Numero = 30, Reglon = 2, Cuenta = "1110", Tipo = "H", Monto = 80m });
            db.SaveChanges();
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

        public void Dispose() { }
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Ignores the alias and always opens the shared test database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    [Fact]
    public async Task Los_movimientos_del_cheque_propio_son_solo_los_de_emision_con_el_detalle_del_destino()
    {
        using var db = Base.Nuevo();
        // For the seeded cheque, of entries 20 and 21 only 20 has state 5, so exactly one row with
        // the destination's detail is expected.
        var r = await new TesoreriaService(new CacheService(new MemoryCache(new MemoryCacheOptions()))).ConsultarMovChequesPropiosAsync(db, 1, 100);

        var m = Assert.Single(r);
        Assert.Equal(20, m.Asient);
        // The state comes back as text, not as a number.
        Assert.Equal("5", m.Estado);
        Assert.Equal("PAGO A PROVEEDOR", m.Detail);
    }

    [Fact]
    public async Task El_asiento_del_libro_banco_pone_cada_renglon_en_el_debe_o_el_haber_con_el_nombre_de_la_cuenta()
    {
        var servicio = new LibroBancoService(
            new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test"), new Claim("UserId", "7") }, "test")) } },
            new Fabrica(),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()),
            ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new()),
            ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()));

        var r = await servicio.ObtenerAsientoAsync(30);

        Assert.True(r.Success, r.Error?.Detail);
        Assert.Equal(30, r.Numero);
        Assert.Equal("PAGO", r.Concepto);
        Assert.Collection(r.Renglones,
            d => { Assert.Equal("PROVEEDORES", d.NombreCuenta); Assert.Equal(80m, d.Debe); Assert.Equal(0m, d.Haber); },
            h => { Assert.Equal("BANCO NACION", h.NombreCuenta); Assert.Equal(0m, h.Debe); Assert.Equal(80m, h.Haber); });
    }
}
