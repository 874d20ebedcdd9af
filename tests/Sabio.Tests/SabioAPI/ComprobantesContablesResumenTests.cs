/*
 * Drives the sales summary and total of ComprobantesContablesService over an in-memory Sqlite
 * database, with the configuration and perceptions services replaced by doubles keyed by method
 * name. One sale of 2 units at 121 with VAT included, 21% VAT and a 10% line discount is priced
 * plainly, with a 50% general discount and as a quote; a saved asiento is also read back by
 * comprobante code.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// ComprobantesContablesService on Sqlite: the sales summary strips VAT from prices that include it,
// takes the line discount as a percentage, then the header's general discount, and adds the
// perceptions; a quote carries no VAT. The saved collection is read back from its asiento.
public class ComprobantesContablesResumenTests
{
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    /// <summary>
    /// The presupuesto flag only reaches the configuration double's EsPresupuesto, so both kinds
    /// share the same data.
    /// </summary>
    private static (ComprobantesContablesService Servicio, Fabrica Fabrica) Armar(bool presupuesto)
    {
        var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // COMPRO is stored as 'RCO ' with a trailing space, which the lookup by 'RCO' is still
            // expected to match.
            cmd.CommandText = """
                CREATE TABLE ARTICULOS (CODIGO TEXT PRIMARY KEY, TIPPRO INTEGER, PERCEP TEXT);
                CREATE TABLE MOVCONTABLES (ASIENT INTEGER PRIMARY KEY, COMPRO TEXT, CTACTE INTEGER, FECHA TEXT, MONEDA INTEGER,
                    TASA NUMERIC, DESCUE NUMERIC, TOTAL NUMERIC);
                INSERT INTO ARTICULOS VALUES ('A1', 3, 'P1');
                INSERT INTO MOVCONTABLES VALUES (77, 'RCO ', 12, '2026-03-02 00:00:00', 1, 1, 0, 1500);
                """;
            cmd.ExecuteNonQuery();
        }
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA")], "test")) }
        };
        var config = ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
        {
            [nameof(ISistemaConfigService.GetConfigComprobanteContableAsync)] = _ => Task.FromResult(new ComprobanteConfigDTO { Tipo = 1, EsPresupuesto = presupuesto }),
        });
        // Las percepciones las calcula su propio servicio: acá dan 5 y se mira qué líneas le llegan.
        var percepciones = ContabilidadAsientosTests.Doble<IPercepcionesService>.Con(new()
        {
            [nameof(IPercepcionesService.CalcularAsync)] = a =>
            {
                // The double receives the call's arguments as an array and reads the second as the
                // request; Single throws if more than one line reaches it.
                var pedido = (CalcularPercepcionesRequest)a![1]!;
                // TIPPRO 3 exists only in the ARTICULOS row for A1, so a 5 in the result shows the
                // service filled each line's Tippro from the article.
                return Task.FromResult(new CalcularPercepcionesResponse { RetIva = pedido.Lineas.Single().Tippro == 3 ? 5m : 0m });
            },
        });
        var fabrica = new Fabrica(conexion);
        return (new ComprobantesContablesService(fabrica, config, percepciones, http, null!), fabrica);
    }

    private static GrabarVenComRequest Venta(decimal pordes) => new()
    {
        CodigoComprobante = "FCB",
        Cabecera = new GrabarVenComCabeceraDTO { Cuenta = 12, Pordes = pordes },
        Lineas = [new GrabarVenComLineaDTO { Codart = "A1", Cantid = 2, Preuni = 121, Iva = 21, Descue = 10, DiscriminaIva = false }],
    };

    [Fact]
    public async Task Resumen_SacaElIvaDelPrecioDescuentaYSumaPercepciones()
    {
        var (servicio, fabrica) = Armar(presupuesto: false);

        var r = await servicio.CalcularResumenVentaAsync(Venta(0), fabrica.CreateDbContext("EMPRESA"));

        // Worked figures: 121 / 1.21 = 100 per unit, times 2 gives 200 net; 10% of that is 20; VAT
        // is 21% of 180, 37.8; total 180 + 37.8 + 5 perceptions = 222.8.
        Assert.Equal(200m, r.Neto);
        Assert.Equal(20m, r.Descuento);
        Assert.Equal(37.8m, r.Iva);
        Assert.Equal(222.8m, r.Total);
    }

    [Fact]
    public async Task Total_ConDescuentoGeneral_LoAplicaSobreNetoEIva()
    {
        var (servicio, _) = Armar(presupuesto: false);

        // With Pordes 50 the 180 becomes 90 and its VAT 18.9, so 90 + 18.9 + 5 = 113.9; the
        // perceptions are not halved.
        Assert.Equal(113.9m, await servicio.CalcularTotalVentaAsync(Venta(50)));
    }

    [Fact]
    public async Task Resumen_DeUnPresupuesto_NoLlevaIva()
    {
        var (servicio, fabrica) = Armar(presupuesto: true);

        var r = await servicio.CalcularResumenVentaAsync(Venta(0), fabrica.CreateDbContext("EMPRESA"));

        // The quote reports no VAT yet keeps the same 222.8 total as the invoice.
        Assert.Equal(0m, r.Iva);
        Assert.Equal(222.8m, r.Total);
    }

    [Fact]
    public async Task Grabado_LeeLaCabeceraDelAsientoYSinElComprobanteDa404()
    {
        var (servicio, _) = Armar(presupuesto: false);

        var leido = await servicio.ObtenerComprobanteContableGrabadoAsync("RCO", 77);
        // OPA does not match the asiento's comprobante, so reading asiento 77 under it is expected
        // to fail with 404.
        var otro = await servicio.ObtenerComprobanteContableGrabadoAsync("OPA", 77);

        Assert.True(leido!.Success);
        Assert.Equal(12, leido.Datos!.Cuenta);
        Assert.Equal(1500m, leido.Datos.MontoTotal);
        Assert.Equal(404, otro!.Error!.StatusCode);
    }
}
