using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.BuhoV2;
using SabioAPI.Services;
using SabioAPI.Services.BuhoV2;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Búho, picking de pedidos: a qué estados puede pasar una línea (preparada, salteada, sin stock) y
/// qué se rechaza antes de tocar la base; cómo se muestra el número del pedido.
/// </summary>
public class BuhoPickingTests
{
    // ISistemaConfigService sin el parámetro PEDPICKING: la empresa no tiene picking configurado.
    public class SinPicking : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? metodo, object?[]? args) =>
            metodo!.Name == nameof(ISistemaConfigService.GetParametrosAsync)
                ? Task.FromResult(new Dictionary<string, ParametrosModel>())
                : throw new NotSupportedException(metodo.Name);
    }

    private static BuhoPedidosService Servicio(bool conSesion = true)
    {
        var claims = conSesion ? new[] { new Claim("Alias", "demo"), new Claim("UserId", "5") } : [];
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, "test")) }
        };
        return new BuhoPedidosService(http, null!, DispatchProxy.Create<ISistemaConfigService, SinPicking>(), null!, null!);
    }

    private static LineaCambioBuhoRequest Cambio(string estado, decimal cantidad = 1) =>
        new() { Estado = estado, Cantidad = cantidad };

    [Theory]
    [InlineData("preparada")]
    [InlineData("salteada")]
    [InlineData("sinstock")]
    [InlineData("sin_stock")]
    [InlineData("  PREPARADA ")]
    public async Task Los_estados_de_linea_validos_pasan_la_validacion(string estado)
    {
        // Aceptado, sigue hasta la configuración del picking, que esta empresa no tiene.
        var r = await Servicio().CambiarLineaAsync(10, 1, Cambio(estado));
        Assert.False(r.Success);
        Assert.Equal("SIN_CONFIG_PICKING", r.Error!.ErrorTitle);
        Assert.Equal(422, r.Error.StatusCode);
    }

    [Theory]
    [InlineData("completo")]
    [InlineData("pendiente")]
    [InlineData("")]
    public async Task Otro_estado_de_linea_se_rechaza(string estado)
    {
        var r = await Servicio().CambiarLineaAsync(10, 1, Cambio(estado));
        Assert.False(r.Success);
        Assert.Equal("DATO_INVALIDO", r.Error!.ErrorTitle);
        Assert.Equal(400, r.Error.StatusCode);
    }

    [Fact]
    public async Task Cantidad_negativa_se_rechaza_y_sin_sesion_no_se_cambia_nada()
    {
        var negativa = await Servicio().CambiarLineaAsync(10, 1, Cambio("preparada", -1));
        Assert.Equal("DATO_INVALIDO", negativa.Error!.ErrorTitle);

        var sinSesion = await Servicio(conSesion: false).CambiarLineaAsync(10, 1, Cambio("preparada"));
        Assert.False(sinSesion.Success);
        Assert.Equal("SESION_VENCIDA", sinSesion.Error!.ErrorTitle);
    }

    [Fact]
    public async Task Sin_picking_configurado_la_lista_queda_vacia_y_tomar_se_rechaza()
    {
        var lista = await Servicio().ListarAsync();
        Assert.Empty(lista.Pedidos);

        var tomar = await Servicio().TomarAsync(10);
        Assert.False(tomar.Success);
        Assert.Equal("SIN_CONFIG_PICKING", tomar.Error!.ErrorTitle);
    }

    [Theory]
    [InlineData("000100000123A", "A-0001-00000123")]
    [InlineData(" 0001000001 ", "0001000001")]
    [InlineData(null, "")]
    public void El_numero_del_pedido_se_muestra_con_letra_y_punto_de_venta(string? nrocom, string esperado)
    {
        Assert.Equal(esperado, BuhoPedidosService.NumeroParaMostrar(nrocom));
    }
}
