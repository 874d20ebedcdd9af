/*
 * Checks what the Búho stock-movement service rejects before it opens the database, and how the
 * voucher code is taken from a parameter's text. The service gets null for its database
 * dependencies and a configuration proxy under which the picking parameters are missing. An
 * adjustment without lines fails with SIN_LINEAS, while one with lines fails for lack of
 * configuration with status 422. A replenishment fails for the same lack of configuration.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.BuhoV2;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.BuhoV2;
using SabioAPI.Services.Comprobantes;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Búho, movimientos de stock (ajuste, reaprovisionamiento): qué se rechaza antes de abrir la base y
/// de qué parte del parámetro sale el comprobante.
/// </summary>
public class BuhoMovimientosTests
{
    private static BuhoMovimientosService Servicio()
    {
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo"), new Claim("UserId", "5")], "test")) }
        };
        // The configuration is a DispatchProxy built on BuhoPickingTests.SinPicking, and the nulls
        // are dependencies these rejections never reach.
        return new BuhoMovimientosService(http, null!, DispatchProxy.Create<ISistemaConfigService, BuhoPickingTests.SinPicking>(), null!,
            new GrabacionIdempotenteService(http), null!);
    }

    [Fact]
    public async Task Sin_APIPOSTLEC_el_ajuste_no_se_graba_y_sin_lecturas_ni_se_mira_la_configuracion()
    {
        var linea = new LineaMovimientoBuhoDTO { Codigo = "A1", Cantidad = 1 };
        // With a line present, the missing APIPOSTLEC parameter makes the adjustment fail with
        // SIN_CONFIG_PICKEO and status 422.
        var sinConfig = await Servicio().AjusteAsync(new AjusteBuhoRequest { Lineas = { linea } });
        Assert.Equal("SIN_CONFIG_PICKEO", sinConfig.Error!.ErrorTitle);
        Assert.Equal(422, sinConfig.Error.StatusCode);

        // An empty request fails with SIN_LINEAS before the configuration is read.
        var vacio = await Servicio().AjusteAsync(new AjusteBuhoRequest());
        Assert.Equal("SIN_LINEAS", vacio.Error!.ErrorTitle);
    }

    [Fact]
    public async Task Sin_APIPOSTAPR_el_reaprovisionamiento_no_se_graba()
    {
        // Origin, destination and a line are all present, so the only reason left to fail is the
        // missing replenishment configuration.
        var r = await Servicio().ReaprovisionamientoAsync(new ReaproBuhoRequest { Origen = "A", Destino = "B", Lineas = { new LineaMovimientoBuhoDTO { Codigo = "A1", Cantidad = 1 } } });
        Assert.False(r.Success);
        Assert.Equal("SIN_CONFIG_REAPRO", r.Error!.ErrorTitle);
    }

    /// <summary>
    /// The trailing space is dropped before the last three letters are taken, giving "LEC".
    /// Lower-case "ajs" comes back upper-case. Text shorter than three letters, or null, gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("stock pickeo APIPOSTLEC ", "LEC")]
    [InlineData("ajs", "AJS")]
    [InlineData("ab", null)]
    [InlineData(null, null)]
    public void El_comprobante_son_las_ultimas_tres_letras_del_parametro(string? texto2, string? esperado)
    {
        Assert.Equal(esperado, BuhoMovimientosService.CodigoComprobante(texto2));
    }
}
