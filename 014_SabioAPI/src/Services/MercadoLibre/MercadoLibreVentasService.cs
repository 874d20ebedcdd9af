/*
 * Serves a company's Mercado Libre sales. The company key is an alias read from the signed-in
 * user's claims. Counters come from sales already stored through _ventas, and fresh orders,
 * feedback, messages, claims and labels are read through the API client that _conexiones.ApiAsync
 * returns. Bulk actions and catch-up runs re-read each sale, fill in its articles and hand it to
 * the flow object, which saves it and moves it through the ERP. User actions and label downloads
 * are logged through _actividad. Connection and network failures become user-facing texts on the
 * returned DTO through Fallar instead of propagating.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SabioAPI.Extensions;
using QuataTia.DTOs.MercadoLibre;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
///     Mercado Libre - las ventas: qué vendí, qué me falta hacer, y el apronte de las etiquetas. Todo se mira de un
///     vistazo, se avisa lo que vence antes y las acciones se hacen de una o de muchas.
/// </summary>
public sealed class MercadoLibreVentasService : ServiceErrorBase, IMercadoLibreVentasService
{
    /// <summary>
    /// Shared, injected collaborators. _ventas is the store of sales per alias, _flujo runs the ERP
    /// steps on a sale, and _actividad both logs actions and answers history queries.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly MercadoLibreConexiones _conexiones;
    private readonly MercadoLibreMapa _mapa;
    private readonly MercadoLibreVentasMapa _ventas;
    private readonly MercadoLibreVentasFlujo _flujo;
    private readonly MercadoLibreActividad _actividad;
    /// <summary>
    /// Batch size for label requests. 120 shipments become three calls of 50, 50 and 20.
    /// </summary>
    private const int EtiquetasPorPedido = 50;
    /// <summary>
    /// Upper bound of distinct shipments per label download, so one download makes at most 10
    /// calls.
    /// </summary>
    private const int TopeEtiquetas = 500;
    /// <summary>
    /// Feedback messages and replies must be strictly shorter than this, so 159 characters is the
    /// longest accepted.
    /// </summary>
    private const int LargoCalificacion = 160;

    public MercadoLibreVentasService(IHttpContextAccessor httpContextAccessor, MercadoLibreConexiones conexiones,
        MercadoLibreMapa mapa, MercadoLibreVentasMapa ventas, MercadoLibreVentasFlujo flujo,
        MercadoLibreActividad actividad)
    {
        _httpContextAccessor = httpContextAccessor;
        _conexiones = conexiones;
        _mapa = mapa;
        _ventas = ventas;
        _flujo = flujo;
        _actividad = actividad;
    }

    /// <summary>Junta las etiquetas del envío de muchas ventas en un solo archivo. Mercado Libre las da de a 50 por pedido.</summary>
    private static byte[] UnirPdf(IEnumerable<byte[]> pdfs)
    {
        // PdfCopy writes into this stream. Closing the document finishes the file before ToArray,
        // and MemoryStream.ToArray still returns the bytes if that close also closed the stream.
        using var salida = new MemoryStream();
        var documento = new Document();
        var copia = new PdfCopy(documento, salida);
        documento.Open();
        foreach (var pdf in pdfs)
        {
            // Each batch is read on its own. Its pages are appended in order, so the result keeps
            // batch order and then page order.
            var lector = new PdfReader(pdf);
            // PdfReader numbers pages from 1, so the loop runs 1..NumberOfPages inclusive.
            for (var pagina = 1; pagina <= lector.NumberOfPages; pagina++)
                copia.AddPage(copia.GetImportedPage(lector, pagina));
            lector.Close();
        }
        documento.Close();
        return salida.ToArray();
    }

    /// <summary>ZPL va en texto. Se junta lo que venga de adentro de cada paquete.</summary>
    private static byte[] UnirZpl(IEnumerable<(byte[] Archivo, string ContentType)> tandas)
    {
        var texto = new StringBuilder();
        // The tuple's content type is bound as original and only used to detect an archive.
        foreach (var (archivo, original) in tandas)
        {
            // A batch counts as a ZIP when its content type mentions zip or its bytes start with
            // the two-byte signature ZIP archives begin with. Either check alone is enough.
            if (original.Contains("zip", StringComparison.OrdinalIgnoreCase) || archivo is [0x50, 0x4B, ..])
            {
                // Every entry of the archive is read as text and appended with a line break, in
                // the archive's entry order.
                using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(archivo));
                foreach (var entrada in zip.Entries)
                {
                    using var lector = new StreamReader(entrada.Open());
                    texto.AppendLine(lector.ReadToEnd());
                }
            }
            else texto.AppendLine(Encoding.UTF8.GetString(archivo));
        }
        // The merged labels go back as UTF-8 bytes. The caller labels them text/plain.
        return Encoding.UTF8.GetBytes(texto.ToString());
    }

    /// <summary>
    /// The company key every public method uses to reach its stored sales and its connection. It is
    /// trimmed and lowercased, and is null when there is no HTTP context or no alias claim, which
    /// each caller turns into an unauthorized error.
    /// </summary>
    private string? Alias()
    {
        var contexto = _httpContextAccessor.HttpContext;
        return contexto is null ? null : SabioAPI.Extensions.ClaimsPrincipalExtensions.GetAlias(contexto.User)?.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Name written into activity log entries. When null, the entries say "Un usuario".
    /// </summary>
    private string? Usuario()
    {
        var contexto = _httpContextAccessor.HttpContext;
        return contexto is null ? null : SabioAPI.Extensions.ClaimsPrincipalExtensions.GetUser(contexto.User);
    }

    /// <summary>Las ventas de los últimos días y los números de arriba. Si Mercado Libre no responde, van sin los mensajes sin leer.</summary>
    public async Task<MercadoLibreVentasDTO> VentasAsync(int dias, CancellationToken ct = default)
    {
        var dto = new MercadoLibreVentasDTO();
        var alias = Alias();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

        // The window is clamped to 1..60 days back from local midnight. dias = 0 becomes 1, so the
        // window starts at yesterday's midnight. dias = 90 becomes 60.
        var desde = DateTime.Today.AddDays(-Math.Clamp(dias, 1, 60));
        // The list comes only from stored sales, newest first. The API is only used below for
        // message counts.
        dto.Items = _ventas.Todas(alias)
            .Where(v => v.Fecha >= desde).OrderByDescending(v => v.Fecha).ToList();

        // Today's count and amount skip cancelled sales. The other counters below still cover the
        // whole window.
        var hoy = dto.Items.Where(v => v.Fecha.Date == DateTime.Today && v.Estado != "cancelled").ToList();
        dto.VentasHoy = hoy.Count;
        dto.VendidoHoy = hoy.Sum(v => v.Total);
        dto.ParaDespachar = dto.Items.Count(ParaDespachar);
        // Paid but with no ERP order yet. The next counter is paid, with an order, but without an
        // invoice entry.
        dto.SinEntrar = dto.Items.Count(v => v.Estado == "paid" && v.PedidoNumint is null);
        dto.SinFacturar = dto.Items.Count(v => v.Estado == "paid" && v.PedidoNumint is not null && v.FacturaAsiento is null);

        try
        {
            // Both the API client and the read below sit inside the try, so a missing connection
            // or a failing call only leaves MensajesSinLeer at its default.
            var (api, _) = await _conexiones.ApiAsync(alias, ct);
            var sin = await api.LeerAsync("messages/unread?role=seller&tag=post_sale", ct);
            // Each unread entry's resource is split on '/' and its second segment is taken as the
            // sale id. For example "packs/123/x" gives "123". A missing count counts as 1, and
            // entries for the same id are summed.
            var conteos = ((IEnumerable<JsonNode?>)(sin?["results"] as JsonArray ?? [])).OfType<JsonNode>()
                .Select(m => (Recurso: MercadoLibreApp.Texto(m["resource"])?.Split('/', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1),
                    Cantidad: (int)(MercadoLibreApp.Numero(m["count"]) ?? 1)))
                .Where(m => m.Recurso is not null)
                .GroupBy(m => m.Recurso!)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Cantidad));
            // Sales with no unread entry get 0 from GetValueOrDefault.
            foreach (var venta in dto.Items)
                venta.MensajesSinLeer = conteos.GetValueOrDefault(venta.Id);
        }
        catch (Exception ex) when (ex is MercadoLibreSinConexionException or HttpRequestException or TaskCanceledException or MercadoLibreApiException) { }

        return dto;
    }

    /// <summary>Una venta está parada cuando está pagada, es de la tienda y todavía no sale. Lo que es de Full lo despacha Mercado Libre.</summary>
    internal static bool ParaDespachar(MercadoLibreVentaDTO v) =>
        v.Estado == "paid" && v.Logistica != "fulfillment" &&
        (v.EstadoEnvio == "ready_to_ship" || v.EstadoEnvio == "handling");

    /// <summary>El detalle de una venta - los datos frescos de la orden y del envío en Mercado Libre - más su recorrido por el bridge.</summary>
    public async Task<MercadoLibreVentaDetalleDTO> VentaAsync(string id, CancellationToken ct = default)
    {
        var dto = new MercadoLibreVentaDetalleDTO();
        var alias = Alias();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

        try
        {
            // Fails with MercadoLibreSinConexionException before any read when the company has no
            // usable connection. That case is reported as a parameter error, not served from the
            // store.
            var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
            var venta = _ventas.Venta(alias, id);
            // A stored sale is re-read by the first order of its cart. An unknown id is sent as
            // given.
            var vieja = await MercadoLibreVentasMapa.LeerAsync(api, venta?.Ordenes.FirstOrDefault() ?? id, ct);
            if (vieja is not null)
            {
                // Articles are completed before saving, so the stored copy carries them.
                await _flujo.CompletarArticulosAsync(alias, conexion.VendedorId, vieja, ct);
                _ventas.Guardar(alias, vieja);
            }

            // The result is taken from the store again, keyed by the fresh id when there was one,
            // so the response matches what Guardar stored.
            venta = _ventas.Venta(alias, vieja?.Id ?? id);
            if (venta is null) return Fallar(dto, CreateNotFoundError("La venta no está en Mercado Libre."));

            dto.Venta = venta;
            // The link uses the first order of the cart, falling back to the sale id when the cart
            // lists none.
            dto.Link = $"https://www.mercadolibre.com.ar/ventas/{venta.Ordenes.FirstOrDefault() ?? venta.Id}/detalle";
            dto.Camino = Camino(alias, venta);
            return dto;
        }
        catch (MercadoLibreSinConexionException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
        {
            // When Mercado Libre fails, the stored copy is returned with its history but without
            // Link. An error is reported only when nothing was stored.
            var guardada = _ventas.Venta(alias, id);
            if (guardada is not null) { dto.Venta = guardada; dto.Camino = Camino(alias, guardada); return dto; }
            return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
        }
    }

    /// <summary>
    ///     Todo lo que el bridge pasó por estos números de venta, sea por el pedido, por el envío o por el carrito: es el
    ///     recorrido completo - quién llamó, cuándo y qué le respondió Mercado Libre - y las notificaciones que le llegaron
    ///     por este mismo camino.
    /// </summary>
    private List<MercadoLibreActividadDTO> Camino(string alias, MercadoLibreVentaDTO venta)
    {
        // Activity is matched by resource path: every order of the cart, the shipment when there
        // is one, and the pack under the sale id.
        var recursos = venta.Ordenes.Select(o => $"/orders/{o}").ToList();
        if (venta.EnvioId is not null) recursos.Add($"/shipments/{venta.EnvioId}");
        recursos.Add($"/packs/{venta.Id}");
        var camino = _actividad.Historial(alias,
            actividad => actividad.Recurso is not null && recursos.Any(r => actividad.Recurso.Contains(r, StringComparison.OrdinalIgnoreCase)), 60, 100);
        // La venta recibida se agrega al recorrido.
        camino.Add(new MercadoLibreActividadDTO
        {
            Fecha = venta.Fecha, Sentido = MercadoLibreSentido.Entrada, Resultado = MercadoLibreResultado.Hecho,
            Que = "Venta recibida", Detalle = $"{venta.Comprador} compró {MercadoLibreVentasMapa.Resumen(venta)} por {MercadoLibreVentasErp.Pesos(venta.Total)}.",
        });
        // Sorted oldest first, so the synthetic purchase lands at its own time among the logged
        // entries.
        return camino.OrderBy(a => a.Fecha).ToList();
    }

    /// <summary>Lo que se hace de a muchas, venta por venta: el camino que la venta no haya hecho todavía, ni más.</summary>
    public async Task<MercadoLibreResultadoDTO> AccionAsync(MercadoLibreVentasAccionRequestDTO pedido, CancellationToken ct = default)
    {
        var dto = new MercadoLibreResultadoDTO();
        var alias = Alias();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

        // Only these four action names map to a step. Any other text leaves paso null.
        MercadoLibreVentasFlujo.Paso? paso = pedido.Accion switch
        {
            "entrar" => MercadoLibreVentasFlujo.Paso.Entrar,
            "facturar" => MercadoLibreVentasFlujo.Paso.Facturar,
            "subir-factura" => MercadoLibreVentasFlujo.Paso.Subir,
            "nota-credito" => MercadoLibreVentasFlujo.Paso.NotaCredito,
            _ => null,
        };
        // Needs both a known step and at least one id. Neither case touches the API.
        if (paso is null || pedido.Ids.Count == 0) return Fallar(dto, CreateParameterError("Acción desconocida o ninguna venta elegida."));

        // Keeps the step texts of the last sale processed. They are only shown when exactly one
        // sale succeeded and nothing failed, so in that case they belong to that sale.
        List<string>? atenciones = null;
        try
        {
            var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
            // Duplicate ids are processed once.
            foreach (var id in pedido.Ids.Distinct())
            {
                try
                {
                    var guardada = _ventas.Venta(alias, id);
                    // Each sale is re-read fresh, by the first order of its stored cart or by the
                    // id itself.
                    var llego = await MercadoLibreVentasMapa.LeerAsync(api, guardada?.Ordenes.FirstOrDefault() ?? id, ct);
                    // A sale Mercado Libre no longer returns is recorded as a failure, and the
                    // loop moves on to the next id.
                    if (llego is null) { dto.Fallas.Add(new() { Clave = id, Texto = "La venta ya no está en Mercado Libre." }); continue; }
                    await _flujo.CompletarArticulosAsync(alias, conexion.VendedorId, llego, ct);

                    // The step returns one text per thing it did. An empty list means it did
                    // nothing.
                    var hechos = await _flujo.ProcesarAsync(alias, llego, api, conexion, paso.Value, ct);
                    atenciones = hechos;
                    // A text starting with "no " marks that step as failed, and the first such
                    // text is the one reported.
                    var fallo = hechos.FirstOrDefault(h => h.StartsWith("no ", StringComparison.Ordinal));
                    // When nothing was done, the reason comes from the stored sale as it is after
                    // processing, or from the fresh read if it was not stored.
                    var sinEfecto = hechos.Count == 0 ? NadaParaHacer(_ventas.Venta(alias, llego.Id) ?? llego, paso.Value) : null;
                    if (fallo is not null || sinEfecto is not null)
                        dto.Fallas.Add(new() { Clave = id, Texto = fallo ?? sinEfecto! });
                    else dto.Hechos++;
                    // Every processed sale is logged: Error when a step failed, Aviso when nothing
                    // was done, Hecho otherwise.
                    _actividad.Registrar(alias, new MercadoLibreActividadDTO
                    {
                        Sentido = MercadoLibreSentido.Accion,
                        Resultado = fallo is not null ? MercadoLibreResultado.Error : sinEfecto is null ? MercadoLibreResultado.Hecho : MercadoLibreResultado.Aviso,
                        Que = $"Venta de {llego.Comprador}",
                        Detalle = $"{Usuario() ?? "Un usuario"}: {sinEfecto ?? string.Join("; ", hechos)}.",
                        Recurso = $"/orders/{llego.Ordenes.FirstOrDefault()}",
                    });
                }
                catch (MercadoLibreApiException ex) { dto.Fallas.Add(new() { Clave = id, Texto = $"Mercado Libre no lo aceptó: {ex.ParaElUsuario}" }); }
                catch (InvalidOperationException ex) { dto.Fallas.Add(new() { Clave = id, Texto = ex.Message }); }
            }
        }
        catch (MercadoLibreSinConexionException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { dto.Fallas.Add(new() { Clave = "-", Texto = "Mercado Libre dejó de responder: probá de nuevo con las que faltan." }); }

        // One success, no failures and step texts gives "Listo: a; b.". No successes and one
        // failure gives that failure's text. 3 done with 2 failures gives "3 bien; 2 no: " plus
        // the first failure. With no failures the message counts the sales done.
        dto.Mensaje = dto.Fallas.Count == 0 && dto.Hechos == 1 && atenciones is { Count: > 0 }
            ? $"Listo: {string.Join("; ", atenciones)}."
            : dto.Fallas.Count > 0
                ? dto.Hechos == 0 && dto.Fallas.Count == 1 ? dto.Fallas[0].Texto : $"{dto.Hechos} bien; {dto.Fallas.Count} no: {dto.Fallas[0].Texto}"
                : $"Listo: {dto.Hechos} {(dto.Hechos == 1 ? "venta" : "ventas")}.";
        return dto;
    }

    /// <summary>
    ///     Por qué una venta está donde está y no más adelante, cuando el paso pedido no hizo nada.
    /// </summary>
    private static string? NadaParaHacer(MercadoLibreVentaDTO v, MercadoLibreVentasFlujo.Paso paso) => paso switch
    {
        MercadoLibreVentasFlujo.Paso.Entrar => v.PedidoNumint is not null ? $"ya estaba en el ERP ({v.Pedido})"
            : v.Estado != "paid" ? "no entra al ERP hasta que esté pagada"
            : "no entró (abrí la venta para ver por qué)",
        MercadoLibreVentasFlujo.Paso.Facturar => v.FacturaAsiento is not null ? $"ya estaba facturada ({v.Factura}{(v.Recibo is not null ? $", cobrada con {v.Recibo}" : "")})"
            : v.Estado != "paid" ? "no se factura hasta que esté pagada"
            : v.PedidoNumint is null ? "primero tiene que entrar al ERP"
            : "no se facturó (abrí la venta para ver por qué)",
        MercadoLibreVentasFlujo.Paso.Subir => v.FacturaSubida ? "la factura ya estaba en la venta"
            : v.FacturaAsiento is null ? "todavía no tiene factura para subir"
            : "no se subió la factura (abrí la venta para ver por qué)",
        MercadoLibreVentasFlujo.Paso.NotaCredito => v.NotaCreditoAsiento is not null ? $"ya tenía la nota de crédito {v.NotaCredito}"
            : v.FacturaAsiento is null ? "no tiene factura: no lleva nota de crédito"
            : v.Estado != "cancelled" ? "no hay una devolución recibida ni un reintegro sin su nota de crédito"
            : "no se hizo la nota de crédito (abrí la venta para ver por qué)",
        _ => null,
    };

    /// <summary>
    ///     Las etiquetas del envío de muchas ventas, en un solo archivo, para imprimirlas de corrido. Mercado Libre da
    ///     hasta 50 por paquete y la lista de ventas suele pasar eso: se le pega varias veces y se juntan.
    /// </summary>
    public async Task<(byte[]? Archivo, string ContentType, string? Error)> EtiquetasAsync(List<string> ids, string? formato, CancellationToken ct = default)
    {
        var alias = Alias();
        // Errors here come back in the tuple's third item, with no file and an empty content type.
        if (alias is null) return (null, string.Empty, "No se pudo identificar la empresa.");

        var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));
        // An explicit format wins over the company's rule. Anything other than "zpl2" becomes
        // "pdf".
        var tipo = (formato ?? reglas.FormatoEtiqueta) == "zpl2" ? "zpl2" : "pdf";

        // Ids without a stored sale or without a shipment are dropped. Sales that share a shipment
        // yield one label.
        var envios = ids.Select(id => _ventas.Venta(alias, id)?.EnvioId).OfType<string>().Distinct().ToList();
        if (envios.Count == 0) return (null, string.Empty, "Las ventas elegidas no tienen envío de Mercado Libre para imprimir.");
        // Both checks use only stored data, so they are answered before any call to Mercado Libre.
        if (envios.Count > TopeEtiquetas) return (null, string.Empty, $"De a {TopeEtiquetas} etiquetas por vez: elegí menos ventas.");

        try
        {
            var (api, _) = await _conexiones.ApiAsync(alias, ct);
            var tandas = new List<(byte[] Archivo, string ContentType)>();
            // One request per batch of up to 50 shipments. All batches are fetched before merging.
            foreach (var pedido in envios.Chunk(EtiquetasPorPedido))
                tandas.Add(await api.ArchivoAsync($"shipment_labels?shipment_ids={string.Join(',', pedido)}&response_type={tipo}", ct));

            byte[] archivo;
            string original;
            // A single batch is returned exactly as received, with its own content type, which may
            // be a ZIP. Only several batches are merged.
            if (tandas.Count == 1) (archivo, original) = tandas[0];
            else if (tipo != "pdf") { archivo = UnirZpl(tandas); original = "text/plain"; }
            else { archivo = UnirPdf(tandas.Select(t => t.Archivo)); original = "application/pdf"; }

            // Logged as an incoming entry. The resource list holds at most the first 10 shipments.
            _actividad.Registrar(alias, new MercadoLibreActividadDTO
            {
                Sentido = MercadoLibreSentido.Entrada,
                Resultado = MercadoLibreResultado.Hecho,
                Que = envios.Count == 1 ? "Etiqueta impresa" : $"{envios.Count} etiquetas impresas",
                Detalle = $"{Usuario() ?? "Un usuario"} bajó {(envios.Count == 1 ? "la etiqueta" : "las etiquetas")} en {(tipo == "zpl2" ? "ZPL" : "PDF")}.",
                Recurso = string.Join(",", envios.Take(10).Select(e => $"/shipments/{e}")),
            });
            return (archivo, original, null);
        }
        catch (MercadoLibreSinConexionException ex) { return (null, string.Empty, ex.Message); }
        catch (MercadoLibreApiException ex) { return (null, string.Empty, $"Mercado Libre no dio las etiquetas: {ex.Mensaje}"); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return (null, string.Empty, "Mercado Libre no respondió. Probá de nuevo en un rato."); }
    }

    /// <summary>
    ///     Trae todo lo que vendió: las ventas que no haya registrado, las que cambiaron de estado y, por cada una, lo que
    ///     le falta en el ERP. Es el botón de «avance» cuando en Mercado Libre hay más de lo que hay escrito acá - porque
    ///     una venta pudo entrar con el conector caído, por otro camino o antes de conectarlo - y de paso sirve para llevar
    ///     al ERP lo que quedó a medio hacer. Va de adelante para atrás y para solo.
    /// </summary>
    public async Task<MercadoLibreResultadoDTO> PonerseAlDiaAsync(int dias, CancellationToken ct = default)
    {
        var dto = new MercadoLibreResultadoDTO();
        var alias = Alias();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

        try
        {
            var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
            // The window is clamped to 1..30 days before the shared static catch-up runs.
            var (hechos, nuevas) = await PonerseAlDiaAsync(alias, api, conexion, Math.Clamp(dias, 1, 30), _flujo, _ventas, ct);
            dto.Hechos = hechos;
            // hechos counts distinct carts read, and nuevas counts those that were not stored
            // before.
            dto.Mensaje = nuevas > 0
                ? $"Listo: {nuevas} {(nuevas == 1 ? "venta nueva" : "ventas nuevas")} de {hechos} revisadas."
                : $"Estaba al día: {hechos} ventas revisadas.";
            return dto;
        }
        catch (MercadoLibreSinConexionException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
        {
            return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
        }
    }

    /// <summary>
    ///     Recorre de a 50 las ventas recientes de Mercado Libre y procesa las que no estaban guardadas o cambiaron de
    ///     estado. Devuelve cuántas leyó y cuántas eran nuevas.
    /// </summary>
    internal static async Task<(int Leidas, int Nuevas)> PonerseAlDiaAsync(string alias, MercadoLibreApi api, MercadoLibreConexion conexion,
        int dias, MercadoLibreVentasFlujo flujo, MercadoLibreVentasMapa ventas, CancellationToken ct)
    {
        // The start date is sent in UTC with a literal -00:00 offset and is URL-escaped because of
        // the colons.
        var desde = DateTime.UtcNow.AddDays(-dias).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'-00:00'", System.Globalization.CultureInfo.InvariantCulture);
        var leidas = 0;
        var nuevas = 0;
        // Orders are keyed by pack_id when present, so several orders of one cart are handled once
        // through the first one seen.
        var vistas = new HashSet<string>(StringComparer.Ordinal);
        // Pages of 50 with offsets 0..950, so at most 20 calls and 1000 orders are read.
        for (var offset = 0; offset < 1000; offset += 50)
        {
            var pagina = await api.LeerAsync(
                $"orders/search?seller={conexion.VendedorId}&order.date_created.from={Uri.EscapeDataString(desde)}&sort=date_desc&limit=50&offset={offset}", ct);
            var resultados = (pagina?["results"] as JsonArray)?.OfType<JsonNode>().ToList() ?? [];
            foreach (var resumen in resultados)
            {
                var id = MercadoLibreApp.Texto(resumen?["id"]);
                // Orders without an id, or whose cart was already seen, are skipped and not
                // counted.
                if (id is null || !vistas.Add(MercadoLibreApp.Texto(resumen?["pack_id"]) ?? id)) continue;
                leidas++;
                var estado = MercadoLibreApp.Texto(resumen?["status"]);
                var guardada = ventas.Venta(alias, id);
                // A stored sale is skipped when its status is unchanged and it is either already
                // in the ERP or not paid. Paid sales still missing an ERP order are retried on
                // every run.
                if (guardada is not null && guardada.Estado == estado && (guardada.PedidoNumint is not null || estado != "paid")) continue;
                var venta = await MercadoLibreVentasMapa.LeerAsync(api, id, ct);
                if (venta is null) continue;
                // Only sales absent from the store count as new, and only once they were read
                // successfully.
                if (guardada is null) nuevas++;
                await flujo.CompletarArticulosAsync(alias, conexion.VendedorId, venta, ct);
                // Anterior a la conexión: se guarda el estado, pero nada del ERP.
                if (venta.Fecha < conexion.Cuenta.ConectadaEl) ventas.Guardar(alias, venta);
                else await flujo.ProcesarAsync(alias, venta, api, conexion, MercadoLibreVentasFlujo.Paso.Segun, ct);
            }
            var total = (int?)MercadoLibreApp.Numero(pagina?["paging"]?["total"]) ?? 0;
            // Stops on a short page or when the next offset passes the total. With total 120 the
            // offsets are 0, 50 and 100, then 150 >= 120 ends it.
            if (resultados.Count < 50 || offset + 50 >= total) break;
        }
        return (leidas, nuevas);
    }

    /// <summary>Lo que hay que hacer hoy de corrido, con cuánto falta antes del corte.</summary>
    public async Task<MercadoLibreResumenDTO> ResumenAsync(CancellationToken ct = default)
    {
        var dto = new MercadoLibreResumenDTO();
        var alias = Alias();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

        // Every count in this block comes from stored sales, so it is filled in even without a
        // connection.
        var todas = _ventas.Todas(alias);
        var paraDespachar = todas.Where(ParaDespachar).ToList();
        dto.ParaDespachar = paraDespachar.Count;
        // Earliest dispatch deadline among sales waiting to ship. It is null when none has one.
        dto.PrimerDespacho = paraDespachar.Select(v => v.DespacharAntes).Where(f => f.HasValue).Min();
        // Unlike the sales list, this count only includes unentered paid sales that carry a
        // recorded problem.
        dto.SinEntrar = todas.Count(v => v.Estado == "paid" && v.PedidoNumint is null && v.Problema is not null);
        // Invoices awaiting confirmation are counted apart and kept out of the plain "not
        // invoiced" count.
        dto.SinFacturar = todas.Count(v => v.Estado == "paid" && v.PedidoNumint is not null && v.FacturaAsiento is null && !v.FacturaAConfirmar);
        dto.FacturasAConfirmar = todas.Count(v => v.Estado == "paid" && v.FacturaAsiento is null && v.FacturaAConfirmar);

        var hoy = todas.Where(v => v.Fecha.Date == DateTime.Today && v.Estado != "cancelled").ToList();
        dto.VentasHoy = hoy.Count;
        dto.VendidoHoy = hoy.Sum(v => v.Total);

        var conexion = await _conexiones.LeerAsync(alias, ct);
        // Without a connection, or with a cut one, the summary stops with the stored counts only.
        if (conexion is null || conexion.Cortada) return dto;

        var publicaciones = _mapa.Leer(alias, conexion.VendedorId);
        // Publication problems come from the stored publication map, not from the API.
        dto.PublicacionesConProblemas = publicaciones.Items.Values.Count(i => i.Estado == "under_review" || i.SubEstados.Any(s => s is "warning" or "waiting_for_patch" or "held"));

        MercadoLibreApi api;
        // If the API client can't be built, the stored counts are returned instead of an error.
        try { (api, _) = await _conexiones.ApiAsync(alias, ct); }
        catch (Exception ex) when (ex is MercadoLibreSinConexionException or HttpRequestException or TaskCanceledException or MercadoLibreApiException) { return dto; }

        // Each block runs on its own through ParteAsync, so a failing call leaves only its own
        // fields at their defaults.
        await ParteAsync(async () =>
        {
            // Sorted ascending with a limit of 1, so total gives the number of unanswered
            // questions and the single one returned is the oldest.
            var ultima = await api.LeerAsync(
                $"questions/search?seller_id={conexion.VendedorId}&status=UNANSWERED&api_version=4&sort_fields=date_created&sort_types=ASC&limit=1", ct);
            dto.Preguntas = (int?)MercadoLibreApp.Numero(ultima?["total"]) ?? 0;
            var la = (ultima?["questions"] as JsonArray)?.FirstOrDefault();
            dto.PreguntaMasVieja = MercadoLibreVentasMapa.Fecha(la?["date_created"]);
            dto.PreguntaTexto = MercadoLibreApp.Texto(la?["text"]);
        });

        await ParteAsync(async () =>
        {
            var reclamos = await MercadoLibrePosventaService.ReclamosAbiertosAsync(api, conexion.VendedorId, ct);
            dto.Reclamos = reclamos.Count;
            // Earliest due date among the actions available to the respondent side in any open
            // claim. It is null when none has a date.
            dto.ReclamoVence = reclamos.SelectMany(r => r["players"] as JsonArray ?? [])
                .Where(p => MercadoLibreApp.Texto(p?["role"]) == "respondent")
                .SelectMany(p => p?["available_actions"] as JsonArray ?? [])
                .Select(a => MercadoLibreVentasMapa.Fecha(a?["due_date"]))
                .Where(f => f.HasValue).Min();
        });

        await ParteAsync(async () =>
        {
            var sin = await api.LeerAsync("messages/unread?role=seller&tag=post_sale", ct);
            // Unread counts are summed across entries, and an entry without a count counts as 1.
            dto.Mensajes = (sin?["results"] as JsonArray)?.Sum(m => (int)(MercadoLibreApp.Numero(m?["count"]) ?? 1)) ?? 0;
        });

        // Invitaciones a promociones que todavía se pueden aceptar. Si la API contesta un error, acá sale en silencio.
        await ParteAsync(async () =>
        {
            // Test-user accounts, detected by nickname prefix, ask for the test version of the
            // promotions list.
            var modo = conexion.Cuenta.Nickname.StartsWith("TESTUSER", StringComparison.OrdinalIgnoreCase) ? "&version=test" : string.Empty;
            var promociones = await api.LeerAsync($"seller-promotions/users/{conexion.VendedorId}?app_version=v2{modo}&limit=50", ct);
            // An invitation counts when it is not finished and its deadline is after now. A
            // missing deadline compares false and is left out.
            var invitaciones = (promociones?["results"] as JsonArray ?? [])
                .OfType<JsonNode>().Where(p => MercadoLibreApp.Texto(p["status"]) != "finished" && MercadoLibreVentasMapa.Fecha(p["deadline_date"]) > DateTime.Now).ToList();
            dto.Invitaciones = invitaciones.Count;
            dto.InvitacionVence = invitaciones.Select(p => MercadoLibreVentasMapa.Fecha(p["deadline_date"])).Min();
        });

        return dto;
    }

    /// <summary>Lo caído no tapa lo que pudo traerse: cada parte está sola.</summary>
    private static async Task ParteAsync(Func<Task> parte)
    {
        // Only network, timeout and API exceptions are swallowed. Any other exception still
        // propagates to the caller.
        try { await parte(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException) { }
    }

    /// <summary>Motivos por los que una venta no se concretó, con su texto para mostrar.</summary>
    private static readonly (string Clave, string Texto)[] MotivosNoConcretada =
    [
        ("OUT_OF_STOCK", "Me quedé sin stock"), ("BUYER_REGRETS", "El comprador se arrepintió"),
        ("BUYER_DID_NOT_ANSWER", "El comprador no responde"), ("BUYER_NOT_ENOUGH_MONEY", "El comprador no tenía el dinero"),
        ("SELLER_REGRETS", "Me arrepentí yo"), ("UNAVAILABLE_PRODUCT", "El producto no está disponible"),
        ("WRONG_RECEIVER_ADDRESS", "La dirección de entrega está mal"), ("UNFRIENDLY_SHIPMENT_POLICY", "No aceptó la forma de envío"),
        ("SELLER_ADDRESS_WITHDRAWAL", "Prefirió retirarlo personalmente"), ("HIGH_SHIPMENT_COST", "El envío salía muy caro"),
        ("SHIPMENT_PROBLEM_OTHER", "Otro problema con el envío"), ("DUBIOUS_BUYER", "El comprador no es confiable"),
        ("THEY_NOT_HONORING_POLICIES", "El comprador no respetó las políticas"), ("OTHER_MY_RESPONSIBILITY", "Otro motivo, de mi parte"),
        ("OTHER_THEIR_RESPONSIBILITY", "Otro motivo, de parte del comprador"),
    ];

    /// <summary>Las dos calificaciones de una venta, si existen.</summary>
    public async Task<MercadoLibreCalificacionesDTO> CalificacionesAsync(string id, CancellationToken ct = default)
    {
        // The list of reasons is filled first, so the client gets it even when the call fails.
        var dto = new MercadoLibreCalificacionesDTO { Motivos = MotivosNoConcretada.Select((m) => new MercadoLibreOpcionDTO { Clave = m.Clave, Texto = m.Texto }).ToList() };
        var alias = Alias();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

        try
        {
            var (api, _) = await _conexiones.ApiAsync(alias, ct);
            // Feedback is read order by order across the cart. The first seller and buyer feedback
            // found are kept, and reading stops once both are there.
            foreach (var orden in Ordenes(alias, id))
            {
                var feedback = await api.LeerAsync($"orders/{Uri.EscapeDataString(orden)}/feedback", ct);
                dto.Tuya ??= Calificacion(feedback?["sale"]);
                dto.DelComprador ??= Calificacion(feedback?["purchase"]);
                if (dto.Tuya is not null && dto.DelComprador is not null) break;
            }
            return dto;
        }
        catch (MercadoLibreSinConexionException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }
        catch (MercadoLibreApiException ex) { return Fallar(dto, CreateParameterError($"Mercado Libre no dio las calificaciones: {ex.ParaElUsuario}")); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }
    }

    /// <summary>
    /// Califica al comprador en cada orden del carrito de la venta: concretada, con su calificación y mensaje; no
    /// concretada, con el motivo y si el stock vuelve a la publicación.
    /// </summary>
    public async Task<MercadoLibreCalificacionesDTO> CalificarAsync(string id, MercadoLibreCalificarRequestDTO pedido, CancellationToken ct = default)
    {
        var alias = Alias();
        if (alias is null) return Fallar(new MercadoLibreCalificacionesDTO(), CreateUnauthorizedError("No se pudo identificar la empresa."));
        // A null message counts as empty, so it is rejected by the length check.
        var mensaje = (pedido.Mensaje ?? string.Empty).Trim();
        // Accepts 1..159 characters after trimming.
        if (mensaje.Length == 0 || mensaje.Length >= LargoCalificacion)
            return Fallar(new MercadoLibreCalificacionesDTO(), CreateParameterError($"El mensaje tiene que tener menos de {LargoCalificacion} caracteres."));
        // A reason from the known list is only required when the sale is marked as not fulfilled.
        if (!pedido.Concretada && !MotivosNoConcretada.Any(m => m.Clave == pedido.Motivo))
            return Fallar(new MercadoLibreCalificacionesDTO(), CreateParameterError("Elegí por qué la venta no se concretó."));

        try
        {
            var (api, _) = await _conexiones.ApiAsync(alias, ct);
            // Both bodies send the rating. Only the unfulfilled one adds the reason and whether
            // stock returns to the listing.
            object cuerpo = pedido.Concretada
                ? new { fulfilled = true, rating = pedido.Calificacion, message = mensaje }
                : new { fulfilled = false, rating = pedido.Calificacion, message = mensaje, reason = pedido.Motivo, restock_item = pedido.Reponer };
            // The same feedback is posted to every order of the cart, one after another. An
            // exception stops the loop after the orders already rated.
            foreach (var orden in Ordenes(alias, id))
                await api.CrearAsync($"orders/{Uri.EscapeDataString(orden)}/feedback", cuerpo, ct);
            _actividad.Registrar(alias, new MercadoLibreActividadDTO
            {
                Sentido = MercadoLibreSentido.Accion,
                Resultado = MercadoLibreResultado.Hecho,
                Que = $"Venta {id}",
                Detalle = $"{Usuario() ?? "Un usuario"} calificó al comprador: «{MercadoLibreDescriptor.Recortar(mensaje, 120)}».",
                Evento = "orders_feedback",
                Recurso = $"/orders/{id}",
            });
            // The answer is the feedback read back from Mercado Libre, not the body that was sent.
            return await CalificacionesAsync(id, ct);
        }
        catch (MercadoLibreSinConexionException ex) { return Fallar(new MercadoLibreCalificacionesDTO(), CreateParameterError(ex.Message)); }
        catch (MercadoLibreApiException ex) { return Fallar(new MercadoLibreCalificacionesDTO(), CreateParameterError($"Mercado Libre no aceptó la calificación: {ex.ParaElUsuario}")); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(new MercadoLibreCalificacionesDTO(), CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }
    }

    /// <summary>Responde la calificación que dejó el comprador.</summary>
    public async Task<MercadoLibreCalificacionesDTO> ResponderCalificacionAsync(string id, string respuesta, CancellationToken ct = default)
    {
        var alias = Alias();
        if (alias is null) return Fallar(new MercadoLibreCalificacionesDTO(), CreateUnauthorizedError("No se pudo identificar la empresa."));
        respuesta = respuesta.Trim();
        if (respuesta.Length == 0 || respuesta.Length >= LargoCalificacion)
            return Fallar(new MercadoLibreCalificacionesDTO(), CreateParameterError($"La respuesta tiene que tener menos de {LargoCalificacion} caracteres."));

        // The buyer's feedback is read first to get its id. A failed read is returned as it came.
        var antes = await CalificacionesAsync(id, ct);
        if (!antes.Success) return antes;
        var suya = antes.DelComprador;
        // Without the buyer's feedback, or with a non-positive id, there is nothing to reply to.
        if (suya is null || suya.Id <= 0) return Fallar(antes, CreateParameterError("El comprador todavía no calificó."));

        try
        {
            var (api, _) = await _conexiones.ApiAsync(alias, ct);
            // The id is formatted with the invariant culture so the path holds plain digits.
            await api.CrearAsync($"feedback/{suya.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)}/reply", new { reply = respuesta }, ct);
            _actividad.Registrar(alias, new MercadoLibreActividadDTO
            {
                Sentido = MercadoLibreSentido.Accion,
                Resultado = MercadoLibreResultado.Hecho,
                Que = $"Venta {id}",
                Detalle = $"{Usuario() ?? "Un usuario"} respondió la calificación del comprador: «{MercadoLibreDescriptor.Recortar(respuesta, 120)}».",
                Evento = "orders_feedback",
                Recurso = $"/orders/{id}",
            });
            return await CalificacionesAsync(id, ct);
        }
        catch (MercadoLibreSinConexionException ex) { return Fallar(new MercadoLibreCalificacionesDTO(), CreateParameterError(ex.Message)); }
        catch (MercadoLibreApiException ex) { return Fallar(new MercadoLibreCalificacionesDTO(), CreateParameterError($"Mercado Libre no aceptó la respuesta: {ex.ParaElUsuario}")); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(new MercadoLibreCalificacionesDTO(), CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }
    }

    /// <summary>Los números de orden del carrito de la venta; si no hay ninguno, el id mismo.</summary>
    private List<string> Ordenes(string alias, string id)
    {
        // Feedback calls go per order. A sale that is unknown or lists no orders falls back to the
        // id itself.
        var venta = _ventas.Venta(alias, id);
        return venta is { Ordenes.Count: > 0 } ? venta.Ordenes : [id];
    }

    /// <summary>El nodo de feedback de Mercado Libre pasado al resumen de la web.</summary>
    private static MercadoLibreCalificacionDTO? Calificacion(JsonNode? nodo)
    {
        // A node without a numeric id is treated as no feedback at all.
        if (nodo is null || MercadoLibreApp.Numero(nodo["id"]) is not decimal id) return null;
        var motivo = MercadoLibreApp.Texto(nodo["reason"]);
        return new MercadoLibreCalificacionDTO
        {
            Id = (long)id,
            Concretada = nodo["fulfilled"] is JsonValue visto && visto.TryGetValue<bool>(out var concretada) && concretada,
            Calificacion = MercadoLibreApp.Texto(nodo["rating"]),
            Mensaje = MercadoLibreApp.Texto(nodo["message"]),
            Motivo = motivo is null ? null : MotivosNoConcretada.FirstOrDefault((m) => m.Clave == motivo).Texto ?? motivo.Replace('_', ' ').ToLowerInvariant(),
            Respuesta = MercadoLibreApp.Texto((nodo["reply"] as JsonObject)?["text"]) ?? MercadoLibreApp.Texto(nodo["reply"]),
            Fecha = MercadoLibreVentasMapa.Fecha(nodo["date_created"]),
        };
    }

    /// <summary>
    /// Marks the same DTO as failed and returns it, so fields already filled, such as the reasons
    /// list, reach the client with the error.
    /// </summary>
    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }
}
