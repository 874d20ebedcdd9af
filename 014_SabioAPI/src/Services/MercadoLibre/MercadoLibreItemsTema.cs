/*
 * Turns item and price notifications into activity entries. The listing id comes from the
 * notification resource, the listing is read from the API, and a fresh snapshot is compared with
 * the one stored in MercadoLibreMapa. The fresh snapshot is saved before the comparison, so the
 * map stays current even when nothing is reported. Changes in state, price, stock and title make
 * up the detail. A hand-made price change under the stock-and-price rule, or a listing under
 * review, raises the result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using QuataTia.DTOs.MercadoLibre;
using System.Linq;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Atiende los avisos de publicaciones y de precios: compara la publicación con lo
/// guardado y arma la actividad con los cambios.
/// </summary>
public sealed class MercadoLibreItemsTema : IMercadoLibreTema
{
    /// <summary>
    /// Used only to uppercase the first letter of the detail.
    /// </summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    private readonly MercadoLibreMapa mapa;

    private readonly MercadoLibreConexiones conexiones;

    public MercadoLibreItemsTema(
        MercadoLibreMapa mapa,
        MercadoLibreConexiones conexiones)
    {
        this.mapa = mapa;
        this.conexiones = conexiones;
    }
    public bool Atiende(string tema)
    {
        return tema == "items" || tema == "items_prices";
    }

    public async Task<MercadoLibreActividadDTO?> AtenderAsync(string alias, MercadoLibreAviso aviso, MercadoLibreApi api, MercadoLibreConexion conexion, CancellationToken ct)
    {
        // Example: "/items/MLA1?attributes=x" drops the query, trims the slashes to "items/MLA1"
        // and takes the second segment, MLA1. With no second segment, the notification's own Id is
        // used.
        string id = aviso.Recurso.Split('?')[0].Trim('/').Split('/').ElementAtOrDefault(1) ?? aviso.Id;

        System.Text.Json.Nodes.JsonNode? bien = await api.LeerAsync($"items/{Uri.EscapeDataString(id)}", ct);
        // A null read is reported as a removed listing and leaves the map untouched.
        if (bien == null)
        {
            return new MercadoLibreActividadDTO
            {
                Resultado = MercadoLibreResultado.Log,
                Que = $"Publicación {id}",
                Detalle = "La publicación ya no está en Mercado Libre."
            };
        }
        // The previous snapshot must be read before Guardar stores the new one, or the comparison
        // would see no change.
        MercadoLibreItemMapa? antes = mapa.Item(alias, conexion.VendedorId, id);
        MercadoLibreItemMapa ahora = MercadoLibreMapa.DesdeItem(bien);
        mapa.Guardar(alias, conexion.VendedorId, ahora);
        await MercadoLibreExtras.AnotarAsync(
            mapa, alias, conexion.VendedorId, api, mapa.Item(alias, conexion.VendedorId, id) ?? ahora, ct);
                
        string que = $"«{MercadoLibreDescriptor.Recortar(ahora.Titulo, 60)}»";
        List<string> cambios = [];
        MercadoLibreResultado resultado = MercadoLibreResultado.OK;
        string? queHacer = null;
        List<MercadoLibreOpcionDTO> opciones = [];

        if (antes == null)
        {
            cambios.Add($"Publicación nueva: {MercadoLibreDescriptor.EstadoPublicacion(ahora.Estado)}, {MercadoLibreDescriptor.Pesos(ahora.Precio)}, stock {ahora.Stock}");
        }
        else
        {
            if (antes.Estado != ahora.Estado)
            {
                cambios.Add(MercadoLibreDescriptor.EstadoPublicacion(antes.Estado) + " → "
                            + MercadoLibreDescriptor.EstadoPublicacion(ahora.Estado) + SubEstado(ahora));
            }
            if (antes.Precio != ahora.Precio)
            {
                cambios.Add("precio " + MercadoLibreDescriptor.Pesos(antes.Precio) + " → " + MercadoLibreDescriptor.Pesos(ahora.Precio));

                MercadoLibreReglasDTO reglas = MercadoLibreVinculos.Reglas(await conexiones.LeerReglasAsync(alias, ct));

                // This is raised only when the rules say the ERP manages stock and price, a sent
                // price is on record, and the live price differs from it. For example, sent 1000
                // and live 1200.
                if (reglas.Manda == MercadoLibreManda.SoloStockYPrecio
                   && ahora.PrecioEnviado != null
                   && ahora.Precio != ahora.PrecioEnviado)
                {
                    resultado = MercadoLibreResultado.Log;
                    queHacer = $"Lo cambiaron desde Mercado Libre: el ERP manda "
                      + $"{MercadoLibreDescriptor.Pesos(ahora.PrecioEnviado)}. "
                      + "Si no decidís, con el próximo cambio del artículo vuelve el precio del ERP.";
                    opciones.Add(new MercadoLibreOpcionDTO
                    {
                        Clave = "reenviar",
                        Texto = $"Volver a {MercadoLibreDescriptor.Pesos(ahora.PrecioEnviado)}"
                    });
                    // The keep option needs a live price. Its Detalle uses invariant format, so
                    // 1200.5 is written "1200.5" whatever the culture.
                    if (ahora.Precio is decimal nuevo)
                    {
                        opciones.Add(new()
                        {
                            Clave = "dejar",
                            Texto = $"Dejar {MercadoLibreDescriptor.Pesos(nuevo)}",
                            Detalle = nuevo.ToString(CultureInfo.InvariantCulture)
                        });
                    }
                }
            }
            if (antes.Stock != ahora.Stock)
            {
                cambios.Add($"stock {antes.Stock} → {ahora.Stock}");
            }
            if (antes.Titulo != ahora.Titulo)
            {
                cambios.Add("cambió el título"); 
            }
        }

        // This check runs last, so a review state overrides the Log result and the guidance set by
        // the price branch. It still produces nothing when no change was recorded.
        if (ahora.Estado == "under_review" 
            || ahora.SubEstados.Any(s => s == "warning" 
            || s == "waiting_for_patch" || s == "held" || s == "forbidden"))
        {
            resultado = MercadoLibreResultado.Problema;
            queHacer = "Mercado Libre la tiene en revisión: abrila en Mercado Libre "
              + "y corregí lo que pide (título, fotos o atributos).";
        }

        if (cambios.Count == 0)
        {
            // With no differences there is no activity, although the snapshot was already saved.
            return null;
        }

        return new MercadoLibreActividadDTO
        {
            Resultado = resultado,
            Que = que,
            Detalle = char.ToUpper(cambios[0][0], Ar) + string.Join(" · ", cambios)[1..] + ".",
            QueHacer = queHacer,
            Recurso = "/items/" + id,
            Opciones = opciones
        };
    }

    /// <summary>
    /// Appends the sub-states in parentheses, translating known codes and keeping unknown ones as
    /// they are. For example, [out_of_stock, x] gives " (sin stock, x)", and an empty list gives an
    /// empty string.
    /// </summary>
    private static string SubEstado(MercadoLibreItemMapa item)
    {
        if (item.SubEstados.Count == 0)
        {
            return string.Empty;
        }
        return " (" + string.Join(", ", item.SubEstados.Select(s => s switch
        {
            "out_of_stock" => "sin stock",
            "paused_by_seller" => "pausada por el vendedor",
            "warning" => "con advertencia",
            "waiting_for_patch" => "esperando una corrección",
            "held" => "retenida para revisar",
            "forbidden" => "dada de baja por Mercado Libre",
            "deleted" => "eliminada",
            "expired" => "vencida",
            _ => s
        })) + ")";
    }
}
