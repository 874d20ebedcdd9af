using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

// Atiende los avisos de reclamos y devoluciones: marca la venta, saca el reintegro
// o la nota de crédito o deja qué hacer a mano (QueHacer). Usa la API
// post-purchase (/claims y sus devoluciones).
public sealed class MercadoLibrePosventaTema : IMercadoLibreTema
{
    // Los motivos de cierre del reclamo que le devuelven la plata al comprador.
    private static readonly HashSet<string> MotivosConReintegro = new()
    {
        "payment_refunded", "partial_refunded", "reimbursed", "low_cost", "prefered_to_keep_product",
        "respondent_timeout", "not_delivered", "rep_resolution", "product_delivered", "coverage_decision", "warehouse_decision",
        "warehouse_timeout", "charged_back"
    };

    private MercadoLibreVentasMapa ventas;
    private MercadoLibreVentasFlujo flujo;
    private MercadoLibreConexiones conexiones;
    public MercadoLibrePosventaTema(MercadoLibreVentasMapa ventas, MercadoLibreVentasFlujo flujo, MercadoLibreConexiones conexiones)
    {
        this.ventas = ventas;
        this.flujo = flujo;
        this.conexiones = conexiones;
    }

    public bool Atiende(string tema) => tema == "claims" || tema == "post_purchase" || tema == "claims_actions";

