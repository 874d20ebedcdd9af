using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// La marca de las aplicaciones de Búho y la defensa de la API v2:
/// reconoce los pedidos que vienen de la app y las rutas que la app
/// puede usar.
/// </summary>
public static class BuhoSoloApp
{
    /// <summary>Nombre de la marca dentro del token.</summary>
    public const string Claim = "alcance";

    /// <summary>Valor de la marca para la app de Búho.</summary>
    public const string Valor = "buho";

    /// <summary>
    /// Dice si el pedido llegó de la app de Búho: trae el encabezado
    /// X-Buho-Equipo o un User-Agent que empieza con "okhttp/".
    /// </summary>
    public static bool EsLaApp(HttpRequest pedido)
    {
        // Only the header's presence is checked, not its value; the User-Agent match ignores case.
        return pedido != null
            && (pedido.Headers.ContainsKey("X-Buho-Equipo")
                || pedido.Headers.UserAgent.ToString()
                    .StartsWith("okhttp/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prefijos de las rutas que usa la app de Búho: las de /buho/ y las
    /// que todavía no tienen un controlador propio de v2.
    /// </summary>
    private static readonly string[] Prefijos = new[]
    {
        "/buho/",
        "/codbar/get",
        "/maestroproductos/get",
        "/pedido/cabeceras",
        "/pedido/detalle/",
        "/pedido/cambioestado/",
        "/pedido/cancelar/lineas",
        "/aprovisionamiento/post",
        "/lecturas/post/",
        "/stockxposicion/get/",
        "/ubicacionesart/get",
        "/imagenes/codart/",
        "/images/catalogo/"
    };

    /// <summary>
    /// Rutas puntuales que la app necesita y no entran en los prefijos.
    /// </summary>
    private static readonly string[] Exactas = new[]
    {
        "/test",
        "/cuenta/login"
    };

    /// <summary>
    /// Matches only a numeric order id followed by exactly check or seriales, for example
    /// "/pedido/123/check"; anything after that segment is refused.
    /// </summary>
    private static readonly Regex PedidoViejo = new(
        @"^/pedido/\d+/(check|seriales)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Dice si la ruta que se pidió es parte de la v2 de Búho.</summary>
    public static bool RutaPermitida(PathString ruta)
    {
        // An empty PathString has a null Value; mapping it to empty makes every check fail instead
        // of throwing.
        var valor = ruta.Value ?? string.Empty;

        // All checks ignore case; prefixes ending in "/" still need a following segment, while
        // "/codbar/get" also admits "/codbar/getx".
        return Exactas.Any(e => valor.Equals(e, StringComparison.OrdinalIgnoreCase))
               || Prefijos.Any(p => valor.StartsWith(p, StringComparison.OrdinalIgnoreCase))
               || PedidoViejo.IsMatch(valor);
    }
}
