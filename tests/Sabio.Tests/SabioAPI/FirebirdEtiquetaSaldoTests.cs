/*
 * Builds a fresh Firebird database for each test with ConstruccionFirebird, runs setup statements
 * on a plain FbConnection, and hands the same connection string to the services through Fabrica.
 * ArmarAsync fixes the order: build first, then create the factory, then run the statements the
 * callback returns. The callback gets the factory so it can read the EF model while writing its
 * DDL. One test looks an article up in the catalog by barcode; the other asks CrmCobrosService for
 * an account's balance, with most collaborators passed as null.
 */
using System.Security.Claims;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// On a Firebird company (the EF Firebird provider stand-in on the CI's Firebird 3 server, as FirebirdProveedorTests
/// reaches it, over a database the schema tool builds; V_CATALOGO and MOVCTAS, which it does not build, stand in as a table
/// and a view): an article's second barcode as ETIQUETA (UPPER and || translated), and the collections balance, whose pending
/// list is PostgreSQL SQL.
/// </summary>
public class FirebirdEtiquetaSaldoTests
{
    /// <summary>
    /// The host defaults to localhost and the user to SYSDBA, but SABIO_FB_DIR and ISC_PASSWORD
    /// must be set or building the string throws. Each name gets its own sabio_test_fbchk_ file, so
    /// the two tests never share a database.
    /// </summary>
    private static string Cadena(string nombre) => VolcadoEsquema.Cadena(
        (Environment.GetEnvironmentVariable("SABIO_FB_HOST") ?? "localhost") + ":" + Path.Combine(
            Environment.GetEnvironmentVariable("SABIO_FB_DIR") ?? throw new InvalidOperationException("Falta SABIO_FB_DIR (.ci/run)."),
            "sabio_test_fbchk_" + nombre + ".fdb"),
        Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA",
        Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? throw new InvalidOperationException("Falta ISC_PASSWORD (.ci/run)."));

    /// <summary>
    /// The primary constructor captures the connection string and the alias is ignored.
    /// InEnTandasSqlGeneratorFactory replaces the query SQL generator and SabioModelCustomizer
    /// replaces the model customizer.
    /// </summary>
    private sealed class Fabrica(string cadena) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseFirebird(cadena)
                .ReplaceService<Microsoft.EntityFrameworkCore.Query.IQuerySqlGeneratorFactory, InEnTandasSqlGeneratorFactory>()
                .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    /// <summary>
    /// The callback runs only after the build, so its statements act on the built schema.
    /// </summary>
    private static async Task<Fabrica> ArmarAsync(string nombre, Func<Fabrica, string[]> sql)
    {
        await ConstruccionFirebird.ConstruirAsync(Cadena(nombre), ConstruccionFirebird.CarpetaObjetos(AppContext.BaseDirectory), reemplazar: true, CancellationToken.None);
        var fabrica = new Fabrica(Cadena(nombre));
        await using var cn = new FbConnection(Cadena(nombre));
        await cn.OpenAsync();
        // Statements run one by one, in order, on a single connection, so a later one can rely on
        // an earlier one, such as dropping the constraints before the insert.
        foreach (var s in sql(fabrica))
            await new FbCommand(s, cn).ExecuteNonQueryAsync();
        return fabrica;
    }