    public async Task<MercadoLibreActividadDTO> AtenderAsync(string alias, MercadoLibreAviso aviso,
        MercadoLibreApi api, MercadoLibreConexion? conexion, CancellationToken ct)
    {
        // El id del reclamo: el último trozo numérico del recurso o, si no hay, el del aviso.
        string id = (aviso.Recurso.Split('?')[0].Split('/').Reverse()
                        .FirstOrDefault(p => long.TryParse(p, out _)))
                    ?? aviso.Id;
        JsonNode? reclamo = await api.LeerAsync($"post-purchase/v1/claims/{Uri.EscapeDataString(id)}", ct);
        // If the claim cannot be read, an Info entry is returned instead of failing the notice.
        if (reclamo is null)
            return new MercadoLibreActividadDTO
                { Resultado = MercadoLibreResultado.Info, Que = $"Reclamo {id}", Detalle = "Cambió un reclamo." };
        string tipo = MercadoLibreDescriptor.TipoReclamo(MercadoLibreApp.Texto(reclamo["type"]));
        string detalle = $"{tipo}: {MercadoLibreDescriptor.EstadoReclamo(MercadoLibreApp.Texto(reclamo["status"]))}";
        var actividad = new MercadoLibreActividadDTO
        {
            Resultado = MercadoLibreResultado.Ok, Que = $"Reclamo {id}", Detalle = detalle + ".",
            Recurso = "/claims/" + id
        };
        // El reclamo es de una venta: esa fila es la que lo muestra y la que el
        // vendedor atiende. resource_id puede ser la venta o una de sus órdenes;
        // si no calza con ninguna venta, queda solo la actividad.
        string? orden = MercadoLibreApp.Texto(reclamo["resource_id"]);
        MercadoLibreVentaDTO? venta = orden is null ? null
            : this.ventas.Todas(alias).FirstOrDefault(v => v.Id == orden || v.Ordenes.Contains(orden));
        if (venta is null) return actividad;
        // The invoice name is preferred, and the buyer's name is used when it is blank.
        string nombre = string.IsNullOrWhiteSpace(venta.Fiscal?.Nombre) ? venta.Comprador : venta.Fiscal!.Nombre;
        actividad.Que = $"Reclamo de {nombre}";
        // La marca queda en la venta: así se ve sin tener que buscar el reclamo.
        this.ventas.Cambiar(alias, venta.Id, v => v.ConReclamo = true);
        // Las entidades relacionadas dicen si el reclamo trae devolución.
        var relacionadas =
            (reclamo["related_entities"] as JsonArray)?.Select(MercadoLibreApp.Texto)
            .OfType<string>().ToList() ?? new();
        MercadoLibreReglasDTO reglas = MercadoLibreVinculos.Reglas(await this.conexiones.LeerReglasAsync(alias, ct));
        JsonNode? devNodo = null;
        // Si el reclamo trae una devolución, se lee aparte.
        if (relacionadas.Contains("return"))
            devNodo = await api.LeerAsync($"post-purchase/v2/claims/{Uri.EscapeDataString(id)}/returns", ct);
        // Reintegro: el reclamo se cerró con un motivo que devuelve la plata y el
        // mercado no la cubrió.
        bool cerrado = MercadoLibreApp.Texto(reclamo["status"]) == "closed";
        JsonValue? cubiertoPago = reclamo["resolution"]?["applied_coverage"] as JsonValue;
        // applied_coverage counts only as a JSON boolean true. It is false if the field is
        // missing, null or of another type.
        bool cubierto = cubiertoPago is not null && cubiertoPago.TryGetValue(out bool cubiertoValor) && cubiertoValor;
        bool motivoQueDevuelve =
            MotivosConReintegro.Contains(MercadoLibreApp.Texto(reclamo["resolution"]?["reason"]) ?? string.Empty);
        // A refund needs a closed claim, a reason from MotivosConReintegro and no marketplace
        // coverage. It also needs either no return at all or a low_cost return, where the buyer
        // keeps the item, so there is no package to wait for.
        if (cerrado && motivoQueDevuelve && !cubierto && (devNodo is null ||
                MercadoLibreApp.Texto(devNodo["subtype"]) == "low_cost"))
        {
            // Sin devolución física que esperar: se saca el reintegro.
            string? quePago = await this.flujo.ReintegroAsync(alias, venta, id, api, conexion, reglas.NotaCreditoAlDevolver, ct);
            if (quePago is not null)
            {
                actividad.Que = $"Reintegro a {nombre}";
                // quePago comes from the refund flow and is capitalised for the detail. [0] and
                // [1..] assume it is never empty; an empty string would throw here.
                actividad.Detalle = $"{detalle}. {char.ToUpperInvariant(quePago[0])}{quePago[1..]}.";
                // The refund flow reports failure as text starting with "no ". That prefix is the
                // only thing that turns the activity into an Error, so changing the wording there
                // changes the result here.
                if (quePago.StartsWith("no ", StringComparison.Ordinal))
                    actividad.Resultado = MercadoLibreResultado.Error;
                else if (quePago.Contains("a mano"))
                    actividad.QueHacer = "En Ventas, abrí la venta y hacé la nota de crédito del reintegro.";
            }
            return actividad;
        }
        // Sin devolución física no hay nada más que hacer.
        if (devNodo is null || MercadoLibreApp.Texto(devNodo["subtype"]) == "low_cost")
            return actividad;
        MercadoLibreDevolucionDTO devolucion = LeerDevolucion(devNodo, reclamo, id);
        // Si la devolución tiene revisiones (entidad reviews), se leen.
        bool conReviews = (devNodo["related_entities"] as JsonArray)?.Select(MercadoLibreApp.Texto).Contains("reviews") == true;
        // An Id of 0 means the return had no readable id, so its reviews cannot be queried.
        if (conReviews && devolucion.Id > 0)
        {
            JsonNode? rev = await api.LeerAsync($"post-purchase/v1/returns/{devolucion.Id}/reviews", ct);
            devolucion.Revision = Revision(rev);
        }
        // La devolución queda en la venta (la de otro reclamo pasa a las
        // anteriores) y se sigue con la que quedó guardada.
        this.ventas.Cambiar(alias, venta.Id, v => Anotar(v, devolucion));
        // Re-read after Anotar because the stored return can keep Procesada, the credit note and
        // the review from an earlier pass of the same claim. The checks below must see those, not
        // the freshly parsed copy, or a repeated notice would issue a second credit note.
        devolucion = this.ventas.Venta(alias, venta.Id)?.Devolucion ?? devolucion;
        actividad.Que = $"Devolución de {nombre}";
        actividad.Detalle =
            EstadoDevolucion(devolucion.Estado) +
            (devolucion.Destino == "warehouse" ? " (vuelve al depósito de Mercado Libre)" : "") + ".";
        // Only a received return that has not been processed goes on. Any other state only reports
        // progress, so repeated notices for the same claim stop here.
        if (devolucion.Estado != "delivered" || devolucion.Procesada) return actividad;
        // A return to the warehouse is reviewed by the marketplace, so it never waits for the
        // seller's review even when Revisable is set.
        if (devolucion.Revisable && devolucion.Revision is null && devolucion.Destino != "warehouse")
        {
            // Falta revisar el producto: queda el problema en la venta y la tarea a mano.
            this.ventas.Cambiar(alias, venta.Id,
                v => v.Problema = reglas.NotaCreditoAlDevolver
                    ? "Devolución recibida: revisá en Posventa si llegó bien o con problemas (con eso sale la nota de crédito)."
                    : "Devolución recibida: revisá en Posventa si llegó bien o con problemas y hacé la nota de crédito.");
            actividad.QueHacer = "Revisá el producto devuelto en Posventa: si llegó bien o con problemas.";
        }
        else if (!reglas.NotaCreditoAlDevolver)
        {
            // la regla es no sacar la nota sola: queda a mano.
            this.ventas.Cambiar(alias, venta.Id, v => v.Problema = "Devolución recibida: hacé la nota de crédito (la regla no la hace sola).");
            actividad.QueHacer = "En Ventas, abrí la venta y hacé la nota de crédito.";
        }
        else
        {
            // Se hace la nota de crédito sobre la venta como quedó arriba.
            string quePaso = await this.flujo.DevolucionAsync(alias, this.ventas.Venta(alias, venta.Id) ?? venta, conexion, ct);
            // Same non-empty assumption and "no " failure convention as for the refund text.
            actividad.Detalle += $" {char.ToUpperInvariant(quePaso[0])}{quePaso[1..]}.";
            if (quePaso.StartsWith("no ", StringComparison.Ordinal))
                actividad.Resultado = MercadoLibreResultado.Error;
        }
        return actividad;
    }

