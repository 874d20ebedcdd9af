using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using SabioAPI.Services;
using SabioDbContext;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// Grabación de comprobantes no contables (GrabarNoConAsync): antes de leer la configuración o tocar
// la base exige una cuenta y al menos una línea con artículo; las líneas sin código se descartan.
public class ComprobantesNoContablesTests
{
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private static ComprobantesNoContablesService Servicio(ISabioDbContextFactory? fabrica = null, ISistemaConfigService? sistema = null)
    {
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMP")])) }
        };
        return new ComprobantesNoContablesService(http, fabrica!, sistema!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);
    }

    private static GrabarNoConRequest Pedido(int ctacte, params string[] codigos) => new()
    {
        CodigoComprobante = " pe ",
        Cabecera = new GrabarNoConCabeceraDTO { Ctacte = ctacte, Fecha = new DateTime(2026, 3, 2) },
        Lineas = codigos.Select(c => new GrabarNoConLineaDTO { Codart = c, Cantid = 1 }).ToList()
    };

    [Fact]
    public async Task Sin_cuenta_no_graba_y_marca_el_campo_cuenta()
    {
        var res = await Servicio().GrabarNoConAsync(Pedido(0, "A1"));
        Assert.Equal("Seleccioná una cuenta para el comprobante.", res.Error);
        Assert.Equal("cuenta", Assert.Single(res.ErroresCampos).Campo);
    }

    [Fact]
    public async Task Lineas_sin_codigo_de_articulo_cuentan_como_comprobante_vacio()
    {
        var request = Pedido(101, "", "  ");
        var res = await Servicio().GrabarNoConAsync(request);
        Assert.Equal("Agregá al menos un artículo al comprobante.", res.Error);
        Assert.Equal("lineas", Assert.Single(res.ErroresCampos).Tab);
        Assert.Equal("PE", request.CodigoComprobante);
    }

    [Fact]
    public async Task Valida_monto_limite_y_cuenta_deshabilitada_antes_de_grabar()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            cmd.CommandText = "CREATE TABLE CUENTAS (NUMINT INTEGER PRIMARY KEY, HABILI INTEGER, CAUSA TEXT); INSERT INTO CUENTAS VALUES (101, 1, 'MOROSO');";
            cmd.ExecuteNonQuery();
        }
        var sistema = ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
        {
            ["GetConfigComprobanteNoContableAsync"] = _ => Task.FromResult(new ComprobanteNoContableConfigDTO { MontoLimite = 100, AceptaMontoCero = true }),
            ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>())
        });
        var request = Pedido(101, "A1");
        request.Cabecera.Total = 150;

        var res = await Servicio(new Fabrica(conexion), sistema).GrabarNoConAsync(request);

        Assert.Equal([$"El total supera el monto límite permitido ({100m:N2}).", "¡Cuenta deshabilitada! MOROSO"], res.ErroresValidacion);
        Assert.Equal("cuenta", res.ErroresCampos[1].Campo);
    }
}
