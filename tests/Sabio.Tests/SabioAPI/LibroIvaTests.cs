/*
 * A class fixture, Base, recreates the database once for both tests. It creates only the listed
 * tables, drops NOT NULL from non-key columns, and seeds three voucher types and five entries
 * through Mov. Fabrica gives every alias a new context from Base.Nuevo, and Servicio wires
 * LibroIvaService with a user carrying an Alias claim and a system-config double whose
 * EsUsuarioSupervisorAsync always answers true. Both tests ask for the sales book over the same
 * period; the second adds a point-of-sale filter.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Contabilidad;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// The VAT sales book on PostgreSQL (pg_ctlcluster 15 main start), LibroIvaService: only the vouchers
// that go to the sales book enter it, a credit note subtracts, an annulled voucher shows at zero, and
// the totals add the rows with their sign.
public class LibroIvaTests : IClassFixture<LibroIvaTests.Base>
{
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        private const string Cadena = Servidor + ";Database=sabio_test_libroiva";
        /// <summary>
        /// Names are matched ignoring case, and the closing quote and a space are included so
        /// longer table names are not caught.
        /// </summary>
        private static readonly string[] Tablas = { "MOVCONTABLES", "COMPROBANTES", "ASIENTOS", "CUENTAS", "REGIVA" };

        public Base()
        {
            // Npgsql reads this switch, so it is set before the first connection is opened.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_libroiva WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_libroiva", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Every public column that is NOT NULL and not part of a key loses the constraint, so
            // the seed can leave unrelated columns empty.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            db.Regiva.Add(new RegivaModel { Numero = 1, Nombre = "RESP. INSCRIPTO" });
            // Account 10 is the client of every entry, with VAT regime 1.
            db.Cuentas.Add(new CuentasModel { Numint = 10, Nombre = "CLIENTE SA", Cuit = "30712345679", Regiva = 1 });
            // Libiva 1 puts FAC and NCR in the sales book and Libiva 2 puts FCO in the purchases
            // book; NCR has sign "-", so its rows subtract.
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "FAC", Descri = "FACTURA", Tipo = 1, Libiva = 1, Signo = "+", Etique = "FA" });
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "NCR", Descri = "NOTA DE CREDITO", Tipo = 1, Libiva = 1, Signo = "-", Etique = "NC" });
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "FCO", Descri = "FACTURA COMPRA", Tipo = 2, Libiva = 2, Signo = "-", Etique = "FC" });
            Mov(db, 1, "FAC", new DateTime(2026, 3, 2), 100m, 21m, null);
            Mov(db, 2, "NCR", new DateTime(2026, 3, 9), 50m, 10.5m, null);
            Mov(db, 3, "FCO", new DateTime(2026, 3, 10), 200m, 42m, null);                        // purchases book
            Mov(db, 4, "FAC", new DateTime(2026, 3, 12), 300m, 63m, new DateTime(2026, 3, 13));   // annulled
            Mov(db, 5, "FAC", new DateTime(2026, 4, 1), 80m, 16.8m, null);                        // after the range
            db.SaveChanges();
        }

        /// <summary>
        /// Adds an entry and its voucher row under the same number. Total is neto plus iva, so
        /// entry 1 gives 100 + 21 = 121. Nrocom for entry 1 comes out as "000100000001A", which
        /// keeps that width only while the entry number has one digit.
        /// </summary>
        private static void Mov(Contexto db, int asiento, string compro, DateTime fecha, decimal neto, decimal iva, DateTime? fecanu)
        {
            db.Asientos.Add(new AsientosModel { Numero = asiento, Fecha = fecha, Concep = compro, Compro = compro, Presup = false, Oculta = false });
            db.Movcontables.Add(new MovcontablesModel
            {
                Asient = asiento, Compro = compro, Nrocom = $"00010000000{asiento}A", Ctacte = 10, Fecha = fecha, Moneda = 1,
                Neto1 = neto, Alicu1 = 21m, Iva1 = iva, Total = neto + iva, Fecanu = fecanu, Nrocai = "", Titula = "", Cuit = "", Observ = ""
            });
        }

        /// <summary>
        /// Static, so that Fabrica can open contexts without an instance of the fixture.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    private static LibroIvaService Servicio() => new(
        new Fabrica(),
        new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test") }, "test")) } },
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["EsUsuarioSupervisorAsync"] = _ => Task.FromResult(true) }));

    [Fact]
    public async Task Libro_de_ventas_resta_la_nota_de_credito_y_deja_en_cero_el_anulado()
    {
        var r = await Servicio().ConsultarAsync(new LibroIvaFiltrosDTO
        {
            TipoLibro = 1, FechaDesde = new DateTime(2026, 3, 1), FechaHasta = new DateTime(2026, 3, 31)
        });

        // Entry 3 belongs to the purchases book and entry 5 falls after the range, so entries 1, 2
        // and 4 remain.
        Assert.Equal(new[] { 1, 2, 4 }, r.Filas.Select(f => f.Asiento));
        // The credit note's 50 + 10.5 = 60.5 shows as -60.5, and the annulled 363 shows as 0.
        Assert.Equal(new[] { 121m, -60.5m, 0m }, r.Filas.Select(f => f.Total));
        // Anulado is a blank for live rows and "A" for the annulled one.
        Assert.Equal(new[] { " ", " ", "A" }, r.Filas.Select(f => f.Anulado));
        // Neto is 100 - 50 + 0 = 50, IVA is 21 - 10.5 = 10.5 and the total is 121 - 60.5 = 60.5,
        // so the annulled row adds nothing.
        Assert.Equal(50m, r.TotalNeto);
        Assert.Equal(10.5m, r.TotalIva);
        Assert.Equal(60.5m, r.TotalGeneral);
    }

    [Fact]
    public async Task El_punto_de_venta_filtra_por_la_boca_del_numero_formateado()
    {
        var r = await Servicio().ConsultarAsync(new LibroIvaFiltrosDTO
        {
            TipoLibro = 1, FechaDesde = new DateTime(2026, 3, 1), FechaHasta = new DateTime(2026, 3, 31), PtoVta = "1"
        });

        // "000100000001A" shows as letter, point of sale and number, and point of sale 1 keeps all three rows.
        Assert.Equal(new[] { 1, 2, 4 }, r.Filas.Select(f => f.Asiento));
        // The last character gives the letter A, the first four digits give point of sale 0001,
        // and the next eight give the number 00000001.
        Assert.Equal("A-0001-00000001", r.Filas[0].Nrocom);
    }
}