    /// <summary>
    /// Keeps at most one current return per sale. A return from a different claim moves to
    /// Anteriores, while one from the same claim replaces the old one and inherits its processing
    /// state.
    /// </summary>
    private static void Anotar(MercadoLibreVentaDTO venta, MercadoLibreDevolucionDTO nueva)
    {
        // The processing fields always come from the stored copy, because the API never carries
        // them. The review is taken over only if the new read found none.
        void Conservar(MercadoLibreDevolucionDTO de, MercadoLibreDevolucionDTO a)
        {
            a.Procesada = de.Procesada; a.NotaCredito = de.NotaCredito; a.NotaCreditoAsiento = de.NotaCreditoAsiento; a.StockVolvio = de.StockVolvio;
            a.Revision ??= de.Revision;
        }
        // Si la del mismo reclamo (sin reintegro) quedó en anteriores, se conserva
        // lo hecho y se reemplaza ahí.
        int puesta = venta.Anteriores.FindIndex(a => a.Reintegro is null && a.ReclamoId == nueva.ReclamoId);
        if (puesta >= 0)
        {
            Conservar(venta.Anteriores[puesta], nueva);
            venta.Anteriores[puesta] = nueva;
            return;
        }
        var vieja = venta.Devolucion;
        if (vieja is not null)
        {
            if (vieja.ReclamoId == nueva.ReclamoId) Conservar(vieja, nueva);
            else venta.Anteriores.Add(vieja);
        }
        venta.Devolucion = nueva;
    }

