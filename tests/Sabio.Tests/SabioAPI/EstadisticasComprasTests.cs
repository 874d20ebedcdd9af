/*
 * Builds a throwaway PostgreSQL database with a few sales, returns, articles and one zone, then
 * checks EstadisticasComprasService against it. The Base fixture is built once for the class.
 * Every test reads the same rows through Fabrica, which hands out fresh contexts on that database
 * for any alias. Servicio wires the service to stub scope, cache and configuration services, so
 * each test chooses whether the login is a seller, a customer or neither.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Estadisticas;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Purchase statistics on PostgreSQL: sales add, returns subtract (the code's Signo), the scope
// comes from the login, and a customer's cut-off times come from its zone.
public class EstadisticasComprasTests : IClassFixture<EstadisticasComprasTests.Base>
{
    /// <summary>
    /// Runs once per test class through IClassFixture: it recreates the database, creates only the
    /// tables in Tablas, relaxes NOT NULL and seeds the rows the assertions rely on.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_estadisticas_compras";
        /// <summary>
        /// Only these tables are created; the match needs the quoted name followed by a space, so a
        /// table whose name merely begins with one of these is not picked up.
        /// </summary>
        private static readonly string[] Tablas = { "MOVCONTABLES", "DETMOVCONTABLES", "COMPROBANTES", "CUENTAS", "TIPOCUENTA",
            "ARTICULOS", "MODELO", "MARCA", "ZONAS", "CORTES_REPARTO", "V_DESCUENTOS_X_VTA", "TIPOS_DESCUENTOS" };

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            // Drop and create run from the postgres maintenance database, because a database
            // cannot be dropped while connected to it; WITH (FORCE) ends any sessions still open
            // on it.
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_estadisticas_compras WITH (FORCE)", con).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE sabio_test_estadisticas_compras", con).ExecuteNonQuery();
            }
            using var db = Nuevo();
            // The EF create script is split into statements and only the CREATE TABLE ones for the
            // listed tables run; braces are doubled so ExecuteSqlRaw does not read them as
            // parameter placeholders.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL from every public column that is not part of a key constraint, so the
            // seed below only has to fill the columns the service reads.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "FA", Tipo = 1, Afesal = true, Signo = "+" });
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "TL", Tipo = 1, Afesal = true, Signo = "+" });
            db.Comprobantes.Add(new ComprobantesModel { Codigo = "NC", Tipo = 1, Afesal = true, Signo = "-" });
            db.Tipocuenta.Add(new TipocuentaModel { Numero = 1, Esdeud = true });
            // ALFA and BETA belong to seller 5 and GAMA to seller 6; only ALFA has a zone, which
            // is where the cut-offs come from.
            db.Cuentas.Add(new CuentasModel { Numint = 10, Tipo = 1, Nombre = "ALFA", Vended = 5, Zona = 3 });
            db.Cuentas.Add(new CuentasModel { Numint = 20, Tipo = 1, Nombre = "BETA", Vended = 5 });
            db.Cuentas.Add(new CuentasModel { Numint = 30, Tipo = 1, Nombre = "GAMA", Vended = 6 });
            db.Marca.Add(new MarcaModel { Numero = 1, Nombre = "ACME" });
            db.Marca.Add(new MarcaModel { Numero = 2, Nombre = "OTRA" });
            db.Modelo.Add(new ModeloModel { Numero = 1, Nombre = "M1", Marca = 1 });
            db.Modelo.Add(new ModeloModel { Numero = 2, Nombre = "M2", Marca = 2 });
            db.Articulos.Add(new ArticulosModel { Codigo = "A1", Modelo = 1 });
            db.Articulos.Add(new ArticulosModel { Codigo = "B1", Modelo = 2 });
            db.Zonas.Add(new ZonasModel { Numero = 3, Nombre = "NORTE" });
            // Hours are stored as text: 7:00 is 7 x 60 = 420 minutes and 8:30 is 8 x 60 + 30 =
            // 510, the MinutoCorte values the Resumen test expects.
            db.Cortes_Reparto.Add(new Cortes_RepartoModel { Zona = 3, Turno = "S", Hora = "7:00" });
            db.Cortes_Reparto.Add(new Cortes_RepartoModel { Zona = 3, Turno = "L-V", Hora = "8:30" });
            // Every movement is dated today, so all of them fall in "Este mes" whatever day the
            // tests run.
            var hoy = DateTime.Today;
            // ALFA: an invoice of 1000 (2 x A1 at 100, 5 x B1 at 100), a transfer invoice of 300
            // (3 x A1) and a return of 200 (1 x A1); BETA: 400; GAMA (another seller): 900; an
            // annulled invoice of ALFA is left out.
            foreach (var (asient, compro, ctacte, total, anulado) in new[]
                { (1, "FA", 10, 1000m, false), (2, "TL", 10, 300m, false), (3, "NC", 10, 200m, false), (4, "FA", 20, 400m, false), (5, "FA", 30, 900m, false), (6, "FA", 10, 5000m, true) })
                db.Movcontables.Add(new MovcontablesModel { Asient = asient, Compro = compro, Ctacte = ctacte, Total = total, Fecha = hoy, Fecanu = anulado ? hoy : null });
            // Only asients 1 to 3 get detail lines, so units and brand splits come from ALFA's
            // invoice, transfer and return; the annulled invoice and BETA's and GAMA's invoices
            // have none.
            foreach (var (asient, reglon, codart, cantid) in new[] { (1, (short)1, "A1", 2m), (1, (short)2, "B1", 5m), (2, (short)1, "A1", 3m), (3, (short)1, "A1", 1m) })
                db.Detmovcontables.Add(new DetmovcontablesModel { Asient = asient, Reglon = reglon, Codart = codart, Cantid = cantid, Preuni = 100 });
            db.SaveChanges();
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    /// <summary>
    /// Ignores the alias and always returns a new context on the test database.
    /// </summary>
    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// Taking the fixture makes xUnit build the database before any test runs; the instance itself
    /// is not used.
    /// </summary>
    public EstadisticasComprasTests(Base _) { }

    /// <summary>
    /// The cache stub has no members set and the user carries an Alias claim of test. The scope
    /// stub answers CuentaPropia and VendedorLogueado with the arguments. The configuration stub
    /// returns an empty parameter dictionary.
    /// </summary>
    private static EstadisticasComprasService Servicio(int? cuentaPropia = null, short? vendedor = null) => new(
        new Fabrica(),
        ContabilidadAsientosTests.Doble<ICacheService>.Con(new()),
        new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test") }, "test")) } },
        ContabilidadAsientosTests.Doble<IAlcanceCuentaService>.Con(new()
        {
            ["CuentaPropia"] = _ => cuentaPropia,
            ["VendedorLogueado"] = _ => vendedor,
        }),
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
        {
            ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>()),
        }));

    [Fact]
    public async Task Clientes_DelVendedor_NetoDeDevolucionesYOrdenadoPorFacturado()
    {
        // Seller 5 sees ALFA and BETA but not GAMA. ALFA is 1000 + 300 - 200 = 1100, with the
        // annulled 5000 left out, so it ranks above BETA's 400.
        var r = await Servicio(vendedor: 5).ObtenerClientesAsync(null, null, null);

        Assert.True(r.Success);
        Assert.Equal(new[] { (10, "ALFA", 1100m), (20, "BETA", 400m) },
            r.Data!.Select(c => (c.IdCliente, c.NombreCliente, c.Facturado)).ToArray());
    }

    [Fact]
    public async Task Clientes_ConLoginDeCliente_SeNiega()
    {
        // A customer login on account 10 is refused the client list altogether.
        var r = await Servicio(cuentaPropia: 10).ObtenerClientesAsync(null, null, null);

        Assert.False(r.Success);
    }

    [Fact]
    public async Task Resumen_DelCliente_EsteMesCanalesMarcasYCortes()
    {
        var r = await Servicio(cuentaPropia: 10).ObtenerResumenAsync(new ResumenComprasFiltrosDTO { CompTransferLaboratorio = "TL", MarcasExcluidas = "OTRA" });

        Assert.True(r.Success);
        var mes = r.Data!.Periodos.Single(p => p.Periodo == "Este mes");
        // 1000 + 300 - 200; two sales; units 2 + 3 - 1 (B1's brand is excluded).
        Assert.Equal((1100m, 2, 4m), (mes.Facturado, mes.Comprobantes, mes.Unidades));
        Assert.Equal(200m, r.Data.Desglose.NotasCredito);
        // The channels match the detail lines at 100 each. TL is 3 x 100 = 300; the rest is FA's 2
        // x 100 minus NC's 1 x 100 = 100, and B1's line is dropped along with brand OTRA.
        Assert.Equal(new[] { ("Transfer Laboratorio", 300m), ("Resto", 100m) },
            r.Data.Desglose.Canales.Select(c => (c.Etiqueta, c.Importe)).ToArray());
        Assert.Equal(new[] { "ACME" }, r.Data.Marcas.Select(m => m.Nombre).ToArray());
        // Zone NORTE's cut-offs, the earliest first.
        Assert.Equal(new[] { ("NORTE", "S", 420, 1), ("NORTE", "L-V", 510, 5) },
            r.Data.Cortes.Select(c => (c.Zona, c.Turno, c.MinutoCorte!.Value, c.Dias.Count)).ToArray());
    }
}
