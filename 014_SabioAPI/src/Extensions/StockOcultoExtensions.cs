using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace SabioAPI.Extensions;

/// <summary>
/// Oculta el stock en las respuestas a los usuarios para los que está oculto.
/// </summary>
/// <remarks>
/// El pedido se marca en un middleware y la serialización JSON deja de escribir los campos
/// de stock en los pedidos marcados.
/// </remarks>
public static class StockOcultoExtensions
{
    // Clave con la que se marca el pedido cuyo stock no se devuelve.
    private const string ClaveDelPedido = "StockOculto";

    /// <summary>
    /// Marca cada pedido autenticado cuyo stock está oculto. Va después de la autenticación,
    /// porque necesita saber quién pide.
    /// </summary>
    public static IApplicationBuilder UseStockOculto(this IApplicationBuilder app)
    {
        // Must run after authentication; an anonymous request is never marked, so it always gets
        // its stock fields.
        return app.Use(async (context, next) =>
        {
            bool autenticado = context.User?.Identity?.IsAuthenticated ?? false;
            if (autenticado)
            {
                // The visibility lookup runs once per authenticated request, before the rest of
                // the pipeline.
                bool ocultar = await context.RequestServices.GetRequiredService<IVisibilidadStockService>().OcultoAsync();

                if (ocultar)
                {
                    context.Items[ClaveDelPedido] = true;
                }
            }

            await next();
        });
    }

    /// <summary>
    /// Quita el stock del JSON de los pedidos marcados. El resolvedor se reemplaza con uno que
    /// decide en la serialización: las propiedades del stock no se escriben.
    /// </summary>
    public static void SinCamposDeStockOculto(this JsonSerializerOptions opciones, IHttpContextAccessor accesor)
    {
        // Keeps the existing resolver and only adds a modifier, so other customisations of the
        // options survive; with no resolver the default one is used.
        opciones.TypeInfoResolver = (opciones.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver())
            .WithAddedModifier(tipo =>
            {
                if (tipo.Kind != JsonTypeInfoKind.Object)
                {
                    return;
                }
                foreach (var propiedad in tipo.Properties.Where(p => CamposDeStock.Contains(p.Name)))
                {
                    // Checked when each value is written, not when the type metadata is built,
                    // because that metadata is cached and shared by every request. Outside a
                    // request there is no HttpContext, so the field is written.
                    propiedad.ShouldSerialize = (_, _) => accesor.HttpContext?.Items.ContainsKey(ClaveDelPedido) != true;
                }
            });
    }

    /// <summary>
    /// Matched against the JSON property name without regard to case, so "stock" and "STOCK" are
    /// both hidden. A property renamed to something not in this list still gets written.
    /// </summary>
    private static readonly HashSet<string> CamposDeStock = new(StringComparer.OrdinalIgnoreCase)
    {
        "STKDIS", "STKFIS", "STKREA", "STKVIR", "STKEGR", "STKING",
        "Stock", "STOCKS", "StockDisponible", "StockFisico", "StockComprometido", "HayStock",
    };
}
