using System.Globalization;
using System.Text.Json.Nodes;

using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Mercado Libre: contar un aviso en castellano claro.
///
/// «Tema: orders_v2 · Recurso: /orders/2000008834810922» no le dice nada a una persona;
/// «Venta de Juan por $ 12.990 — Pagada» sí. El aviso trae el <em>qué</em> —el id— y no el
/// <em>cuándo</em>: el tema no dice si entró, si cambió —un envío pasó de {@code ready_to_ship} a
/// {@code shipped}— o salió. Por eso se vuelve a preguntar. Aviso que no se traduce —un tema que
/// todavía no existe, o un descriptor que no saben leer— no se esconde: se cuenta tal como vino.
/// </summary>
public sealed class MercadoLibreDescriptor : IMercadoLibreTema
{
    /// <summary>
    /// Fixed es-AR culture, so amounts read with a dot for thousands and a comma for decimals
    /// whatever the server's culture is.
    /// </summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    public bool Atiende( string tema ) {
        

        // Accepting every topic is what lets DescribirAsync fall through to its default line.
        return true; // ML deja suscribir un tema inventado y no avisa: el sobre se cuenta igual, y este le pone el qué.

    }

    public async Task<MercadoLibreActividadDTO> AtenderAsync( string alias, MercadoLibreAviso aviso, MercadoLibreApi api, MercadoLibreConexion conexion, CancellationToken ct ) {
        
        (string que, string detalle) = await DescribirAsync(aviso, api, ct);
        
        

        return new MercadoLibreActividadDTO { Resultado = MercadoLibreResultado.Listo, Que = que, Detalle = detalle };

    }

    /// <summary>
    /// Lo que el aviso enseña, en dos líneas: la venta que se hizo o se movió, la pregunta, la
    /// publicación.
    /// </summary>
    public static async Task<(string Que, string? Detalle)> DescribirAsync( MercadoLibreAviso aviso, MercadoLibreApi api, CancellationToken ct ) {
        
        // The id is escaped before it goes into a path, so a slash or a question mark in it can't
        // change which resource is read.
        string id = Uri.EscapeDataString(aviso.Id);

        switch (aviso.Tema) {
        case "orders_v2" or "orders": {
            JsonNode? orden = await api.LeerAsync($"orders/{id}", ct);

            // A null read means the order is gone, so the line falls back to the raw topic and id
            // rather than failing.
            if (orden is null) return (QueDe(aviso), "La venta ya no está en Mercado Libre.");

            string? comprador = MercadoLibreApp.Texto(orden[ "buyer" ]?[ "nickname" ]);
            JsonArray? items = orden[ "order_items" ] as JsonArray;
            JsonNode? primero = items?.FirstOrDefault();
            string? producto = MercadoLibreApp.Texto(primero?[ "item" ]?[ "title" ]);
            decimal? cantidad = MercadoLibreApp.Numero(primero?[ "quantity" ]);

            // Only the first item is named; the rest are counted. With two lines of 3 and 1 units
            // of a product, this reads "3 × product y 1 más". A missing quantity counts as 1.
            string? que = producto is null ? null : Cantidad(cantidad ?? 1) + " × " + producto + (items is not null && items.Count > 1 ? $" y {items.Count - 1} más" : "");

            // The empty string is passed on purpose so Unir drops the state. A null status still
            // shows "Cambió".
            return ($"Venta de {comprador ?? "un comprador"}", Unir(EstadoVenta(MercadoLibreApp.Texto(orden[ "status" ])) ?? "", que, Pesos(MercadoLibreApp.Numero(orden[ "total_amount" ]))));
        }
        case "questions": {
            JsonNode? pregunta = await api.LeerAsync($"questions/{id}?api_version=4", ct);

            if (pregunta is null) return (QueDe(aviso), "La pregunta ya no está (se borró o la moderó Mercado Libre).");

            // An answered question shows only its state, so the question text is repeated only
            // while it is waiting.
            bool respondida = MercadoLibreApp.Texto(pregunta[ "status" ]) == "ANSWERED";
            
            

            return ($"Pregunta en {MercadoLibreApp.Texto(pregunta[ "item_id" ])}", respondida ? "Respondida" : $"«{Recortar(MercadoLibreApp.Texto(pregunta[ "text" ]), 140)}»");
        }
        case "items": {
            // Only these attributes are requested, so the other fields are never read here.
            JsonNode? publicacion = await api.LeerAsync($"items/{id}?attributes=id,title,status,sub_status,price,available_quantity", ct);

            if (publicacion is null) return (QueDe(aviso), "La publicación ya no está en Mercado Libre.");

            string titulo = $"Publicación «{Recortar(MercadoLibreApp.Texto(publicacion[ "title" ]), 60)}»";

            return (titulo, Unir($"Cambió en Mercado Libre: {EstadoPublicacion(MercadoLibreApp.Texto(publicacion[ "status" ]))}"
                , Pesos(MercadoLibreApp.Numero(publicacion[ "price" ]))
                , MercadoLibreApp.Numero(publicacion[ "available_quantity" ]) is { } stock ? $"stock {Cantidad(stock)}" : null));
        }
        case "messages": {
            /// Tema que solo existe si la app lo suscribió: el aviso trae las fechas del mensaje,
            /// no el texto. Se pregunta el hilo de la venta y se va a buscar el mensaje que llegó.
            JsonNode? hilo = await api.LeerAsync($"messages/{id}?tag=post_sale", ct);

            // The first message in the thread is tried before the top-level text. If neither
            // exists, a generic line is shown.
            string? texto = MercadoLibreApp.Texto((hilo?[ "messages" ] as JsonArray)?.FirstOrDefault()?[ "text" ]) ?? MercadoLibreApp.Texto(hilo?[ "text" ]);

            return ("Mensaje de una venta", texto is null ? "Llegó un mensaje." : $"«{Recortar(texto, 140)}»");
        }
        case "shipments": {
            // This call sends the extra header the shipment read needs. The substatus is read only
            // while the state is ready_to_ship.
            JsonNode? envio = await api.LeerAsync($"shipments/{id}", ct, ("x-format-new", "true"));

            return ($"Envío {aviso.Id}", envio is null ? "El envío ya no está." : EstadoEnvio(MercadoLibreApp.Texto(envio[ "status" ]), MercadoLibreApp.Texto(envio[ "substatus" ])));
        }
        case "claims" or "post_purchase" or "claims_actions": {
            JsonNode? reclamo = await api.LeerAsync($"post-purchase/v1/claims/{id}", ct);

            return ($"Reclamo {aviso.Id}", reclamo is null ? "Cambió un reclamo." : $"{TipoReclamo(MercadoLibreApp.Texto(reclamo[ "type" ]))}: {EstadoReclamo(MercadoLibreApp.Texto(reclamo[ "status" ]))}");
        }
        // An unknown topic is still described, never dropped, because Atiende accepts every topic.
        default:
            return (QueDe(aviso), "Aviso de Mercado Libre.");
        }

    }

    /// <summary>Lo que trae el aviso cuando no se sabe leer: el tema, traducido.</summary>
    public static string QueDe( MercadoLibreAviso aviso ) => aviso.Tema switch {
        "orders_v2" or "orders" => $"Venta {aviso.Id}"
        , "questions" => $"Pregunta {aviso.Id}"
        , "items" => $"Publicación {aviso.Id}"
        , "items_prices" => $"Precio de {aviso.Recurso.Split('/').ElementAtOrDefault(2) ?? aviso.Id}"
        , "messages" => "Mensaje de una venta"
        , "shipments" => $"Envío {aviso.Id}"
        , "claims" or "post_purchase" or "claims_actions" => $"Reclamo {aviso.Id}"
        , "stock-location" or "stock-locations" => "Stock por depósito"
        , "user-products" or "user_products" or "user-products-families" or "user_products_families" => "Producto (User Products)"
        , "public_offers" or "public_candidates" => "Promoción"
        , "price_suggestion" => "Precio sugerido"
        , "item_competition" or "catalog_item_competition_status" => "Competencia en el catálogo"
        , "fbm_stock_operations" => "Movimiento en Full"
        , _ => aviso.Tema
    };

    public static string? EstadoVenta( string? estado ) => estado switch {
        "paid" => "Pagada"
        , "confirmed" => "Confirmada, esperando el pago"
        , "payment_required" => "Esperando el pago"
        , "payment_in_process" => "Pago en revisión"
        , "partially_paid" => "Pagada en parte"
        , "partially_refunded" => "Con un reintegro parcial"
        , "pending_cancel" => "Cancelándose"
        , "cancelled" => "Cancelada"
        , _ => estado ?? "Cambió"
    };

    public static string? EstadoPublicacion( string? estado ) => estado switch {
        "active" => "activa"
        , "paused" => "pausada"
        , "closed" => "finalizada"
        , "under_review" => "en revisión"
        , "inactive" => "inactiva"
        , "payment_required" => "esperando un pago"
        , _ => estado ?? "cambió"
    };

    public static string? EstadoEnvio( string? estado, string? subestado ) => estado switch {
        "pending" => "Pendiente"
        , "handling" => "En preparación"
        , "ready_to_ship" => subestado switch {
            "ready_to_print" => "Listo para imprimir la etiqueta"
            , "printed" => "Etiqueta impresa"
            , "in_pickup_list" or "picked_up" => "En la lista de la colecta"
            , "in_hub" => "En el centro de Mercado Libre"
            , _ => "Listo para despachar"
        }
        , "shipped" => "En camino"
        , "delivered" => "Entregado"
        , "not_delivered" => "No se pudo entregar"
        , "cancelled" => "Cancelado"
        , _ => estado ?? "Cambió"
    };

    public static string? TipoReclamo( string? tipo ) => tipo switch {
        "mediations" => "Reclamo"
        , "return" => "Devolución"
        , "fulfillment" => "Reclamo de Full"
        , "cancel_sale" or "cancel_purchase" => "Cancelación"
        , "change" => "Cambio"
        , _ => "Reclamo"
    };

    public static string? EstadoReclamo( string? estado ) => estado switch {
        "opened" => "abierto"
        , "closed" => "cerrado"
        , _ => estado ?? "cambió"
    };

    /// <summary>
    /// Whole amounts show no decimals and fractional ones show two. In es-AR, 12990 becomes "$
    /// 12.990" and 12990.5 becomes "$ 12.990,50".
    /// </summary>
    public static string? Pesos( decimal? importe ) => importe is null ? null : "$ " + importe.Value.ToString(importe.Value % 1 == 0 ? "#,0" : "#,0.00", Ar);

    /// <summary>
    /// A fraction shows up to two decimals, so 1.5 gives "1,5".
    /// </summary>
    public static string Cantidad( decimal cantidad ) => cantidad.ToString(cantidad % 1 == 0 ? "#,0" : "#,0.##", Ar);

    public static string Recortar( string? texto, int largo ) {
        
        

        // The result is never longer than largo. The cut keeps largo − 1 characters, trims the
        // trailing space and adds one ellipsis. Null and empty both give an empty string.
        return string.IsNullOrEmpty(texto) ? string.Empty : texto.Length <= largo ? texto : texto[..( largo - 1 )].TrimEnd() + "…";
    }

    public static string Unir( params string?[] partes ) {
        
        

        // Blank and null parts are left out, so there is never a stray " · " separator.
        return string.Join(" · ", partes.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

}
