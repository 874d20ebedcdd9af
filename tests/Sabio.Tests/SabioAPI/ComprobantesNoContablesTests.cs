using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// Grabación de comprobantes no contables (GrabarNoConAsync): antes de leer la configuración o tocar
// la base exige una cuenta y al menos una línea con artículo; las líneas sin código se descartan.
public class ComprobantesNoContablesTests
{
    private static ComprobantesNoContablesService Servicio()
    {
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMP")])) }
        };
        return new ComprobantesNoContablesService(http, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);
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
}
