using System.Text.Json.Nodes;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Lo que el aviso no trae de una publicación: el cargo de Mercado Libre y, en el catálogo,
/// cuánto le falta para ganar. Cuesta una llamada por dato, así que se busca solo cuando va a
/// tener uso: el cargo, cuando el precio cambió desde la última vez; el «para ganar», solo en
/// las que compiten en el catálogo y van activas. Lo que se obtiene se anota en el mapa, para no
/// volver a preguntar por una publicación que no cambió.
/// </summary>
public static class MercadoLibreExtras
{
    public static async Task AnotarAsync( MercadoLibreMapa mapa, string alias, long vendedor, MercadoLibreApi api, MercadoLibreItemMapa item, CancellationToken ct ) {
        
        decimal? cargo = null;
        decimal? dePrecio = null;
        decimal? paraGanar = null;
        string? competencia = null;

        // The fee is fetched only when the price differs from the one that last produced it, so an
        // unchanged price costs no call.
        if (item.Precio is > 0 && item.Categoria is not null && item.Tipo is not null && item.CargoDePrecio != item.Precio) {
            try {
                
                

                cargo = (await MercadoLibreTarifas.TarifaAsync(api, item.Precio.Value, item.Categoria, item.Tipo, ct)).Cargo;
                // The price is recorded with the fee, so the next pass sees them as matching and
                // skips the call.
                dePrecio = item.Precio;
            }
            catch (MercadoLibreApiException) {
                /// Sin la tarifa, queda sin cargo.
            }
        }
        
        // The catalog price-to-win is read only for catalog listings that are currently active.
        if (item.Catalogo && item.Estado == "active") {
            try {
                
                JsonNode? ptw = await api.LeerAsync($"items/{Uri.EscapeDataString(item.Id)}/price_to_win?version=v2", ct);
        
                

                competencia = MercadoLibreApp.Texto(ptw?[ "status" ]);
                paraGanar = MercadoLibreApp.Numero(ptw?[ "price_to_win" ]);
            }
            catch (MercadoLibreApiException) {
                /// Sin este dato igual se anota: el cargo no depende del catálogo.
            }
        }

        // The map is written only when something came back. A failed fee with no catalog data
        // leaves the earlier entry untouched.
        if (dePrecio is not null || competencia is not null) mapa.AnotarExtras(alias, vendedor, item.Id, cargo, dePrecio, competencia, paraGanar);
    }
}