    /// <summary>
    /// The only claim is Alias "fb"; there is no user id claim.
    /// </summary>
    private static HttpContextAccessor Usuario() => new()
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "fb")], "test")) }
    };

    [Fact]
    public async Task El_catalogo_encuentra_el_articulo_por_su_segunda_barra_como_etiqueta()
    {
        var fabrica = await ArmarAsync("etiqueta", f =>
        {
            using var db = f.CreateDbContext("fb");
            // The V_CATALOGO columns come from the EF entity: strings become VARCHAR(60), other
            // types keep their mapped column type, and non-nullable columns get DEFAULT 0 so the
            // single insert can leave them out.
            var columnas = db.Model.FindEntityType(typeof(V_CatalogoModel))!.GetProperties().Select(p => p.GetColumnName() + " "
                + (p.ClrType == typeof(string) ? "VARCHAR(60)" : p.GetColumnType()) + (p.IsNullable ? "" : " DEFAULT 0"));
            // BARRAS holds two codes separated by a space; the lookup below searches for the
            // second one.
            return [$"CREATE TABLE V_CATALOGO ({string.Join(", ", columnas)})",
                "INSERT INTO V_CATALOGO (CODART, DESCRI, BARRAS, ESTADO, VTAWEB) VALUES ('A1', 'Agua mineral', '7790001000029 7790001000026', 'TRUE', 1)",
                // The article without its masters: ARTICULOS' foreign keys go first.
                "EXECUTE BLOCK AS DECLARE n VARCHAR(63); BEGIN FOR SELECT TRIM(RDB$CONSTRAINT_NAME) FROM RDB$RELATION_CONSTRAINTS WHERE RDB$RELATION_NAME = 'ARTICULOS' "
                    + "AND RDB$CONSTRAINT_TYPE = 'FOREIGN KEY' INTO :n DO EXECUTE STATEMENT 'ALTER TABLE ARTICULOS DROP CONSTRAINT ' || :n; END",
                "INSERT INTO ARTICULOS (CODIGO, DESCRI, SUBRUB, TIPMOV, IVA, MONEDA) VALUES ('A1', 'Agua mineral', 1, 1, 21, 1)"];
        });
        // The catalog reads through a fresh, empty memory cache, so the result comes from the
        // database.
        var articulos = new ArticulosService(null!, new CacheService(new MemoryCache(new MemoryCacheOptions())), Usuario(), fabrica,
            new StockService(), new StockReglasService(), new PreciosService(null!, fabrica), null!);

        // Assert.Single fails if the second code matches no product or more than one; the one
        // match must be A1.
        Assert.Equal("A1", Assert.Single((await articulos.ObtenerCatalogoAsync(etiqueta: "7790001000026")).ListaProductos).CODART);
    }

    [Fact]
    public async Task El_saldo_de_cobranzas_de_una_cuenta_en_firebird()
    {
        // Account 7 plus a MOVCTAS view over MOVCONTABLES that maps CTACTE to CONTRAC, takes the
        // due date from FECVEN or else FECHA, and puts TOTAL in DEBE and 0 in HABER.
        var fabrica = await ArmarAsync("saldo", _ => ["INSERT INTO CUENTAS (NUMINT, TIPO, NOMBRE, REGIVA, VENDED, PERMISO) VALUES (7, 1, 'Almacén Sur', 1, 1, 0)",
            "CREATE VIEW MOVCTAS (CONTRAC, VENCTO, COMPRANT, DEBE, HABER) AS SELECT CTACTE, COALESCE(FECVEN, FECHA), COMPRO, TOTAL, 0 FROM MOVCONTABLES"]);
        // The config double answers GetConfigComprobanteContableAsync with an empty
        // ComprobanteConfigDTO.
        var cobrosPagos = new CobrosPagosService(Usuario(), fabrica,
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["GetConfigComprobanteContableAsync"] = _ => Task.FromResult(new ComprobanteConfigDTO()) }),
            null!, null!, null!);
        // MercadoPagoConexiones and CrmFacturacion share the same factory, and CrmFacturacion gets
        // the CobrosPagosService built above.
        var servicio = new CrmCobrosService(fabrica, new MercadoPagoConexiones(fabrica, null!, null!, null!), null!, null!, null!, null!, null!,
            null!, null!, null!, new CrmFacturacion(fabrica, null!, cobrosPagos, null!, Usuario()), null!, null!, null!, null!, null!, null!);

        // Only the account name from the balance is checked.
        Assert.Equal("Almacén Sur", (await servicio.SaldoAsync("fb", 7)).Nombre);
    }
}
