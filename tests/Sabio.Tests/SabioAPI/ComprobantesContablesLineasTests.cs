/*
 * Runs ComprobantesContablesService.ValidarLineasPantallaVenComAsync against an in-memory Sqlite
 * database seeded with one remito line of 10 units, 4 of which already sit on an accounting line,
 * and checks that a sales line drawn from it may carry the 6 pending but not 7.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// ComprobantesContablesService.ValidarLineasPantallaVenComAsync on Sqlite: a line taken from a non-accounting
// line (remito 500, 10 units, 4 already invoiced) may not carry more than the 6 still pending.
public class ComprobantesContablesLineasTests
{
    /// <summary>
    /// Every context gets the same open connection, because an in-memory Sqlite database lives only
    /// while its connection stays open; the alias is ignored.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private static ComprobantesContablesService Armar()
    {
        var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // Remito line NUMINT 500 has CANTID 10; accounting line (90, 1) has CANTID 4 and is
            // tied to it through DETCONXNOCONXART, so the pending amount is 10 - 4 = 6.
            cmd.CommandText = """
                CREATE TABLE COMPROBANTES (CODIGO TEXT PRIMARY KEY, DESCPR INTEGER);
                CREATE TABLE DETMOVNOCONART (NUMINT INTEGER PRIMARY KEY, CANTID NUMERIC, CTRCOM INTEGER, DESCPR INTEGER);
                CREATE TABLE DETCONXNOCONXART (ASIENT INTEGER, REGLON INTEGER, NUMINT INTEGER, ORICON INTEGER, PRIMARY KEY (ASIENT, REGLON, NUMINT));
                CREATE TABLE DETMOVCONTABLES (ASIENT INTEGER, REGLON INTEGER, CANTID NUMERIC, DESCPR INTEGER, NUMINT INTEGER, PRIMARY KEY (ASIENT, REGLON));
                INSERT INTO COMPROBANTES VALUES ('FCB', 0);
                INSERT INTO DETMOVNOCONART VALUES (500, 10, 500, 0);
                INSERT INTO DETMOVCONTABLES VALUES (90, 1, 4, 0, 1);
                INSERT INTO DETCONXNOCONXART VALUES (90, 1, 500, 1);
                """;
            cmd.ExecuteNonQuery();
        }
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA")], "test")) }
        };
        // Only the factory and the HTTP accessor, whose Alias claim picks the company, are real;
        // the test passes only if validation leaves the null collaborators untouched.
        return new ComprobantesContablesService(new Fabrica(conexion), null!, null!, http, null!);
    }

    private static GrabarVenComRequest Venta(decimal cantidad) => new()
    {
        CodigoComprobante = "FCB",
        Lineas = [new GrabarVenComLineaDTO { Codart = "A1", Cantid = cantidad, NumintOrigen = 500 }],
    };

    [Fact]
    public async Task LineaQueSuperaLoPendienteDelRemito_NoPasa()
    {
        var servicio = Armar();

        Assert.Null(await servicio.ValidarLineasPantallaVenComAsync(Venta(6)));
        // 7 exceeds the 6 pending, and the message is expected to quote that figure.
        Assert.Contains("pendiente (6)", await servicio.ValidarLineasPantallaVenComAsync(Venta(7)));
    }
}
