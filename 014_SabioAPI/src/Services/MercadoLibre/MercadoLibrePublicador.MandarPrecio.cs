/*
 * Sends one manually confirmed price to a Mercado Libre item outside the regular run. It gets the
 * account's API client and reads the item from the local map. The body sets the price on the item
 * or, when the map shows variations, the same price on every variation, and CambiarAsync writes
 * it. A rejection flagged Definitivo comes back as a message for the user; other exceptions
 * propagate. A null return means success: the map records the sent price and, unless registrar is
 * false, an Ok activity entry is logged.
 */
using System.Globalization;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

//!el envío puntual del precio confirmado a mano
public sealed partial class MercadoLibrePublicador
{
    public async Task<string?> MandarPrecioAsync(string alias, string itemId, decimal precio,
        CancellationToken ct = default, bool registrar = true)
    {
        var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
        var item = _mapa.Item(alias, conexion.VendedorId, itemId);
        // An item that is not in the map (null) gets the flat price body, the same as an item with
        // no variations.
        object cuerpo = item is { Variantes.Count: > 0 }
            ? new Dictionary<string, object?>
            {
                ["variations"] = item.Variantes.Select(v =>
                    new Dictionary<string, object?> { ["id"] = v.Id, ["price"] = precio })
                    .ToList()
            }
            : new Dictionary<string, object?> { ["price"] = precio };
        try
        {
            await api.CambiarAsync($"items/{Uri.EscapeDataString(itemId)}", cuerpo, ct);
        }
        catch (MercadoLibreApiException ex) when (ex.Definitivo)
        {
            return "Mercado Libre no aceptó el precio: " + ex.Mensaje + ". " + QueHacer(ex);
        }
        // The map is updated only after Mercado Libre accepted the change, and the stock argument
        // is null because only the price was sent.
        _mapa.AnotarEnvio(alias, conexion.VendedorId, itemId, precio, null);
        if (!registrar) return null;

        var ar = CultureInfo.GetCultureInfo("es-AR");
        _actividad.Registrar(alias, new MercadoLibreActividadDTO
        {
            Sentido = MercadoLibreSentido.HaciaMercadoLibre,
            Resultado = MercadoLibreResultado.Ok,
            Que = item is null ? $"Precio de {itemId}"
                : $"«{MercadoLibreDescriptor.Recortar(item.Titulo, 60)}»",
            Detalle = $"Precio {Pesos(item?.Precio, ar)} → {Pesos(precio, ar)}, confirmado a mano.",
            Evento = "items",
            Recurso = $"/items/{itemId}"
        });
        return null;
    }
}
