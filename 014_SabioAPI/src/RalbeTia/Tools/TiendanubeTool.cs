/*
 * Exposes a Tiendanube store to a chat agent as one tool with two actions. `ver` reads store data
 * through the injected services and formats it. `previa` turns a list of requested operations into
 * a readable preview without writing anything. ExecuteAsync first runs the permission check and
 * then dispatches; any ArgumentException raised while parsing or reading becomes an error result.
 * For `previa`, ArmarAsync reads the current state for each operation and returns a
 * TiendanubeAgente.Operacion that holds a label and a deferred delegate doing the write. The list
 * is stored in TiendanubeAgente.Previas, and Resultado turns each delegate's service response into
 * short text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.Tiendanube;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Lo mismo que la app de Tiendanube, desde el chat.
/// <c>ver</c> lee (estado, pedidos, publicaciones, devoluciones, cupones, mayoristas, carritos, links,
/// compradores, páginas, blog, mails, actividad) y <c>previa</c> lee lo actual en Tiendanube y te lo muestra
/// antes de aplicar nada; <c>tiendanube_aplicar</c> graba lo mismo que haría la app a mano.</summary>
public sealed class TiendanubeTool : IAgentTool
{
    /// <summary>
    /// Used twice: for the permission check in ExecuteAsync, and to build the store's base URL from
    /// the current request when showing `estado`.
    /// </summary>
    private readonly IHttpContextAccessor _http;
    /// <summary>
    /// Only passed through to TiendanubeAgente.SinPermisoAsync for the permission check.
    /// </summary>
    private readonly ISistemaConfigService _sistema;
    /// <summary>
    /// The services below split the store by area: connection and activity, orders, catalogue,
    /// promotions, buyers and carts, payment links, and content. Each `ver` case and each `hacer`
    /// case talks to exactly one of them.
    /// </summary>
    private readonly ITiendanubeService _tienda;
    private readonly ITiendanubePedidosService _pedidos;
    private readonly ITiendanubeCatalogoService _catalogo;
    private readonly ITiendanubePromocionesService _promociones;
    private readonly ITiendanubeClientesService _clientes;
    private readonly ITiendanubeLinksService _links;
    private readonly ITiendanubeContenidoService _contenido;

    /// <summary>Nombre de la herramienta.</summary>
    public const string ToolName = "tiendanube";

    /// <summary>
    /// Constructor.
    /// </summary>
    public TiendanubeTool(IHttpContextAccessor http, ISistemaConfigService sistema, ITiendanubeService tienda, ITiendanubePedidosService pedidos, ITiendanubeCatalogoService catalogo, ITiendanubePromocionesService promociones, ITiendanubeClientesService clientes, ITiendanubeLinksService links, ITiendanubeContenidoService contenido)
    {
        _http = http;
        _sistema = sistema;
        _tienda = tienda;
        _pedidos = pedidos;
        _catalogo = catalogo;
        _promociones = promociones;
        _clientes = clientes;
        _links = links;
        _contenido = contenido;

        // Built once per instance. Category is ReadOnly because this tool only reads and stores
        // previews; writes are captured as delegates inside the stored preview instead of being
        // run here.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "La tienda de Tiendanube de la empresa, con lo mismo que la app del ERP (permiso: la app de Tiendanube en Seguridad).\r\n" +
                "- `ver` con `que`: estado (conexión, avisos y lo que hay para hacer hoy) · pedidos (`vista`: todos, pagar, preparar,\r\n" +
                "  enviar, enviados, problemas, cancelados; `desde`, `hasta`, `pagina`) · pedido (`id`: renglones, ERP, factura,\r\n" +
                "  envío, historial) · publicaciones (`buscar`, `vista`: problemas, sin_publicar, ocultas) · publicacion (`id`) ·\r\n" +
                "  cupones · mayoristas · ofertas · carritos · compradores (`buscar`) · links · paginas · blog · nota (`id`) · mails ·\r\n" +
                "  actividad (`dia`) · formas (los campos de `datos` de cada operación).\r\n" +
                "- `previa` con `operaciones` (cada una `hacer`, más `id`, `ids` o `datos`): lee lo actual y te devuelve qué va a\r\n" +
                "  pasar. Mostrásela y esperá el sí; con el sí, `tiendanube_aplicar`. `hacer`: facturar (ids de pedidos; factura de\r\n" +
                "  verdad, con CAE si la empresa lo pide), nota_credito (id), pasar_al_erp (id), envio (id + datos.accion: preparar,\r\n" +
                "  empaquetar, despachar con seguimiento/urlSeguimiento/avisar, retirar, entregar, no-entregado con motivo, deshacer;\r\n" +
                "  o ids con preparar/empaquetar), publicar (datos.codigos del ERP, datos.visibilidad), visibilidad (ids + datos.visibilidad:\r\n" +
                "  visible, unlisted, hidden), reenviar (ids: precio y stock otra vez), ficha (id + nombre, descripcion, seo…),\r\n" +
                "  leer_tienda, cupon (datos; con id cambia), activar_cupon (id + datos.activo), borrar_cupon (id), mayorista (datos),\r\n" +
                "  recuperar_carrito (id + datos.cupon/valor/horas/canal), link_de_pago (datos; datos.directo true: el pedido ya\r\n" +
                "  pagado, sin link), pagina (datos), borrar_pagina (id),\r\n" +
                "  nota_blog (datos), borrar_nota (id), mail (datos.id o datos.tipo + asunto/html/texto).\r\n" +
                "Los ids son los de Tiendanube (los da `ver`). Conectar la tienda y las reglas (Ajustes) se hacen en la app.",

            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["accion"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("ver", "previa") },
                    ["que"] = new JsonObject { ["type"] = "string", ["description"] = "ver: qué mirar." },
                    ["id"] = new JsonObject { ["type"] = "string", ["description"] = "ver: el pedido, la publicación o la nota." },
                    ["vista"] = new JsonObject { ["type"] = "string" },
                    ["buscar"] = new JsonObject { ["type"] = "string" },
                    ["desde"] = new JsonObject { ["type"] = "string", ["description"] = "aaaa-mm-dd" },
                    ["hasta"] = new JsonObject { ["type"] = "string", ["description"] = "aaaa-mm-dd" },
                    ["dia"] = new JsonObject { ["type"] = "string", ["description"] = "aaaa-mm-dd" },
                    ["pagina"] = new JsonObject { ["type"] = "integer" },
                    ["operaciones"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "previa: lo que se hace, en orden.",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["hacer"] = new JsonObject { ["type"] = "string" },
                                ["id"] = new JsonObject { ["type"] = "string" },
                                ["ids"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" } },
                                ["datos"] = new JsonObject { ["type"] = "object" }
                            },
                            ["required"] = new JsonArray("hacer")
                        }
                    }
                },
                ["required"] = new JsonArray("accion")
            },
            Category = ToolCategory.ReadOnly,
            RequiredCapability = "agent.usar",
            Grupo = GruposDeTools.Tiendanube,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(24000, 120)
        };
    }

    /// <inheritdoc/>
    public ToolDescriptor Descriptor { get; }

    /// <inheritdoc/>
    public string DescribeCall(JsonElement arguments) =>
        ToolArguments.GetString(arguments, "accion") == "previa"
            ? "Armando la vista previa para la tienda"
            : "Mirando la tienda";

    /// <inheritdoc/>
    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The permission check runs before any argument is read, so a denied caller gets the
        // denial result whatever it sent; a non-null result means denied.
        ToolResult? negado = await TiendanubeAgente.SinPermisoAsync(_http, _sistema, context);
        if (negado != null) return negado;
        try
        {
            // Any `accion` other than exactly "previa", including a missing one, is treated as
            // `ver`.
            return ToolArguments.GetString(arguments, "accion") == "previa"
                ? await PreviaAsync(arguments, context, cancellationToken)
                : await VerAsync(arguments, cancellationToken);
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException is converted into an error result. The validation helpers
            // below all throw it for that reason; other exception types are not caught here.
            return ToolResult.Error(ex.Message);
        }
    }

    // --- ver ----------------------------------------------------------------

    private async Task<ToolResult> VerAsync(JsonElement a, CancellationToken ct)
    {
        // A missing `que` defaults to "estado". Trimming and lowercasing means " Pedidos " still
        // selects the orders case.
        string que = ToolArguments.GetString(a, "que")?.Trim().ToLowerInvariant() ?? "estado";
        // Kept as a string. Numeric cases parse it with Numero, while blog notes use it as is
        // because their ids are strings.
        string? id = ToolArguments.GetString(a, "id")?.Trim();
        switch (que)
        {
            case "estado":
                {
                    HttpRequest req = _http.HttpContext!.Request;
                    string baseUrl = $"{req.Scheme}://{req.Host}{req.PathBase}";
                    TiendanubeEstadoDTO estado = await _tienda.EstadoAsync(baseUrl, ct);
                    // Today's summary is fetched only for a connected store; for any other state
                    // the status alone is returned.
                    if (estado.Estado != TiendanubeEstado.Conectada) return TiendanubeAgente.Responder(estado, "Estado de la tienda");
                    TiendanubeResumenDTO resumen = await _pedidos.ResumenAsync(ct);
                    // Texto pulls the model text out of both results so the status and the "Hoy"
                    // summary come back as one Ok result, separated by a blank line.
                    return ToolResult.Ok(Texto(TiendanubeAgente.Responder(estado, "Estado de la tienda")) + "\n\n" + Texto(TiendanubeAgente.Responder(resumen, "Hoy")));
                }
            case "pedidos":
                {
                    TiendanubePedidosDTO r = await _pedidos.ListarAsync(new TiendanubePedidosFiltroDTO
                    {
                        Vista = ToolArguments.GetString(a, "vista") ?? "todos",
                        Desde = Fecha(a, "desde"),
                        Hasta = Fecha(a, "hasta"),
                        Pagina = Math.Max(1, ToolArguments.GetInt(a, "pagina") ?? 1)
                    }, ct);
                    return TiendanubeAgente.Responder(r, "Pedidos");
                }
            case "pedido":
                // Numero rejects a missing, non-numeric or non-positive id with ArgumentException
                // before any service call.
                return TiendanubeAgente.Responder(await _pedidos.FichaAsync(Numero(id, "el pedido"), ct), "Pedido");
            case "publicaciones":
                {
                    // "sin_publicar" is answered from ERP articles rather than store products, and
                    // `buscar` is handed to the service. Every other vista is filtered in memory
                    // by Publicaciones.
                    if (string.Equals(ToolArguments.GetString(a, "vista")?.Trim(), "sin_publicar", StringComparison.OrdinalIgnoreCase))
                    {
                        TiendanubeArticulosErpDTO sin = await _catalogo.ArticulosErpAsync(new TiendanubeFiltroArticulosDTO { Buscar = ToolArguments.GetString(a, "buscar") }, ct);
                        return TiendanubeAgente.Responder(sin, $"Artículos del ERP sin publicar ({sin.Total})");
                    }
                    // Loads every publication in one call; filtering happens afterwards in
                    // Publicaciones.
                    TiendanubePublicacionesDTO todas = await _catalogo.PublicacionesAsync(ct);
                    return Publicaciones(todas, ToolArguments.GetString(a, "buscar"), ToolArguments.GetString(a, "vista"));
                }
            case "publicacion":
                return TiendanubeAgente.Responder(await _catalogo.FichaAsync(Numero(id, "la publicación"), ct), "Publicación");
            case "cupones":
                return TiendanubeAgente.Responder(await _promociones.CuponesAsync(ct), "Cupones");
            case "mayoristas":
                return TiendanubeAgente.Responder(await _promociones.MayoristasAsync(ct), "Tablas mayoristas");
            case "ofertas":
                return TiendanubeAgente.Responder(await _promociones.OfertasErpAsync(ct), "Ofertas del ERP en la tienda");
            case "carritos":
                return TiendanubeAgente.Responder(await _clientes.CarritosAsync(ct), "Carritos abandonados");
            case "compradores":
                // Buyers are searched and paged by the service, with the same page clamp as
                // orders.
                return TiendanubeAgente.Responder(await _clientes.CompradoresAsync(ToolArguments.GetString(a, "buscar"), Math.Max(1, ToolArguments.GetInt(a, "pagina") ?? 1), ct), "Compradores");
            case "links":
                return TiendanubeAgente.Responder(await _links.LinksAsync(ct), "Links de pago");
            case "paginas":
                return TiendanubeAgente.Responder(await _contenido.PaginasAsync(ct), "Páginas");
            case "blog":
                return TiendanubeAgente.Responder(await _contenido.BlogAsync(ct), "Blog");
            case "nota":
                // Only a missing id is rejected here; the note id is passed as a string without
                // parsing.
                return TiendanubeAgente.Responder(await _contenido.NotaAsync(id ?? throw new ArgumentException("Falta `id` de la nota."), ct), "Nota del blog");
            case "mails":
                return TiendanubeAgente.Responder(await _contenido.MailsAsync(ct), "Mails de la tienda");
            case "actividad":
                // Synchronous call. `dia` is null when not given, and that null is passed through
                // to the service.
                return TiendanubeAgente.Responder(_tienda.Actividad(Fecha(a, "dia")), "Actividad");
            case "formas":
                return ToolResult.Ok(Formas());
            default:
                // Listing every valid value lets the model correct itself from the error text that
                // ExecuteAsync returns.
                throw new ArgumentException("`que` no es ninguno de estos: estado, pedidos, pedido, publicaciones, publicacion, cupones, mayoristas, ofertas, carritos, compradores, links, paginas, blog, nota, mails, actividad, formas.");
        }
    }

    /// <summary>
    /// A failed listing is passed through unchanged. Otherwise an item is kept when it satisfies
    /// `vista` and its Nombre or Codigos contains `buscar`, ignoring case. Example: buscar "mate"
    /// with vista "ocultas" keeps "Mate imperial" only if its Visibilidad is anything other than
    /// "visible".
    /// </summary>
    private static ToolResult Publicaciones(TiendanubePublicacionesDTO todas, string? buscar, string? vista)
    {
        if (!todas.Success || todas.Error != null) return TiendanubeAgente.Responder(todas, "Publicaciones");
        string? texto = buscar?.Trim();
        // A null, empty or all-whitespace search matches everything, because the text is trimmed
        // before the length test.
        bool Coincide(string? s) => texto is not { Length: > 0 } || (s?.Contains(texto, StringComparison.OrdinalIgnoreCase) ?? false);
        // An unknown or missing vista keeps every item. "ocultas" is an exact comparison with
        // "visible", so both "unlisted" and "hidden" count as hidden.
        bool CumpleVista(TiendanubePublicacionDTO p) => vista?.Trim().ToLowerInvariant() switch
        {
            "problemas" => p.Problemas.Count > 0,
            "ocultas" => p.Visibilidad != "visible",
            _ => true
        };
        // The new DTO carries only the filtered list, PorPublicar and LeidaEl; its other
        // properties stay at their defaults. The title's count reflects the filtered list, not the
        // full listing.
        TiendanubePublicacionesDTO r = new() { Publicaciones = todas.Publicaciones.Where(CumpleVista).Where(p => Coincide(p.Nombre) || Coincide(p.Codigos)).ToList(), PorPublicar = todas.PorPublicar, LeidaEl = todas.LeidaEl };
        return TiendanubeAgente.Responder(r, $"Publicaciones ({r.Publicaciones.Count})");
    }

    // --- previa -----------------------------------------------------------------

    private async Task<ToolResult> PreviaAsync(JsonElement a, ToolExecutionContext context, CancellationToken ct)
    {
        // `operaciones` is rejected when missing, not an array, or empty.
        if (!a.TryGetProperty("operaciones", out JsonElement ops) || ops.ValueKind != JsonValueKind.Array || ops.GetArrayLength() == 0)
            throw new ArgumentException("Falta `operaciones` (cada una con `hacer` y su `id`, `ids` o `datos`).");
        // A single preview holds at most 30 operations.
        if (ops.GetArrayLength() > 30)
            throw new ArgumentException($"Son más de {30} operaciones: partilas.");

        List<TiendanubeAgente.Operacion> armadas = [];
        // Operations are built one at a time, in the given order. The first one that throws aborts
        // the preview before the store step below runs, so an earlier preview under the same key
        // is left as it was.
        foreach (JsonElement op in ops.EnumerateArray())
            armadas.Add(await ArmarAsync(op, ct));
        // The labels are reused twice: for the text shown to the user and as the input to
        // TiendanubeAgente.Huella.
        List<string> lineas = armadas.Select(o => o.Etiqueta).ToList();

        // Replaces any earlier preview under the same key. It records the turn id, the UTC time,
        // the value Huella computes from the labels, and the operations with their pending write
        // delegates.
        TiendanubeAgente.Previas[TiendanubeAgente.Clave(context)] = new TiendanubeAgente.Previa(context.Emitter.TurnId, DateTime.UtcNow, TiendanubeAgente.Huella(lineas), armadas);

        StringBuilder sb = new();
        sb.Append("## Vista previa en la tienda\n\n");
        foreach (string l in lineas) sb.Append("- ").Append(l).Append('\n');
        // Tells the model to show the list unchanged and wait for consent. Any change means
        // building a new preview, which replaces this one.
        sb.Append("\nMostrale esto tal cual y pedí el sí. Con el sí, `tiendanube_aplicar` (sin argumentos). Si pide un cambio, rearmá la previa.");
        return ToolResult.Ok(sb.ToString());
    }

    /// <summary>Lee lo que hay que tocar y arma la explicación de una operación; nunca graba.</summary>
    private async Task<TiendanubeAgente.Operacion> ArmarAsync(JsonElement op, CancellationToken ct)
    {
        // A missing or null `hacer` becomes the empty string, which falls to the default case and
        // its list of valid values.
        string hacer = op.TryGetProperty("hacer", out JsonElement h) ? h.GetString()?.Trim().ToLowerInvariant() ?? string.Empty : string.Empty;
        // Accepts `id` as either a JSON number or a string. For a number, its raw text is used so
        // it can later be parsed like a string.
        string? id = op.TryGetProperty("id", out JsonElement i)
            ? (i.ValueKind == JsonValueKind.Number ? i.GetRawText() : i.GetString())?.Trim()
            : null;
        // Accepts numbers or numeric strings and removes duplicates, keeping first-seen order.
        // Example: [5, "5", 7] becomes [5, 7].
        List<long> ids = op.TryGetProperty("ids", out JsonElement c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetInt64() : long.Parse(x.GetString()!, CultureInfo.InvariantCulture)).Distinct().ToList()
            : [];
        // When `ids` is empty and `id` is numeric, `id` becomes a one-element list. This way order
        // operations work with either form.
        if (ids.Count == 0 && long.TryParse(id, out long unId)) ids = [unId];
        // Clone detaches `datos` from the arguments document so it stays usable for Mezclar and
        // later use. Any non-object `datos` is treated as absent.
        JsonElement? datos = op.TryGetProperty("datos", out JsonElement d) && d.ValueKind == JsonValueKind.Object ? d.Clone() : null;

        switch (hacer)
        {
            case "facturar":
                {
                    // Every order is read first; FichasAsync throws on an empty list or on the
                    // first failed read.
                    List<TiendanubePedidoFichaDTO> fichas = await FichasAsync(ids, ct);
                    // Orders that already have an invoice are silently left out; the operation
                    // fails only when all of them do. Example: ids [10, 11] with 11 already
                    // invoiced gives "Facturar el pedido: …" for 10 alone.
                    List<TiendanubePedidoFichaDTO> sin = fichas.Where(f => f.Pedido.Erp.Factura == null).ToList();
                    if (sin.Count == 0) throw new ArgumentException("Esos pedidos ya están facturados.");
                    string etiqueta = $"Facturar {(sin.Count == 1 ? "el pedido" : $"{sin.Count} pedidos")}: {string.Join("; ", sin.Select(TiendanubeAgente.Pedido))}";
                    List<long> elegidos = sin.Select(f => f.Pedido.Id).ToList();
                    // One order goes through FacturarAsync and several through
                    // FacturarVariosAsync. The delegate captures the ids chosen now, so the write
                    // acts on exactly the orders the preview showed.
                    return new TiendanubeAgente.Operacion(hacer, etiqueta, async t => sin.Count == 1
                        ? TiendanubeTool.Resultado(await _pedidos.FacturarAsync(elegidos[0], t))
                        : TiendanubeTool.Resultado(await _pedidos.FacturarVariosAsync(new TiendanubeFacturarRequestDTO { Ids = elegidos }, t)));
                }
            case "nota_credito":
                {
                    // Single() demands exactly one order; an empty list has already been rejected
                    // by FichasAsync.
                    TiendanubePedidoFichaDTO f = (await FichasAsync(ids, ct)).Single();
                    return new TiendanubeAgente.Operacion(hacer, $"Nota de crédito de la factura del pedido {TiendanubeAgente.Pedido(f)}", async t => TiendanubeTool.Resultado(await _pedidos.NotaCreditoAsync(f.Pedido.Id, t)));
                }
            case "pasar_al_erp":
                {
                    TiendanubePedidoFichaDTO f = (await FichasAsync(ids, ct)).Single();
                    return new TiendanubeAgente.Operacion(hacer, $"Pasar al ERP el pedido {TiendanubeAgente.Pedido(f)}", async t => TiendanubeTool.Resultado(await _pedidos.PasarAlErpAsync(f.Pedido.Id, t)));
                }
            case "envio":
                {
                    // Mezclar overlays `datos` onto a fresh request. The same object supplies the
                    // label text and is later sent unchanged to EnvioAsync.
                    TiendanubeEnvioRequestDTO pedido = TiendanubeAgente.Mezclar(new TiendanubeEnvioRequestDTO(), datos);
                    List<TiendanubePedidoFichaDTO> fichas = await FichasAsync(ids, ct);
                    // With several orders, only preparar and empaquetar are allowed, through
                    // EnvioVariosAsync. A null Accion also fails this test.
                    if (fichas.Count > 1)
                    {
                        if (pedido.Accion is not ("preparar" or "empaquetar")) throw new ArgumentException("De a varios pedidos sólo se puede preparar o empaquetar; el resto, de a uno.");
                        TiendanubeEnvioVariosRequestDTO varios = new() { Ids = fichas.Select(x => x.Pedido.Id).ToList(), Accion = pedido.Accion };
                        return new TiendanubeAgente.Operacion(hacer, $"Envío: {pedido.Accion} {fichas.Count} pedidos ({string.Join(", ", fichas.Select(x => "#" + x.Pedido.Numero))})", async t => TiendanubeTool.Resultado(await _pedidos.EnvioVariosAsync(varios, t)));
                    }
                    TiendanubePedidoFichaDTO f = fichas.Single();
                    // Validating the action here means the delegate never receives an unknown
                    // action. Example: despachar with Seguimiento "AB123" and Avisar true is
                    // labelled "despachar con seguimiento AB123, Tiendanube le avisa al
                    // comprador".
                    string accion = pedido.Accion switch
                    {
                        "despachar" => "despachar" + (pedido.Seguimiento is { Length: > 0 } s ? $" con seguimiento {s}" : " sin seguimiento") + (pedido.Avisar ? ", Tiendanube le avisa al comprador" : ""),
                        "no-entregado" => $"no se pudo entregar ({pedido.Motivo ?? "sin motivo"})",
                        "preparar" or "entregar" or "deshacer" or "empaquetar" or "retirar" => pedido.Accion,
                        _ => throw new ArgumentException("`datos.accion` del envío: preparar, empaquetar, despachar, retirar, entregar, no-entregado o deshacer.")
                    };
                    // Sends the whole merged request, so fields such as Seguimiento,
                    // UrlSeguimiento and Motivo reach the service as given in `datos`.
                    return new TiendanubeAgente.Operacion(hacer, $"Envío del pedido {TiendanubeAgente.Pedido(f)}: {accion}", async t => TiendanubeTool.Resultado(await _pedidos.EnvioAsync(f.Pedido.Id, pedido, t)));
                }
            case "publicar":
                {
                    TiendanubePublicarRequestDTO pedido = TiendanubeAgente.Mezclar(new TiendanubePublicarRequestDTO(), datos);
                    // At least one ERP code is required. The label lists at most ten codes and
                    // adds "…" beyond that, so twelve codes show the first ten.
                    if (pedido.Codigos.Count == 0) throw new ArgumentException("Falta `datos.codigos` (los códigos del ERP a publicar).");
                    return new TiendanubeAgente.Operacion(hacer, $"Publicar {pedido.Codigos.Count} artículo(s) del ERP ({string.Join(", ", pedido.Codigos.Take(10))}{(pedido.Codigos.Count > 10 ? "…" : "")}) como {pedido.Visibilidad}", async t => TiendanubeTool.Resultado(await _catalogo.PublicarAsync(pedido, t)));
                }
            case "visibilidad":
            case "reenviar":
                {
                    // Both operations need store product ids. The ids from the operation overwrite
                    // any `ids` that Mezclar may have taken from `datos`.
                    if (ids.Count == 0) throw new ArgumentException("Falta `ids` (los productos de la tienda).");
                    TiendanubePublicacionesAccionRequestDTO pedido = TiendanubeAgente.Mezclar(new TiendanubePublicacionesAccionRequestDTO(), datos);
                    pedido.Ids = ids;
                    // NombresAsync also checks that every id exists among the current
                    // publications, and throws on the first one that does not.
                    string sobre = await NombresAsync(ids, ct);
                    // For visibilidad, a missing datos.visibilidad throws while the label is
                    // built. The preview fails instead of storing a write with a null visibility.
                    return hacer == "reenviar"
                        ? new TiendanubeAgente.Operacion(hacer, $"Volver a mandar precio y stock de {sobre}", async t => TiendanubeTool.Resultado(await _catalogo.ReenviarAsync(pedido, t)))
                        : new TiendanubeAgente.Operacion(hacer, $"Poner {pedido.Visibilidad ?? throw new ArgumentException("Falta `datos.visibilidad` (visible, unlisted u hidden).")} {sobre}", async t => TiendanubeTool.Resultado(await _catalogo.VisibilidadAsync(pedido, t)));
                }
            case "ficha":
                {
                    // Reads the current publication; Fallo aborts with its error detail if the
                    // read failed.
                    TiendanubeFichaDTO actual = await _catalogo.FichaAsync(Numero(id, "la publicación"), ct);
                    TiendanubeTool.Fallo(actual);
                    // Copies the current editable fields so that overlaying `datos` produces the
                    // full record to save. Fields absent from `datos` are therefore resent with
                    // their current values, not cleared.
                    TiendanubeGuardarFichaRequestDTO antes = new()
                    {
                        Nombre = actual.Publicacion.Nombre,
                        Descripcion = actual.Descripcion,
                        Marca = actual.Marca,
                        Etiquetas = actual.Etiquetas,
                        Visibilidad = actual.Publicacion.Visibilidad,
                        SeoTitulo = actual.SeoTitulo,
                        SeoDescripcion = actual.SeoDescripcion,
                        EnvioGratis = actual.EnvioGratis,
                        Video = actual.Video
                    };
                    TiendanubeGuardarFichaRequestDTO despues = TiendanubeAgente.Mezclar(antes, datos);
                    string cambios = TiendanubeTool.Cambios(antes, despues);
                    // Cambios compares the serialized before and after; a `datos` that matches the
                    // current values is rejected rather than previewed as a no-op.
                    if (cambios.Length == 0) throw new ArgumentException("`datos` no cambia nada de la publicación.");
                    // Saves under the id returned by the read, not the raw `id` argument.
                    return new TiendanubeAgente.Operacion(hacer, $"Cambiar en «{actual.Publicacion.Nombre}»: {cambios}", async t => TiendanubeTool.Resultado(await _catalogo.GuardarFichaAsync(actual.Publicacion.Id, despues, t)));
                }
            case "leer_tienda":
                // Needs no id or datos; the delegate re-reads the store and the label says nothing
                // is changed.
                return new TiendanubeAgente.Operacion(hacer, "Leer la tienda entera de nuevo (sólo lee: no cambia nada en la tienda)", async t => TiendanubeTool.Resultado(await _catalogo.LeerTiendaAsync(t)));
            case "cupon":
                {
                    // A positive numeric datos.id means editing an existing coupon, which must
                    // appear in the current list. Any other datos.id, or none, starts from an
                    // empty coupon and so creates one.
                    TiendanubeCuponDTO actual = datos != null && datos.Value.TryGetProperty("id", out JsonElement ci) && ci.TryGetInt64(out long ico) && ico > 0
                        ? (await CuponesAsync(ct)).FirstOrDefault(x => x.Id == ico) ?? throw new ArgumentException($"No hay un cupón con id {ico}.")
                        : new TiendanubeCuponDTO();
                    TiendanubeCuponDTO cupon = TiendanubeAgente.Mezclar(actual, datos);
                    // After merging, the coupon must have a code. The type must be one of three
                    // values, and the label formats the value for that type.
                    if (string.IsNullOrWhiteSpace(cupon.Codigo)) throw new ArgumentException("Falta `datos.codigo` del cupón.");
                    // Example: percentage with Valor 15 shows "15 %", and shipping shows "envío
                    // gratis". Absolute values use N2, so they have two decimals in the current
                    // culture.
                    string tipo = cupon.Tipo switch { "percentage" => $"{cupon.Valor:0.##} %", "absolute" => $"$ {cupon.Valor:N2}", "shipping" => "envío gratis", _ => throw new ArgumentException("`datos.tipo`: percentage, absolute o shipping.") };
                    // Expiry, usage limit and minimum purchase are appended only when set. The
                    // verb is "Cambiar" when the merged coupon has a positive Id and "Crear"
                    // otherwise.
                    string etiqueta = $"{(cupon.Id > 0 ? "Cambiar" : "Crear")} el cupón {cupon.Codigo}: {tipo}{(cupon.Hasta is { } hasta ? $", hasta el {hasta:dd/MM/yyyy}" : "")}{(cupon.MaxUsos is { } mu ? $", {mu} usos" : "")}{(cupon.CompraMinima is { } cm ? $", compra mínima $ {cm:N2}" : "")}";
                    return new TiendanubeAgente.Operacion(hacer, etiqueta, async t => TiendanubeTool.Resultado(await _promociones.GuardarCuponAsync(cupon, t)));
                }
            case "borrar_cupon":
            case "activar_cupon":
                {
                    // Both operations need a positive coupon id that exists in the freshly read
                    // list. The label shows the coupon's code and, for deletion, its current usage
                    // count.
                    long ico = TiendanubeTool.Numero(id, "el cupón");
                    TiendanubeCuponDTO actual = (await CuponesAsync(ct)).FirstOrDefault(x => x.Id == ico) ?? throw new ArgumentException($"No hay un cupón con id {ico}.");
                    if (hacer == "borrar_cupon") return new TiendanubeAgente.Operacion(hacer, $"Borrar el cupón {actual.Codigo} (usado {actual.Usos} veces)", async t => TiendanubeTool.Resultado(await _promociones.BorrarCuponAsync(ico, t)));
                    // A boolean datos.activo sets the new state explicitly; otherwise the current
                    // state is flipped. Example: an active coupon with no datos.activo yields
                    // activo false and the label "Pausar".
                    bool activo = datos is { } ca && ca.TryGetProperty("activo", out JsonElement av) && av.ValueKind is JsonValueKind.True or JsonValueKind.False ? av.GetBoolean() : !actual.Activo;
                    return new TiendanubeAgente.Operacion(hacer, $"{(activo ? "Reanudar" : "Pausar")} el cupón {actual.Codigo}", async t => TiendanubeTool.Resultado(await _promociones.ActivarCuponAsync(ico, activo, t)));
                }
            case "mayorista":
                {
                    // The current tables are read and checked first, so an edit can start from the
                    // stored values.
                    TiendanubeMayoristasDTO tablas = await _promociones.MayoristasAsync(ct);
                    TiendanubeTool.Fallo(tablas);
                    // A non-empty string datos.id selects an existing table, which must exist.
                    // Otherwise an empty table is merged, and its empty Id labels the operation as
                    // a creation.
                    string? idTabla = datos is { } dt && dt.TryGetProperty("id", out JsonElement it) ? it.GetString() : null;
                    TiendanubeMayoristaDTO actual = idTabla is { Length: > 0 } ? (tablas.Tablas.FirstOrDefault(t => t.Id == idTabla) ?? throw new ArgumentException($"No hay una tabla con id {idTabla}.")) : new TiendanubeMayoristaDTO();
                    TiendanubeMayoristaDTO tabla = TiendanubeAgente.Mezclar(actual, datos);
                    return new TiendanubeAgente.Operacion(hacer, $"{(string.IsNullOrEmpty(tabla.Id) ? "Crear" : "Cambiar")} la tabla mayorista «{tabla.Nombre}» con la lista {tabla.Lista}{(tabla.Activa ? "" : " (apagada)")}", async t => TiendanubeTool.Resultado(await _promociones.GuardarMayoristaAsync(tabla, t)));
                }
            case "recuperar_carrito":
                {
                    // The cart id must be positive and must be among the currently abandoned carts
                    // returned by the service.
                    long ico = TiendanubeTool.Numero(id, "el carrito");
                    TiendanubeCarritosDTO todos = await _clientes.CarritosAsync(ct);
                    TiendanubeTool.Fallo(todos);
                    TiendanubeCarritoDTO carrito = todos.Carritos.FirstOrDefault(x => x.Id == ico) ?? throw new ArgumentException($"No hay un carrito abandonado con id {ico}.");
                    TiendanubeRecuperarCarritoRequestDTO pedido = TiendanubeAgente.Mezclar(new TiendanubeRecuperarCarritoRequestDTO(), datos);
                    // Names the buyer, falling back to the mail. The percentage value is shown
                    // only when the cupon kind is "porcentaje". The cart total uses the C2
                    // currency format of the current culture.
                    return new TiendanubeAgente.Operacion(hacer, $"Recuperar el carrito de {carrito.Nombre ?? carrito.Mail} ({carrito.Total:C2}): cupón {pedido.Cupon}{(pedido.Cupon == "porcentaje" ? $" {pedido.Valor:0.##} %" : "")}, por {pedido.Canal}", async t => TiendanubeTool.Resultado(await _clientes.RecuperarAsync(ico, pedido, t)));
                }
            case "link_de_pago":
                {
                    TiendanubeCrearLinkRequestDTO pedido = TiendanubeAgente.Mezclar(new TiendanubeCrearLinkRequestDTO(), datos);
                    // At least one line is required. The error embeds the expected shape from
                    // TiendanubeAgente.Forma so the model can rebuild `datos`.
                    if (pedido.Renglones.Count == 0) throw new ArgumentException($"Faltan `datos.renglones` (varianteId y cantidad; las variantes salen de `ver publicacion`). La forma es {TiendanubeAgente.Forma(typeof(TiendanubeCrearLinkRequestDTO))}.");
                    // A direct order forces the channel to "directo", overwriting any datos.canal;
                    // the label then omits the channel.
                    if (pedido.Directo) pedido.Canal = "directo";
                    // Units are summed over all lines, so quantities 2 and 3 are shown as "5
                    // unidades". The discount is shown only when set.
                    return new TiendanubeAgente.Operacion(hacer, $"{(pedido.Directo ? "Pedido pagado (directo, sin link)" : "Link de pago")} para {pedido.Nombre} {pedido.Apellido} ({pedido.Mail}): {pedido.Renglones.Sum(r => r.Cantidad)} unidades{(pedido.Descuento is { } descuento ? $", {descuento:0.##} % de descuento" : "")}{(pedido.Directo ? "" : $", por {pedido.Canal}")}", async t => TiendanubeTool.Resultado(await _links.CrearAsync(pedido, t)));
                }
            case "pagina":
                {
                    TiendanubePaginasDTO paginas = await _contenido.PaginasAsync(ct);
                    TiendanubeTool.Fallo(paginas);
                    // A numeric positive datos.id edits that page, which must exist in the fresh
                    // listing. A missing or zero id creates a new page.
                    long idPagina = datos is { } dp && dp.TryGetProperty("id", out JsonElement ip) && ip.TryGetInt64(out long vp) ? vp : 0;
                    TiendanubePaginaDTO actual = idPagina > 0 ? (paginas.Paginas.FirstOrDefault(p => p.Id == idPagina) ?? throw new ArgumentException($"No hay una página con id {idPagina}.")) : new TiendanubePaginaDTO();
                    TiendanubePaginaDTO pagina = TiendanubeAgente.Mezclar(actual, datos);
                    return new TiendanubeAgente.Operacion(hacer, $"{(pagina.Id > 0 ? "Cambiar" : "Crear")} la página «{pagina.Titulo}»{(pagina.Publicada ? "" : " (oculta)")}", async t => TiendanubeTool.Resultado(await _contenido.GuardarPaginaAsync(pagina, t)));
                }
            case "borrar_pagina":
                {
                    // The id must be positive and the page must be found in the current listing;
                    // its title is shown in the label.
                    long idPagina = TiendanubeTool.Numero(id, "la página");
                    TiendanubePaginasDTO paginas = await _contenido.PaginasAsync(ct);
                    TiendanubePaginaDTO actual = paginas.Paginas.FirstOrDefault(p => p.Id == idPagina) ?? throw new ArgumentException($"No hay una página con id {idPagina}.");
                    return new TiendanubeAgente.Operacion(hacer, $"Borrar la página «{actual.Titulo}»", async t => TiendanubeTool.Resultado(await _contenido.BorrarPaginaAsync(idPagina, t)));
                }
            case "nota_blog":
                {
                    // A non-empty string datos.id loads the stored note as the base for the merge.
                    // Otherwise an empty note is used, and its empty Id labels the operation
                    // "Escribir".
                    string? idNota = datos is { } dn && dn.TryGetProperty("id", out JsonElement inn) ? inn.GetString() : null;
                    TiendanubeNotaBlogDTO actual = new TiendanubeNotaBlogDTO();
                    if (idNota is { Length: > 0 })
                    {
                        TiendanubeNotaGrabadaDTO grabada = await _contenido.NotaAsync(idNota, ct);
                        TiendanubeTool.Fallo(grabada);
                        actual = grabada.Nota;
                    }
                    TiendanubeNotaBlogDTO nota = TiendanubeAgente.Mezclar(actual, datos);
                    return new TiendanubeAgente.Operacion(hacer, $"{(string.IsNullOrEmpty(nota.Id) ? "Escribir" : "Cambiar")} la nota del blog «{nota.Titulo}» ({(nota.Publicada ? "publicada" : "borrador")})", async t => TiendanubeTool.Resultado(await _contenido.GuardarNotaAsync(nota, t)));
                }
            case "borrar_nota":
                {
                    // Reads the note first, both to confirm it exists and to show its title. The
                    // same raw string id is later used by the delete.
                    TiendanubeNotaGrabadaDTO nota = await _contenido.NotaAsync(id ?? throw new ArgumentException("Falta `id` de la nota."), ct);
                    TiendanubeTool.Fallo(nota);
                    return new TiendanubeAgente.Operacion(hacer, $"Borrar la nota del blog «{nota.Nota.Titulo}»", async t => TiendanubeTool.Resultado(await _contenido.BorrarNotaAsync(id, t)));
                }
            case "mail":
                {
                    TiendanubeMailsTiendaDTO mails = await _contenido.MailsAsync(ct);
                    TiendanubeTool.Fallo(mails);
                    // Mails cannot be created, only changed. A numeric datos.id selects a mail;
                    // when it is missing or zero, the first mail whose Tipo equals datos.tipo,
                    // ignoring case, is used.
                    long idMail = datos is { } dm && dm.TryGetProperty("id", out JsonElement im) && im.TryGetInt64(out long vm) ? vm : 0;
                    string? tipo = datos is { } dm2 && dm2.TryGetProperty("tipo", out JsonElement it) ? it.GetString() : null;
                    TiendanubeMailTiendaDTO actual = mails.Mails.FirstOrDefault(m => m.Id == idMail || (idMail == 0 && string.Equals(m.Tipo, tipo, StringComparison.OrdinalIgnoreCase)))
                        ?? throw new ArgumentException($"No hay ese mail. Los de la tienda: {string.Join(", ", mails.Mails.Select(m => $"{m.Tipo} ({m.Nombre})"))}.");
                    TiendanubeMailTiendaDTO mail = TiendanubeAgente.Mezclar(actual, datos);
                    // Changes are computed against the stored mail; a `datos` that changes nothing
                    // is rejected.
                    string cambios = TiendanubeTool.Cambios(actual, mail);
                    if (cambios.Length == 0) throw new ArgumentException("`datos` no cambia nada del mail.");
                    return new TiendanubeAgente.Operacion(hacer, $"Cambiar el mail «{actual.Nombre}»: {cambios}", async t => TiendanubeTool.Resultado(await _contenido.GuardarMailAsync(mail, t)));
                }
            default:
                // Unknown operations abort the whole preview with the list of valid values.
                throw new ArgumentException("`hacer` no es ninguno de estos: facturar, nota_credito, pasar_al_erp, envio, publicar, visibilidad, reenviar, ficha, leer_tienda, cupon, activar_cupon, borrar_cupon, mayorista, recuperar_carrito, link_de_pago, pagina, borrar_pagina, nota_blog, borrar_nota, mail.");
        }
    }

    /// <summary>
    /// Reads orders one at a time, in the order of `ids`. The first failed read throws an
    /// ArgumentException naming that order, so partial results are never returned.
    /// </summary>
    private async Task<List<TiendanubePedidoFichaDTO>> FichasAsync(List<long> ids, CancellationToken ct)
    {
        if (ids.Count == 0) throw new ArgumentException("Falta `id` o `ids` (los pedidos de Tiendanube: los da `ver pedidos`).");
        List<TiendanubePedidoFichaDTO> fichas = [];
        foreach (long id in ids)
        {
            TiendanubePedidoFichaDTO ficha = await _pedidos.FichaAsync(id, ct);
            Fallo(ficha, $"el pedido {id}");
            fichas.Add(ficha);
        }
        return fichas;
    }

    /// <summary>
    /// Returns the current coupon list, or throws through Fallo when the read failed.
    /// </summary>
    private async Task<List<TiendanubeCuponDTO>> CuponesAsync(CancellationToken ct)
    {
        TiendanubeCuponesDTO r = await _promociones.CuponesAsync(ct);
        Fallo(r);
        return r.Cupones;
    }

    /// <summary>
    /// Resolves each id to its publication name and throws on the first unknown id. One name is
    /// quoted; several are shown as a count plus at most eight names. Example: ten ids give "10
    /// publicaciones (…8 names……)".
    /// </summary>
    private async Task<string> NombresAsync(List<long> ids, CancellationToken ct)
    {
        TiendanubePublicacionesDTO todas = await _catalogo.PublicacionesAsync(ct);
        List<string> nombres = ids.Select(id => todas.Publicaciones.FirstOrDefault(p => p.Id == id)?.Nombre ?? throw new ArgumentException($"No hay una publicación con id {id}.")).ToList();
        return nombres.Count == 1 ? $"«{nombres[0]}»" : $"{nombres.Count} publicaciones ({string.Join(", ", nombres.Take(8))}{(nombres.Count > 8 ? "…" : "")})";
    }

    /// <summary>Qué cambia entre lo que hay y lo nuevo; el texto largo va resumido.</summary>
    private static string Cambios<T>(T antes, T despues)
    {
        // Both values are serialized with the TiendanubeAgente.Lectura options, so keys and values
        // appear as those options write them.
        System.Text.Json.Nodes.JsonObject? a = System.Text.Json.JsonSerializer.SerializeToNode(antes, TiendanubeAgente.Lectura) as System.Text.Json.Nodes.JsonObject;
        System.Text.Json.Nodes.JsonObject? b = System.Text.Json.JsonSerializer.SerializeToNode(despues, TiendanubeAgente.Lectura) as System.Text.Json.Nodes.JsonObject;
        // When either side does not serialize to a JSON object, no change is reported and callers
        // reject the operation.
        if (a == null || b == null) return string.Empty;
        // Lists each property of the new value whose JSON differs from the old one, by DeepEquals.
        // Properties present only on the old side are ignored.
        return string.Join(", ", b.Where(x => !System.Text.Json.Nodes.JsonNode.DeepEquals(x.Value, a[x.Key]))
            .Select(x => x.Value?.ToJsonString() is { Length: > 60 } t ? $"{x.Key} (texto nuevo de {t.Length} caracteres)" : $"{x.Key} → {x.Value?.ToJsonString()}"));
    }

    /// <summary>
    /// Runs inside the deferred delegates. A failed response of any type throws
    /// InvalidOperationException with the service detail, because that arm is tested before the
    /// type-specific arms; successful results become short "listo" text.
    /// </summary>
    internal static string Resultado(ResponseModelDTO r) => r switch
    {
        { Success: false } or { Error: not null } => throw new InvalidOperationException(r.Error?.Detail ?? "no se pudo"),
        TiendanubePedidoFichaDTO f => "listo: " + TiendanubeAgente.Pedido(f),
        TiendanubeResultadoDTO x => (x.Mensaje ?? $"listo ({x.Hechos})") + (x.Fallidos.Count > 0 ? " — no salieron: " + string.Join("; ", x.Fallidos) : ""),
        TiendanubeLinkCreadoDTO link => "listo: " + JsonSerializer.Serialize(link, TiendanubeAgente.Muestra),
        TiendanubeRecuperarCarritoDTO rc => "listo: " + JsonSerializer.Serialize(rc, TiendanubeAgente.Muestra),
        _ => "listo"
    };

    /// <summary>Tira si la respuesta falló, con quién falló.</summary>
    private static void Fallo(ResponseModelDTO r, string? que = null)
    {
        // Throws ArgumentException so ExecuteAsync returns it as an error. `que`, when given,
        // prefixes the text with what was being read.
        if (!r.Success || r.Error != null) throw new ArgumentException((que != null ? "No se pudo leer " + que + ": " : string.Empty) + (r.Error?.Detail ?? "Tiendanube no contestó."));
    }

    /// <summary>
    /// Parses with invariant culture and integer style and requires a value above zero. Example:
    /// "0042" gives 42, while "-3", "0" or "abc" throw naming what was missing.
    /// </summary>
    private static long Numero(string? id, string que) => !long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) || v <= 0
        ? throw new ArgumentException("Falta `id` de " + que + " (el número de Tiendanube).")
        : v;

    private static DateTime? Fecha(JsonElement a, string nombre)
    {
        string? texto = ToolArguments.GetString(a, nombre);
        if (!(texto is { Length: > 0 })) return null;
        // Tries the es-AR culture first, where a slash date is read day first, then the invariant
        // culture. Text that neither culture accepts throws naming the argument.
        if (!DateTime.TryParse(texto, CultureInfo.GetCultureInfo("es-AR"), DateTimeStyles.None, out DateTime dia) && !DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out dia))
            throw new ArgumentException("`" + nombre + "` no es una fecha (aaaa-mm-dd).");
        // Only the date part is kept, so any time in the text is dropped.
        return dia.Date;
    }

    /// <summary>
    /// Extracts the text from a result so several results can be joined into one response.
    /// </summary>
    private static string Texto(ToolResult r) => r.ModelContent;

    /// <summary>Los campos de <c>datos</c> de cada operación.</summary>
    private static string Formas() => "## Formas de `datos`\n\n" + string.Join('\n',
        new (string, Type)[] { ("envio", typeof(TiendanubeEnvioRequestDTO)), ("publicar", typeof(TiendanubePublicarRequestDTO)), ("visibilidad", typeof(TiendanubePublicacionesAccionRequestDTO)),
            ("ficha", typeof(TiendanubeGuardarFichaRequestDTO)), ("cupon", typeof(TiendanubeCuponDTO)), ("mayorista", typeof(TiendanubeMayoristaDTO)),
            ("recuperar_carrito", typeof(TiendanubeRecuperarCarritoRequestDTO)), ("link_de_pago", typeof(TiendanubeCrearLinkRequestDTO)),
            ("pagina", typeof(TiendanubePaginaDTO)), ("nota_blog", typeof(TiendanubeNotaBlogDTO)), ("mail", typeof(TiendanubeMailTiendaDTO)) }
            .Select(x => $"- {x.Item1}: {TiendanubeAgente.Forma(x.Item2)}"));
}
