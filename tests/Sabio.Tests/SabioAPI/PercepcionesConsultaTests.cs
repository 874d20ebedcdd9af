/*
 * Booked-perception tests against PostgreSQL. The shared Base fixture creates the ten listed model
 * tables once, relaxes non-key NOT NULL columns and seeds accounts, voucher types, taxes, a chart
 * entry, the IVABANCOS parameter, four accounting headers, two tax details and one bank-book row.
 * Servicio wires the service to that database through a context factory, and a config Doble
 * answers the supervisor check, which decides whether the branch filter applies. Each test asks
 * for Tipo 2 and checks rows, signs, perception columns and totals against the seed.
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

// Booked perceptions (PercepcionesConsultaService) on PostgreSQL: only vouchers of the asked type marked with
// perception enter, a "-" voucher counts negative, the perception comes from DETIMPUESTOS by tax type, bank-book
// rows take the IVABANCOS voucher code, and a non-supervisor sees only the installation's branch.
public class PercepcionesConsultaTests : IClassFixture<PercepcionesConsultaTests.Base>
{
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        private const string Cadena = Servidor + ";Database=sabio_test_percepciones";
        /// <summary>
        /// Only CREATE TABLE statements for these names run; the SUCURSAL and MOVTES rows are added
        /// later with raw SQL.
        /// </summary>
        private static readonly string[] Tablas = { "MOVCONTABLES", "COMPROBANTES", "CUENTAS", "DETIMPUESTOS", "IMPUESTOS", "DETASIENTOS", "SUCURSAL", "MOVTES", "PLANCUENTAS", "PARAMETROS" };

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_percepciones WITH (FORCE)", con).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE sabio_test_percepciones", con).ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL from every non-key column in the public schema, so the seed rows can
            // leave most columns unset.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // The test expects rows for account 10 to report identification 80 and rows for
            // account 11 to report 96.
            db.Cuentas.Add(new CuentasModel { Numint = 10, Nombre = "PROVEEDOR SA", Cuit = "30712345679", Identi = 1 });
            db.Cuentas.Add(new CuentasModel { Numint = 11, Nombre = "ALBERTO PEREZ", Cuit = "20111222", Identi = 3 });
            // FCO and NCC are Tipo 2 with Percep 1, and NCC's "-" sign makes its amounts come back
            // negated; RCO has Percep 0 and is left out.
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "FCO", Descri = "FACTURA COMPRA", Tipo = 2, Percep = 1, Signo = "+" });
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "NCC", Descri = "CREDITO COMPRA", Tipo = 2, Percep = 1, Signo = "-" });
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "RCO", Descri = "REMITO COMPRA", Tipo = 2, Percep = 0, Signo = "+" });
            // Tax number 2 has Tipo 2, and its DETIMPUESTOS amounts land in PercepcionIibb.
            db.Impuestos.Add(new ImpuestosModel { Numero = 2, Nombre = "IIBB BS.AS.", Tipo = 2, Tipcom = 2, Cuenta = "113102" });
            db.Impuestos.Add(new ImpuestosModel { Numero = 5, Nombre = "PERC. IVA", Tipo = 1, Tipcom = 2, Cuenta = "113101" });
            // Chart account 113101 is flagged as a perception; the MOVTES row posted to it comes
            // out as PercepcionIva.
            db.Plancuentas.Add(new PlancuentasModel { Cuenta = "113101", Descri = "PERCEPCION IVA", Percep = true });
            // Texto1 has a trailing space, while the bank row's Compro is expected as "IVB", so
            // the code is trimmed.
            db.Parametros.Add(new ParametrosModel { Empres = 1, Codigo = "IVABANCOS", Texto1 = "IVB " });
            // Asientos 1 to 3 belong to account 10 in branch 1, and asiento 4 to account 11 in
            // branch 2.
            Mov(db, 1, "FCO", 10, 1, 1000m);
            Mov(db, 2, "NCC", 10, 1, 200m);
            Mov(db, 3, "RCO", 10, 1, 500m);
            Mov(db, 4, "FCO", 11, 2, 300m);
            // Asiento 1 carries 30 of tax 2 and asiento 2 carries 6; asiento 4 has none.
            db.Detimpuestos.Add(new DetimpuestosModel { Asiento = 1, Numimp = 2, Monto = 30m });
            db.Detimpuestos.Add(new DetimpuestosModel { Asiento = 2, Numimp = 2, Monto = 6m });
            // Saved before the raw inserts below, which write SUCURSAL and MOVTES straight through
            // SQL.
            db.SaveChanges();
            // The only SUCURSAL row is code 1; without supervisor rights only branch 1 movements,
            // asientos 1 and 2, come back.
            db.Database.ExecuteSqlInterpolated($"INSERT INTO \"SUCURSAL\" (\"CODIGO\") VALUES ({(short)1})");
            // Bank-book row on the perception account for 15, which the second test expects as the
            // IVA perception.
            db.Database.ExecuteSqlInterpolated($"INSERT INTO \"MOVTES\" (\"ASIENT\", \"NUMINT\", \"CUENTA\", \"SUCURS\", \"FECHA\", \"COMPRO\", \"NROCOM\", \"MONTO\") VALUES (9, 10, '113101', {(short)1}, {new DateTime(2026, 3, 20)}, 'LIB', '77', 15)");
        }

        /// <summary>
        /// The day of month equals the asiento number, so one holder's rows sort by asiento; IVA is
        /// 21% of the net and the total is the net times 1.21.
        /// </summary>
        private static void Mov(Contexto db, int asiento, string compro, int cuenta, short unineg, decimal neto) =>
            db.Movcontables.Add(new MovcontablesModel
            {
                Asient = asiento, Compro = compro, Nrocom = $"000{asiento}", Ctacte = cuenta, Numtit = cuenta, Unineg = unineg,
                Fecha = new DateTime(2026, 3, asiento), Moneda = 1, Neto1 = neto, Iva1 = neto * 0.21m, Total = neto * 1.21m,
                Titula = cuenta == 10 ? "PROVEEDOR SA" : "ALBERTO PEREZ", Cuit = "", Observ = ""
            });

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// supervisor sets what EsUsuarioSupervisorAsync returns; it is true by default, so no branch
    /// filter applies.
    /// </summary>
    private static PercepcionesConsultaService Servicio(bool supervisor = true) => new(
        new Fabrica(),
        new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test") }, "test")) } },
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["EsUsuarioSupervisorAsync"] = _ => Task.FromResult(supervisor) }));

    [Fact]
    public async Task Compras_con_percepcion_restan_el_credito_y_toman_la_percepcion_contabilizada()
    {
        var r = await Servicio().ConsultarAsync(new PercepcionesFiltrosDTO { Tipo = 2 });

        Assert.True(r.Success);
        // Ordered by Titular: ALBERTO PEREZ (4) first, then PROVEEDOR SA by date (1, 2); the remito (3) has no perception mark.
        Assert.Equal(new[] { 4, 1, 2 }, r.Filas.Select(f => f.Asiento));
        // NCC's 200 comes back as -200 because of its "-" sign.
        Assert.Equal(new[] { 300m, 1000m, -200m }, r.Filas.Select(f => f.Neto));
        // Asiento 4 has no DETIMPUESTOS row and gives 0, and asiento 2's 6 is negated.
        Assert.Equal(new[] { 0m, 30m, -6m }, r.Filas.Select(f => f.PercepcionIibb));
        Assert.Equal(new short[] { 96, 80, 80 }, r.Filas.Select(f => f.Identificacion));
        // 30 - 6 = 24.
        Assert.Equal(24m, r.TotalIibb);
    }

    [Fact]
    public async Task Libro_de_banco_toma_el_comprobante_de_IVABANCOS_y_va_a_percepcion_de_iva()
    {
        // IncluyeLibroBanco adds the MOVTES row; without it the first test sees only three rows.
        var r = await Servicio().ConsultarAsync(new PercepcionesFiltrosDTO { Tipo = 2, IncluyeLibroBanco = true });

        var banco = Assert.Single(r.Filas, f => f.EsLibroBanco);
        Assert.Equal("IVB", banco.Compro);
        Assert.Equal(15m, banco.PercepcionIva);
        Assert.Equal(15m, r.TotalIva);
    }

    [Fact]
    public async Task Sin_supervisor_solo_se_ven_los_movimientos_de_la_sucursal()
    {
        var r = await Servicio(supervisor: false).ConsultarAsync(new PercepcionesFiltrosDTO { Tipo = 2 });

        // Asiento 4 is in branch 2 and drops out, and the remito stays out as before.
        Assert.Equal(new[] { 1, 2 }, r.Filas.Select(f => f.Asiento));
    }
}