    // La revisión: si alguna línea falló (con motivo del vendedor, fallida, no se
    // puede vender, se descarta o falta) es falla; si alguna salió bien o cerró,
    // está bien; si no, todavía no.
    public static string? Revision(JsonNode? nodo)
    {
        var revisiones = (nodo?["reviews"] as JsonArray)?.OfType<JsonNode>()
            .SelectMany(r => (r["resource_reviews"] as JsonArray)?.OfType<JsonNode>() ?? Array.Empty<JsonNode>()).ToList() ?? new();
        // With no review lines there is no verdict yet. null means pending, as it does when no
        // line has a result.
        if (revisiones.Count == 0) return null;
        // Failure takes precedence: one failed line makes the whole return "falla" even if others
        // succeeded.
        if (revisiones.Any(r =>
                !string.IsNullOrEmpty(MercadoLibreApp.Texto(r["seller_reason"])) ||
                MercadoLibreApp.Texto(r["status"]) == "failed" ||
                MercadoLibreApp.Texto(r["product_condition"]) is "unsaleable" or "discard" or "missing"))
            return "falla";
        bool hayResultado = revisiones.Any(r =>
            MercadoLibreApp.Texto(r["seller_status"]) == "success" ||
            MercadoLibreApp.Texto(r["status"]) == "success" ||
            MercadoLibreApp.Texto(r["stage"]) is "closed" or "timeout");
        return hayResultado ? "ok" : null;
    }

    public static MercadoLibreDevolucionDTO LeerDevolucion(JsonNode nodo, JsonNode? reclamo, string reclamoId)
    {
        // El envío de vuelta (type return) dice a dónde va la devolución.
        var envios = nodo["shipments"] as JsonArray;
        var envio = envios?.OfType<JsonNode>().FirstOrDefault(e => MercadoLibreApp.Texto(e["type"]) == "return");
        // Las acciones que el reclamo le ofrece al vendedor.
        var acciones = (reclamo?["players"] as JsonArray)?.OfType<JsonNode>()
            .Where(p => MercadoLibreApp.Texto(p["role"]) is "respondent" or "seller" || MercadoLibreApp.Texto(p["type"]) == "seller")
            .SelectMany(p => p["available_actions"] as JsonArray ?? new JsonArray())
            .Select(a => MercadoLibreApp.Texto(a?["action"])).OfType<string>().ToList() ?? new();
        return new MercadoLibreDevolucionDTO
        {
            Id = (long)(MercadoLibreApp.Numero(nodo["id"]) ?? 0),
            ReclamoId = reclamoId,
            Estado = MercadoLibreApp.Texto(nodo["status"]) ?? string.Empty,
            Destino = MercadoLibreApp.Texto(envio?["destination"]?["name"]),
            Tipo = MercadoLibreApp.Texto(nodo["subtype"]),
            Unidades = (nodo["orders"] as JsonArray)?.OfType<JsonNode>().Select(o => new MercadoLibreOpcionDTO
                {
                    // Cada orden devuelta: la publicación, cuántas unidades y su
                    // variante, si tiene.
                    Clave = MercadoLibreApp.Texto(o["item_id"]) ?? string.Empty,
                    Texto = (MercadoLibreApp.Numero(o["return_quantity"]) ?? 0).ToString(CultureInfo.InvariantCulture),
                    Detalle = MercadoLibreApp.Texto(o["variation_id"])?.Length > 0 && MercadoLibreApp.Texto(o["variation_id"]) != "null"
                        ? MercadoLibreApp.Texto(o["variation_id"]) : null
                }).Where(u => u.Clave.Length > 0).ToList() ?? new(),
            // Se puede revisar si el reclamo le ofrece al vendedor revisar la devolución.
            Revisable = acciones.Contains("return_review_ok") || acciones.Contains("return_review_fail")
        };
    }

    /// <summary>
    /// Unknown states are still shown, with the raw code after the prefix.
    /// </summary>
    public static string EstadoDevolucion(string estado) => estado switch
    {
        "pending" or "label_generated" => "Devolución iniciada: el comprador todavía no la despachó",
        "scheduled" => "Devolución con retiro programado",
        "shipped" or "pending_delivered" => "Devolución en camino",
        "delivered" => "Devolución recibida",
        "not_delivered" => "La devolución no se entregó",
        "return_to_buyer" => "La devolución vuelve al comprador",
        "cancelled" or "pending_cancel" => "Devolución cancelada",
        "expired" or "pending_expiration" => "Devolución vencida",
        "pending_failure" or "failed" => "La devolución no se pudo iniciar",
        _ => "Devolución: " + estado
    };
}
