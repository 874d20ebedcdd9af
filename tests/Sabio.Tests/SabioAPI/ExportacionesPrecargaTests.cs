/*
 * Builds ExportacionesAdminService on an in-memory SQLite database holding one export, and checks
 * how it turns a grid request into a voucher preload. Armar creates the tables and rows, and
 * Pedido builds a one-row grid. The tests then compare the preload with its cached copy.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.Exportaciones;
using SabioAPI.Services;

namespace Sabio.Tests.SabioAPI;

// Voucher preload from a report's grid (ExportacionesAdminService.PrepararPrecargaAsync): the vouchers come
// from the PARNOC/PARCON COMPRO parameter, each grid row becomes a line, and the result is kept for the
// voucher screen under its id.
public class ExportacionesPrecargaTests
{
    /// <summary>
    /// Every context shares the one open connection; an in-memory SQLite database lives only while
    /// that connection stays open.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private static ExportacionesAdminService Armar()
    {
        var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // Export 1 lists REM and PED in PARNOC and has no PARCON; only REM is a known voucher
            // and only A1 a known article.
            cmd.CommandText = """
                CREATE TABLE EXPORTACIONES (NUMERO INTEGER PRIMARY KEY, PARNOC TEXT, PARCON TEXT);
                CREATE TABLE COMPROBANTES (CODIGO TEXT PRIMARY KEY);
                CREATE TABLE ENTRADAEXPORTACIONES (NUMERO INTEGER PRIMARY KEY, NUMEXP INTEGER, KEY TEXT, TIPO TEXT, OPCION INTEGER, VALDEF TEXT);
                CREATE TABLE ARTICULOS (CODIGO TEXT PRIMARY KEY);
                INSERT INTO EXPORTACIONES VALUES (1, 'COMPRO=REM|PED', NULL);
                INSERT INTO COMPROBANTES VALUES ('REM');
                INSERT INTO ARTICULOS VALUES ('A1');
                """;
            cmd.ExecuteNonQuery();
        }
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA")], "test")) }
        };
        // Dependencies these tests never reach are null. The cache is a real CacheService over a
        // MemoryCache, so the stored preload can be fetched again by id.
        return new ExportacionesAdminService(http, new Fabrica(conexion), null!, null!, null!, null!, null!,
            new CacheService(new MemoryCache(new MemoryCacheOptions())), null!, null!, null!);
    }

    /// <summary>
    /// Cell values arrive as strings and TipoClr gives their type: "3" and "10.5" become decimals,
    /// and "55" becomes an Int32 that ends up as NumintOrigen. CTACTE in the JSON filters becomes
    /// the account.
    /// </summary>
    private static AccionFilasRequestDTO Pedido(string codart) => new()
    {
        Columnas = [new() { Nombre = "CODART", TipoClr = "String" }, new() { Nombre = "CANTID", TipoClr = "Decimal" },
                    new() { Nombre = "PRECIO", TipoClr = "Decimal" }, new() { Nombre = "NUMINT", TipoClr = "Int32" }],
        Filas = [new Dictionary<string, object?> { ["CODART"] = codart, ["CANTID"] = "3", ["PRECIO"] = "10.5", ["NUMINT"] = "55" }],
        Filtros = """{"CTACTE": 7}"""
    };

    [Fact]
    public async Task Arma_los_renglones_de_las_filas_y_guarda_la_precarga()
    {
        var svc = Armar();
        // false picks PARNOC; PED is still listed but flagged invalid, and the preload succeeds.
        var r = await svc.PrepararPrecargaAsync(1, false, Pedido("A1"));

        Assert.True(r.Success, r.ErrorMessage);
        Assert.Equal(["REM", "PED"], r.Comprobantes);
        Assert.Equal(["PED"], r.ComprobantesInvalidos);
        Assert.Equal(7, r.CtaCte);
        var renglon = Assert.Single(r.Renglones);
        Assert.Equal(("A1", 3m, 10.5m, 55), (renglon.CodArt, renglon.Cantidad, renglon.Precio, renglon.NumintOrigen));
        Assert.Null(renglon.Descuento);
        // The cache hands back the same instance that was stored.
        Assert.Same(r, await svc.ObtenerPrecargaAsync(r.Id));
    }

    [Fact]
    public async Task Un_articulo_inexistente_o_un_esquema_sin_comprobante_no_se_precargan()
    {
        var svc = Armar();
        var mal = await svc.PrepararPrecargaAsync(1, false, Pedido("ZZ"));
        Assert.False(mal.Success);
        Assert.Contains("ZZ", mal.ErrorMessage);
        Assert.Empty(mal.Renglones);

        // true picks PARCON, which is null for export 1, so the request fails and names it.
        var sinParcon = await svc.PrepararPrecargaAsync(1, true, Pedido("A1"));
        Assert.False(sinParcon.Success);
        Assert.Contains("PARCON", sinParcon.ErrorMessage);
    }
}
