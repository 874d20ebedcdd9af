/*
 * Queries a Graylog server over HTTP for CRM log messages, either as one page of messages or as a
 * per-product graph with level counts and client and user facets. Both paths build the same Lucene
 * query string from the caller's filter through ArmarQuery, so the list and the graph select the
 * same messages. BuscarAsync calls the universal search endpoint and maps each message to an item.
 * ObtenerGrafoAsync first posts a pivot aggregation built by ArmarPivot and reads it with
 * LeerPivot; if that returns null or throws, it falls back to MuestrearAsync, which pages one
 * batch through BuscarAsync and groups it in memory. ProductosVistos is shared by every path: it
 * maps stream names to canonical products and fixes the order of product nodes in each graph.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Settings are read once in the constructor; afterwards the only shared mutable state is the
/// static warning flag _agregacionAvisada.
/// </summary>
public class GraylogSearchService : IGraylogSearchService
{
    /// <summary>
    /// Graylog's REST API rejects POST requests that lack this header, so the pivot search in
    /// AgregarAsync relies on the constructor adding it.
    /// </summary>
    private const string HeaderRequeridoPor = "X-Requested-By";
    /// <summary>
    /// A client filter equal to this exact text, compared case-sensitively, adds no client clause,
    /// so choosing it searches every client.
    /// </summary>
    private const string ClienteDesconocido = "Sin cliente";
    /// <summary>
    /// Escapar puts a backslash before each of these characters before a value is embedded in a
    /// quoted phrase.
    /// </summary>
    private const string EspecialesLucene = "+-&|!(){}[]^\"~*?:\\/";
    /// <summary>
    /// Field names are used both to build queries and to read messages and pivot keys.
    /// QueryProductos and QuerySinStream write "StreamName" literally, so changing CampoProducto
    /// alone would make the two sides disagree.
    /// </summary>
    private const string CampoProducto = "StreamName";
    private const string CampoCliente = "Empresa";
    private const string CampoUsuario = "Usuario";
    /// <summary>
    /// Holds the syslog severity (0–7), which NivelDesdeSyslog turns into a CrmLogNivel and
    /// RangoNivel turns back into a query range.
    /// </summary>
    private const string CampoNivel = "level";
    /// <summary>
    /// Row limits for the client and user terms pivots. Facets past these counts are not returned
    /// by the exact aggregation, while the sampling path groups every client and user in its
    /// sample.
    /// </summary>
    private const int TopeClientes = 80;
    private const int TopeUsuarios = 40;
    private const string CampoFecha = "timestamp";
    /// <summary>
    /// Series ids sent in the pivot request. LeerPivot and MezclarOtros look for these same strings
    /// as the second element of each value key, so the request and the reader must use identical
    /// ids.
    /// </summary>
    private const string SerieConteo = "count()";
    private const string SerieUltimo = "max(timestamp)";
    /// <summary>
    /// Column limit for the level group; 12 is above the eight syslog severities.
    /// </summary>
    private const int TopeNiveles = 12;

    /// <summary>
    /// Canonical product names. Every graph has exactly one node per entry of ProductosVistos, in
    /// that table's order.
    /// </summary>
    public const string ProductoApi = "MelvaZaApi";
    public const string ProductoBuho = "BuhoPicking";
    public const string ProductoDesktop = "MelvaZaDesktop";
    public const string ProductoOtros = "Otros";

    /// <summary>
    /// Each canonical product with the stream names that map to it, compared case-insensitively by
    /// Canonica. Entry order decides node order in the graph and which product wins when Canonica
    /// scans for a match. Its length also sets the pivot row limit (4 + 4 = 8).
    /// </summary>
    private static readonly (string Producto, string[] Streams)[] ProductosVistos =
    [
        (ProductoApi, ["MelvaZaApi", "MelvaZaAPI"]),
        (ProductoBuho, ["BuhoPicking", "Buho", "BuhoPickingApp"]),
        (ProductoDesktop, ["MelvaZaDesktop"]),
        (ProductoOtros, ["Otros"])
    ];

    /// <summary>
    /// Used as a once-per-process flag through Interlocked.Exchange. Only the first aggregation
    /// failure in any instance logs a warning; later failures fall back to sampling without
    /// logging.
    /// </summary>
    private static int _agregacionAvisada;

    private readonly HttpClient _http;
    private readonly string _token;
    private readonly int _maxLimit;

    /// <summary>
    /// Auth and Accept headers are set on the injected HttpClient only when a token exists. With no
    /// token, Habilitado is false and both public methods return before any request is sent.
    /// </summary>
    public GraylogSearchService(HttpClient http, IConfiguration configuration)
    {
        _http = http;
        // A missing token becomes an empty string, which keeps Habilitado false.
        _token = configuration["Settings:Graylog:Token"] ?? string.Empty;
        // Page size cap, defaulting to 500 and clamped to 10..5000. For example, a configured
        // 20000 becomes 5000 and 3 becomes 10. It also sets the sample size in MuestrearAsync.
        _maxLimit = Math.Clamp(configuration.GetValue(
            "Settings:Graylog:MaxLimit", 500), 10, 5000);

        // Relative window used when the filter has no absolute range and no positive RangeSeconds;
        // default 3600, and never below 60 (a configured 30 becomes 60).
        VentanaPorDefectoSegundos = Math.Max(60, configuration.GetValue(
            "Settings:Graylog:DefaultRangeSeconds", 3600));

        if (!string.IsNullOrWhiteSpace(_token))
        {
            // Graylog accepts an access token as Basic credentials, with the token as the user
            // name and the literal "token" as the password.
            var credencial = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_token}:token"));
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credencial);
            _http.DefaultRequestHeaders.TryAddWithoutValidation(HeaderRequeridoPor, "sabio-api");
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
    }

    /// <summary>
    /// Both parts are needed: requests use relative URLs such as "api/search/...", which resolve
    /// against BaseAddress.
    /// </summary>
    public bool Habilitado => !string.IsNullOrWhiteSpace(_token) && _http.BaseAddress is not null;

    public int VentanaPorDefectoSegundos { get; }

    /// <summary>
    /// HTTP and JSON failures become Error text on the result rather than exceptions; only an
    /// OperationCanceledException raised while ct is cancelled propagates. The returned DTO echoes
    /// the effective offset, limit and query.
    /// </summary>
    public async Task<CrmLogsPaginadoDTO> BuscarAsync(CrmLogFiltroDTO filtro, CancellationToken ct = default)
    {
        // A null filter acts as an empty filter, which searches every known product plus messages
        // without StreamName over the default window.
        filtro ??= new CrmLogFiltroDTO();
        var query = ArmarQuery(filtro);
        // Negative offsets become 0; anything above 10000 becomes 10000.
        var offset = Math.Clamp(filtro.Offset, 0, 10000);
        // Graylog responde error 400, no una lista vacía, cuando offset+limit supera los 10.000 mensajes:
        // el tope pasa a ser el borde de la ventana y la página se acota a lo que aún puede entregar.
        var limit = Math.Min(
            Math.Clamp(filtro.Limit <= 0 ? 100 : filtro.Limit, 1, _maxLimit),
            10000 - offset);
        // Example: Offset 9950 and Limit 200 with _maxLimit 500 give limit min(200, 50) = 50.
        // Offset 10000 gives limit 0, which the check below reports as an error. A Limit of 0 or
        // less means 100.
        var paginado = new CrmLogsPaginadoDTO { Offset = offset, Limit = limit, Query = query };

        // Checked after the query is built so a disabled service still reports the query it would
        // have run.
        if (!Habilitado)
        {
            paginado.Error = "Graylog no está configurado en este entorno.";
            return paginado;
        }
        if (limit <= 0)
        {
            paginado.Error = $"Graylog no pagina más allá de {10000:N0} mensajes: afiná el filtro o la ventana.";
            return paginado;
        }

        try
        {
            // The clamped offset is sent, not the filter's raw value.
            using var documento = await ConsultarAsync(filtro, query, limit, paginado.Offset, ct);
            var raiz = documento.RootElement;

            // A missing or non-integer total_results yields 0 even when items were read.
            paginado.Total = raiz.TryGetProperty("total_results", out var total) && total.TryGetInt64(out var cantidad)
                ? cantidad
                : 0;

            paginado.Items = LeerMensajes(raiz);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // No se registra la respuesta completa: puede contener datos del cliente.
            Comunes.MyLogger.logger.Error(ex, "[CRM-API] Graylog: falló la búsqueda con query {Query}", query);
            paginado.Error = "No se pudo consultar Graylog.";
        }

        return paginado;
    }

    /// <summary>
    /// Always returns a graph; problems are reported through its Error property. The window used
    /// for the labels comes from ResolverVentana and is fixed before any query runs.
    /// </summary>
    public async Task<CrmLogsGrafoDTO> ObtenerGrafoAsync(CrmLogFiltroDTO filtro, CancellationToken ct = default)
    {
        filtro ??= new CrmLogFiltroDTO();

        // Una sola ventana para la consulta y el rótulo: así el período mostrado es el período analizado.
        var (desde, hasta) = ResolverVentana(filtro);
        var generado = DateTime.UtcNow;

        if (!Habilitado)
        {
            return new CrmLogsGrafoDTO
            {
                Desde = desde, Hasta = hasta, Generado = generado,
                Error = "Graylog no está configurado en este entorno."
            };
        }

        // Primero la agregación exacta en Graylog (pivot sobre todo el universo); si falla o la respuesta
        // no trae la forma esperada, el grafo se arma muestreando los mensajes más recientes.
        try
        {
            // Uses the same query string as the list, so the aggregated counts cover the messages
            // the list pages through.
            var agregado = await AgregarAsync(filtro, ArmarQuery(filtro), ct);
            // Null means the response lacked results or any search type with rows; execution then
            // continues to sampling.
            if (agregado is not null)
            {
                agregado.Desde = desde;
                agregado.Hasta = hasta;
                agregado.Generado = generado;
                return agregado;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // An OperationCanceledException while ct is not cancelled is how HttpClient reports
            // its own Timeout. This case returns an error right away and skips the sampling
            // fallback.
            return new CrmLogsGrafoDTO
            {
                Desde = desde, Hasta = hasta, Generado = generado,
                Error = "Graylog tardó demasiado. Probá una ventana más corta."
            };
        }
        catch (Exception ex)
        {
            // Exchange returns the previous value, so only the call that changes the flag from 0
            // to 1 writes the warning.
            if (Interlocked.Exchange(ref _agregacionAvisada, 1) == 0)
                Comunes.MyLogger.logger.Warning(ex,
                    "[CRM-API] Graylog: la agregación falló; el grafo pasa a muestreo parcial");
        }

        return await MuestrearAsync(filtro, desde, hasta, generado, ct);
    }

    /// <summary>
    /// Copies the filter but pins Desde and Hasta to the window already resolved for the labels.
    /// ConsultarAsync therefore takes the absolute-range path, and the sample is the newest
    /// _maxLimit messages in that window. Analizados is the sample size and Total is Graylog's
    /// total_results, so Analizados falls below Total whenever the window holds more than _maxLimit
    /// messages.
    /// </summary>
    private async Task<CrmLogsGrafoDTO> MuestrearAsync(
        CrmLogFiltroDTO filtro, DateTime desde, DateTime hasta, DateTime generado, CancellationToken ct)
    {
        var grafo = new CrmLogsGrafoDTO { Desde = desde, Hasta = hasta, Generado = generado };
        var muestreo = new CrmLogFiltroDTO
        {
            Producto = filtro.Producto,
            Cliente = filtro.Cliente,
            Usuario = filtro.Usuario,
            Nivel = filtro.Nivel,
            SoloProblemas = filtro.SoloProblemas,
            Texto = filtro.Texto,
            Desde = desde,
            Hasta = hasta,
            Offset = 0,
            Limit = _maxLimit
        };

        var paginado = await BuscarAsync(muestreo, ct);
        // Any BuscarAsync error, including "not configured" or the 10000-message paging limit, is
        // copied to the graph and ends the graph with no counts.
        if (!string.IsNullOrEmpty(paginado.Error))
        {
            grafo.Error = paginado.Error;
            return grafo;
        }

        grafo.Analizados = paginado.Items.Count;
        grafo.Total = paginado.Total;
        grafo.Productos = Agrupar(paginado.Items);
        // The overall count is the sum of the product nodes, so messages whose stream name maps to
        // no product are not counted.
        grafo.Conteo = Sumar(grafo.Productos.Select(p => p.Conteo));

        // Facetas desde los mensajes de la misma ventana: así coinciden con la lista.
        grafo.Clientes = FacetasDe(paginado.Items, i => i.Cliente);
        grafo.Usuarios = FacetasDe(paginado.Items, i => i.Usuario);
        return grafo;
    }

    /// <summary>
    /// Groups values case-insensitively and shows the first spelling met. For example, "abc",
    /// "ABC", "abc" give one facet with Valor "abc" and Cantidad 3. Blank or null values are
    /// dropped. Results are ordered by count descending, then by value, the same order LeerFacetas
    /// uses.
    /// </summary>
    private static List<CrmLogFacetaDTO> FacetasDe(
        IEnumerable<CrmLogItemDTO> items, Func<CrmLogItemDTO, string> campo) => items
            .Select(campo)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .Select(g => new CrmLogFacetaDTO { Valor = g.First(), Cantidad = g.Count() })
            .OrderByDescending(f => f.Cantidad)
            .ThenBy(f => f.Valor, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Starts with one empty node per known product, so products with no messages still appear with
    /// zero counts. Each item adds 1 at its level.
    /// </summary>
    private static List<CrmLogProductoNodoDTO> Agrupar(IReadOnlyList<CrmLogItemDTO> items)
    {
        var porId = ProductosVistos.ToDictionary(
            p => p.Producto,
            p => new CrmLogProductoNodoDTO { Producto = p.Producto },
            StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            // Los mensajes sin StreamName no se descartan: quedan en "Otros" para que los conteos
            // coincidan con la búsqueda.
            var canonica = CanonicaOProducto(item.Producto);
            // An empty result means the stream name matched no product, and the item is left out
            // of the graph counts.
            if (string.IsNullOrEmpty(canonica)) continue;

            // The indexer cannot miss: Canonica and CanonicaOProducto only return names that are
            // keys of ProductosVistos.
            var nodo = porId[canonica];
            Acumular(nodo.Conteo, item.Nivel, 1);

            // Fecha returns DateTime.MinValue for a missing or unparsable timestamp, so such items
            // never set Ultimo.
            if (item.Timestamp > DateTime.MinValue && (nodo.Ultimo is null || item.Timestamp > nodo.Ultimo))
                nodo.Ultimo = item.Timestamp;
        }

        return CompletarProductos(porId.Values);
    }

    private static CrmLogConteoDTO Contar(IEnumerable<CrmLogItemDTO> items)
    {
        var conteo = new CrmLogConteoDTO();
        foreach (var item in items)
        {
            switch (item.Nivel)
            {
                case CrmLogNivel.Critical: conteo.Critical++; break;
                case CrmLogNivel.Error: conteo.Error++; break;
                case CrmLogNivel.Warning: conteo.Warning++; break;
                default: conteo.Info++; break;
            }
        }
        return conteo;
    }

    /// <summary>
    /// Adds the four level counters field by field; an empty sequence gives all zeros.
    /// </summary>
    private static CrmLogConteoDTO Sumar(IEnumerable<CrmLogConteoDTO> conteos)
    {
        var total = new CrmLogConteoDTO();
        foreach (var conteo in conteos)
        {
            total.Info += conteo.Info;
            total.Warning += conteo.Warning;
            total.Error += conteo.Error;
            total.Critical += conteo.Critical;
        }
        return total;
    }

    /// <summary>
    /// Agrega el universo entero en Graylog con un único request de búsqueda sincrónica: el pivot
    /// producto×nivel y los terms de clientes/usuarios (acotados por <see cref="TopeClientes"/> /
    /// <see cref="TopeUsuarios"/>). Devuelve <c>null</c> si la respuesta viene incompleta: el llamador
    /// cae entonces al muestreo.
    /// </summary>
    private async Task<CrmLogsGrafoDTO?> AgregarAsync(
        CrmLogFiltroDTO filtro, string query, CancellationToken ct)
    {
        // System.Text.Json keeps the anonymous property names as written, which is why they are
        // spelled in Graylog's snake_case (row_groups, search_types).
        var cuerpo = JsonSerializer.Serialize(ArmarPivot(filtro, query));

        // Tope de la búsqueda en Graylog por debajo del timeout del HttpClient.
        var topePedido = Math.Clamp((int)_http.Timeout.TotalSeconds - 3, 8, TopeClientes);
        using var pedido = new HttpRequestMessage(
            HttpMethod.Post, $"api/views/search/sync?timeout={topePedido}")
        {
            Content = new StringContent(cuerpo, Encoding.UTF8, "application/json")
        };

        // ResponseHeadersRead plus a streamed parse lets the JSON be read without first buffering
        // the body into a string.
        using var respuesta = await _http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status throws here; ObtenerGrafoAsync catches it and falls back to
        // sampling.
        respuesta.EnsureSuccessStatusCode();
        await using var stream = await respuesta.Content.ReadAsStreamAsync(ct);
        using var documento = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

        return LeerPivot(documento.RootElement);
    }

    /// <summary>
    /// Cuerpo de la búsqueda:
    ///  - filas: producto × columnas por nivel, con <c>count()</c> y <c>max(timestamp)</c>;
    ///  - clientes y usuarios como dos pivots de terms (<c>sabio-clientes</c>/<c>sabio-usuarios</c>);
    ///  - si el filtro abarca "Otros", una consulta aparte para los mensajes sin StreamName.
    /// </summary>
    private object ArmarPivot(CrmLogFiltroDTO filtro, string query)
    {
        // Same rule as ConsultarAsync and ResolverVentana: absolute only when both Desde and Hasta
        // are set, otherwise relative seconds from a positive RangeSeconds or the default window.
        var rango = filtro.Desde.HasValue && filtro.Hasta.HasValue
            ? (object)new { type = "absolute", from = Iso(filtro.Desde.Value), to = Iso(filtro.Hasta.Value) }
            : new { type = "relative", range = filtro.RangeSeconds is > 0 ? filtro.RangeSeconds!.Value : VentanaPorDefectoSegundos };

        var tiposBusqueda = new List<object>
        {
            new
            {
                id = "sabio-crmlogs",
                query = new { type = "elasticsearch", query_string = query },
                timerange = rango,
                search_types = new object[]
                {
                    new
                    {
                        // BuscarTipo finds search types by case-insensitive substring, so the ids
                        // "sabio-grafo", "sabio-clientes", "sabio-usuarios" and "sabio-otros" must
                        // not contain one another.
                        id = "sabio-grafo",
                        type = "pivot",
                        rollup = true,
                        row_groups = new object[] { new { type = "values", field = CampoProducto, limit = ProductosVistos.Length + 4 } },
                        column_groups = new object[] { new { type = "values", field = CampoNivel, limit = TopeNiveles } },
                        series = new object[]
                        {
                            new { type = "count", id = SerieConteo },
                            new { type = "max", id = SerieUltimo, field = CampoFecha }
                        },
                        sort = Array.Empty<object>()
                    },
                    PivotTerminos("sabio-clientes", CampoCliente, TopeClientes),
                    PivotTerminos("sabio-usuarios", CampoUsuario, TopeUsuarios)
                }
            }
        };

        // Un pivot no puede agrupar por "campo vacío": los mensajes sin StreamName se agregan aparte
        // con la misma consulta que la lista (QuerySinStream) y se mezclan en "Otros".
        if (string.IsNullOrWhiteSpace(filtro.Producto) || EsOtros(filtro.Producto))
        {
            // Same filter with Producto forced to Otros, so ArmarQuery produces QuerySinStream AND
            // the same client, user, level and text clauses.
            var filtroOtros = new CrmLogFiltroDTO
            {
                Producto = ProductoOtros,
                Cliente = filtro.Cliente,
                Usuario = filtro.Usuario,
                Nivel = filtro.Nivel,
                SoloProblemas = filtro.SoloProblemas,
                Texto = filtro.Texto,
                RangeSeconds = filtro.RangeSeconds,
                Desde = filtro.Desde,
                Hasta = filtro.Hasta
            };

            tiposBusqueda.Add(new
            {
                id = "sabio-crmlogs-otros",
                query = new { type = "elasticsearch", query_string = ArmarQuery(filtroOtros) },
                timerange = rango,
                search_types = new object[]
                {
                    new
                    {
                        id = "sabio-otros",
                        type = "pivot",
                        rollup = true,
                        row_groups = Array.Empty<object>(),
                        column_groups = new object[] { new { type = "values", field = CampoNivel, limit = TopeNiveles } },
                        series = new object[]
                        {
                            new { type = "count", id = SerieConteo },
                            new { type = "max", id = SerieUltimo, field = CampoFecha }
                        },
                        sort = Array.Empty<object>()
                    }
                }
            });
        }

        // The payload holds one query, or two when the Otros query was added; no search parameters
        // are used.
        return new { parameters = Array.Empty<object>(), queries = tiposBusqueda };
    }

    /// <summary>
    /// Lee el <c>pivot</c> del resultado. Devuelve <c>null</c> si no hay resultados o no se encuentra el
    /// search type del grafo: el llamador baja a muestreo en vez de mostrar un grafo vacío.
    /// </summary>
    private static CrmLogsGrafoDTO? LeerPivot(JsonElement raiz)
    {
        if (!raiz.TryGetProperty("results", out var resultados) || resultados.ValueKind != JsonValueKind.Object)
            return null;

        if (BuscarPivot(resultados) is not { } pivot) return null;
        var porId = ProductosVistos.ToDictionary(
            p => p.Producto,
            p => new CrmLogProductoNodoDTO { Producto = p.Producto },
            StringComparer.OrdinalIgnoreCase);

        // GetProperty cannot fail here: BuscarPivot only returns search types that have a "rows"
        // array.
        foreach (var fila in pivot.GetProperty("rows").EnumerateArray())
        {
            // A product row has a single-element key, the stream name; rows with any other key
            // shape are ignored.
            if (!fila.TryGetProperty("key", out var clave) || clave.ValueKind != JsonValueKind.Array || clave.GetArrayLength() != 1)
                continue;
            var canonica = CanonicaOProducto(Nombre(clave[0], string.Empty));
            if (string.IsNullOrEmpty(canonica)) continue;

            var nodo = porId[canonica];

            if (fila.TryGetProperty("values", out var series) && series.ValueKind == JsonValueKind.Array)
            {
                foreach (var serie in series.EnumerateArray())
                {
                    // Only values keyed by two elements, a level value and a series id, are read.
                    // For example, key ["3", "count()"] with value 12 adds 12 to Error. Values
                    // with any other key length are skipped.
                    if (!serie.TryGetProperty("key", out var claveSerie)
                        || claveSerie.ValueKind != JsonValueKind.Array
                        || claveSerie.GetArrayLength() != 2)
                        continue;

                    if (!serie.TryGetProperty("value", out var valor) || valor.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                        continue;

                    switch (claveSerie[1].GetString())
                    {
                        case SerieConteo:
                            // A level key that does not parse becomes null, then Desconocido, and
                            // Acumular counts it under Info. Levels 6 and 7 land in Info the same
                            // way.
                            Acumular(nodo.Conteo, NivelDesdeSyslog(EnteroDe(claveSerie[0])), (int)Numero(valor));
                            break;
                        case SerieUltimo:
                            // A metric of 0 or less gives null, so an empty level bucket leaves
                            // Ultimo unchanged.
                            if (FechaEpoch(valor) is not { } ultimo) break;
                            if (nodo.Ultimo is null || ultimo > nodo.Ultimo) nodo.Ultimo = ultimo;
                            break;
                    }
                }
            }
        }

        // Must run after the row loop, because it resets the Otros node that the rows may already
        // have filled.
        MezclarOtros(porId, resultados);

        var grafo = new CrmLogsGrafoDTO
        {
            // Agregado sobre todo el universo, no muestreo.
            Exacto = true,
            Productos = CompletarProductos(porId.Values),
            Clientes = LeerFacetas(resultados, "sabio-clientes"),
            Usuarios = LeerFacetas(resultados, "sabio-usuarios")
        };
        grafo.Conteo = Sumar(grafo.Productos.Select(p => p.Conteo));
        // Analizados is taken from the summed counts, including the Otros figures from the second
        // query.
        grafo.Analizados = grafo.Conteo.Total;

        // Total = el que informa el pivot, nunca menor que lo contado.
        grafo.Total = pivot.TryGetProperty("total", out var totalPivot) && totalPivot.TryGetInt64(out var total)
            ? Math.Max(total, grafo.Analizados)
            : grafo.Analizados;

        return grafo;
    }

    // ------------------------------------------------------------------
    // Lectura del resultado del pivot

    /// <summary>Facetas (valor y cantidad) del search type de terms con el <paramref name="id"/> dado.</summary>
    private static List<QuataTia.DTOs.CRM.CrmLogFacetaDTO> LeerFacetas(JsonElement resultados, string id)
    {
        // A missing search type gives an empty list, not null, so the graph always has facet
        // lists.
        if (BuscarTipo(resultados, id) is not { } tipo) return new List<QuataTia.DTOs.CRM.CrmLogFacetaDTO>();

        var facetas = new List<QuataTia.DTOs.CRM.CrmLogFacetaDTO>();
        foreach (var fila in tipo.GetProperty("rows").EnumerateArray())
        {
            if (!fila.TryGetProperty("key", out var clave) || clave.ValueKind != JsonValueKind.Array || clave.GetArrayLength() != 1)
                continue;
            var valor = Nombre(clave[0], string.Empty);
            if (string.IsNullOrWhiteSpace(valor)) continue;

            var cantidad = 0;
            if (fila.TryGetProperty("values", out var series) && series.ValueKind == JsonValueKind.Array)
            {
                foreach (var serie in series.EnumerateArray())
                {
                    // With rollup off and no columns, a key usually holds only the series id; for
                    // a two-element key the id is taken from the second element. The last count
                    // series found wins.
                    var nombre = serie.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.Array && k.GetArrayLength() >= 1
                        ? (k.GetArrayLength() == 1 ? k[0].GetString() : k[1].GetString())
                        : null;
                    if (nombre != SerieConteo || !serie.TryGetProperty("value", out var v)) continue;
                    cantidad = (int)Numero(v);
                }
            }

            // Values with a count of 0 are left out.
            if (cantidad > 0) facetas.Add(new QuataTia.DTOs.CRM.CrmLogFacetaDTO { Valor = valor!, Cantidad = cantidad });
        }

        return facetas.OrderByDescending(f => f.Cantidad).ThenBy(f => f.Valor, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Los mensajes sin StreamName viajan en un pivot aparte (<see cref="QuerySinStream"/>) y se
    /// acumulan en el nodo "Otros", para que el grafo coincida con la lista, que los incluye.</summary>
    private static void MezclarOtros(
        Dictionary<string, CrmLogProductoNodoDTO> porId,
        JsonElement resultados)
    {
        // With no sabio-otros result, for example when the filter named a specific product, the
        // Otros node keeps the main pivot's figures.
        if (BuscarTipo(resultados, "sabio-otros") is not { } tipo) return;
        // The Otros node always exists, because porId is built from ProductosVistos, which
        // includes ProductoOtros.
        if (!porId.TryGetValue(ProductoOtros, out var otros)) return;
        if (!tipo.TryGetProperty("rows", out var filas) || filas.ValueKind != JsonValueKind.Array) return;

        // Anything the main pivot put under Otros, such as a stream literally named "Otros", is
        // discarded and replaced by this query's counts.
        otros.Conteo = new CrmLogConteoDTO();
        otros.Ultimo = null;

        foreach (var fila in filas.EnumerateArray())
        {
            // Every row is read; with no row groups, the per-level values sit inside them.
            if (!fila.TryGetProperty("values", out var series) || series.ValueKind != JsonValueKind.Array) continue;
            foreach (var serie in series.EnumerateArray())
            {
                if (!serie.TryGetProperty("key", out var clave) || clave.ValueKind != JsonValueKind.Array || clave.GetArrayLength() != 2)
                    continue;
                if (!serie.TryGetProperty("value", out var valor) || valor.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                    continue;

                switch (clave[1].GetString())
                {
                    case SerieConteo:
                        Acumular(otros.Conteo, NivelDesdeSyslog(EnteroDe(clave[0])), (int)Numero(valor));
                        break;
                    case SerieUltimo:
                        if (FechaEpoch(valor) is not { } ultimo) break;
                        if (otros.Ultimo is null || ultimo > otros.Ultimo) otros.Ultimo = ultimo;
                        break;
                }
            }
        }
    }

    /// <summary>El search type del grafo: primero por su id; si no, el primero con una fila cuya key sea un
    /// producto conocido, y en último caso el primero que traiga filas.</summary>
    private static JsonElement? BuscarPivot(JsonElement resultados)
    {
        if (BuscarTipo(resultados, "sabio-grafo") is { } conocido) return conocido;

        JsonElement? hallado = null;
        foreach (var entrada in resultados.EnumerateObject())
        {
            if (!entrada.Value.TryGetProperty("search_types", out var tipos) || tipos.ValueKind != JsonValueKind.Object) continue;

            foreach (var tipo in tipos.EnumerateObject())
            {
                if (!tipo.Value.TryGetProperty("rows", out var filas) || filas.ValueKind != JsonValueKind.Array) continue;
                // Keeps the first search type that has rows as the last resort.
                hallado ??= tipo.Value;

                foreach (var fila in filas.EnumerateArray())
                {
                    if (!fila.TryGetProperty("key", out var clave) || clave.ValueKind != JsonValueKind.Array || clave.GetArrayLength() != 1)
                        continue;
                    // Returns the first search type with a row keyed by a recognized stream name.
                    if (Canonica(Nombre(clave[0], string.Empty)) is not null) return tipo.Value;
                }
            }
        }

        return hallado;
    }

    /// <summary>Busca el search type cuyo nombre o <c>id</c> contiene <paramref name="id"/>.</summary>
    private static JsonElement? BuscarTipo(JsonElement resultados, string? id)
    {
        foreach (var entrada in resultados.EnumerateObject())
        {
            if (!entrada.Value.TryGetProperty("search_types", out var tipos) || tipos.ValueKind != JsonValueKind.Object) continue;

            foreach (var tipo in tipos.EnumerateObject())
            {
                if (!tipo.Value.TryGetProperty("rows", out var filas) || filas.ValueKind != JsonValueKind.Array) continue;
                if (id is not null && !tipo.Name.Contains(id, StringComparison.OrdinalIgnoreCase)
                    && !(tipo.Value.TryGetProperty("id", out var idDelTipo) && (idDelTipo.GetString()?.Contains(id, StringComparison.OrdinalIgnoreCase) ?? false)))
                    continue;

                return tipo.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Numeric keys come back as their raw JSON text. Blank text, including a JSON null (whose
    /// ToString is empty), becomes vacio.
    /// </summary>
    private static string? Nombre(JsonElement clave, string vacio)
    {
        var texto = clave.ValueKind == JsonValueKind.String ? clave.GetString() : clave.ToString();
        return string.IsNullOrWhiteSpace(texto) ? vacio : texto;
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings in invariant culture; for example, "12.0" gives 12.
    /// Anything else gives 0.
    /// </summary>
    private static double Numero(JsonElement valor)
    {
        if (valor.ValueKind == JsonValueKind.Number && valor.TryGetDouble(out var numero)) return numero;
        if (valor.ValueKind == JsonValueKind.String && double.TryParse(valor.GetString(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var parseado)) return parseado;
        return 0;
    }

    /// <summary>
    /// Rounds to the nearest integer, so "3" gives 3 and "3.6" gives 4. Non-numeric keys give null,
    /// which NivelDesdeSyslog treats as Desconocido.
    /// </summary>
    private static int? EnteroDe(JsonElement clave)
    {
        var texto = clave.ValueKind == JsonValueKind.String ? clave.GetString() : clave.ToString();
        return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var numero)
            ? (int)Math.Round(numero)
            : null;
    }

    /// <summary>
    /// A numeric value is read as Unix epoch milliseconds in UTC. A string is parsed as a date
    /// assumed to be UTC.
    /// </summary>
    private static DateTime? FechaEpoch(JsonElement valor)
    {
        if (valor.ValueKind == JsonValueKind.Number)
        {
            var milisegundos = Numero(valor);
            // Sin mensajes la métrica vuelve como 0 o negativa, no como fecha.
            return milisegundos <= 0 ? null
                : DateTimeOffset.FromUnixTimeMilliseconds((long)milisegundos).UtcDateTime;
        }

        var texto = valor.GetString();
        return string.IsNullOrWhiteSpace(texto) || !DateTime.TryParse(
            texto, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var fecha)
            ? null : fecha;
    }

    /// <summary>Pivot de terms sobre <paramref name="campo"/> (hasta <paramref name="tope"/> valores) con su conteo.</summary>
    private static object PivotTerminos(string id, string campo, int tope) => new
    {
        id,
        type = "pivot",
        rollup = false,
        row_groups = new object[] { new { type = "values", field = campo, limit = tope } },
        column_groups = Array.Empty<object>(),
        series = new object[] { new { type = "count", id = SerieConteo } },
        sort = Array.Empty<object>()
    };

    /// <summary>
    /// Desconocido and any other value not listed fall into Info.
    /// </summary>
    private static void Acumular(CrmLogConteoDTO conteo, CrmLogNivel nivel, int cantidad)
    {
        switch (nivel)
        {
            case CrmLogNivel.Critical: conteo.Critical += cantidad; break;
            case CrmLogNivel.Error: conteo.Error += cantidad; break;
            case CrmLogNivel.Warning: conteo.Warning += cantidad; break;
            default: conteo.Info += cantidad; break;
        }
    }

    /// <summary>
    /// The caller owns and must dispose the returned JsonDocument; BuscarAsync does so with using.
    /// Query and dates are URL-escaped. "sort=timestamp%3Adesc" is the already-encoded
    /// "timestamp:desc", so results come newest first, which makes the sampling path keep the most
    /// recent messages.
    /// </summary>
    private async Task<JsonDocument> ConsultarAsync(
        CrmLogFiltroDTO filtro, string query, int limite, int offset, CancellationToken ct)
    {
        // Rango absoluto (from/to) cuando viene definido, relativo (last N sec) cuando no.
        // Mismo query, mismo paginado — solo cambia la temporalidad.
        var tipo = filtro.Desde.HasValue && filtro.Hasta.HasValue
            ? $"api/search/universal/absolute?query={Uri.EscapeDataString(query)}&from={Uri.EscapeDataString(Iso(filtro.Desde!.Value))}&to={Uri.EscapeDataString(Iso(filtro.Hasta!.Value))}"
            : $"api/search/universal/relative?query={Uri.EscapeDataString(query)}&range={(filtro.RangeSeconds is > 0 ? filtro.RangeSeconds.Value : VentanaPorDefectoSegundos)}";

        // The route part already holds a "?" query, so limit, offset and sort are appended with
        // "&".
        var url = $"{tipo}&limit={limite}&offset={offset}&sort=timestamp%3Adesc";

        using var respuesta = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        respuesta.EnsureSuccessStatusCode();
        await using var stream = await respuesta.Content.ReadAsStreamAsync(ct);
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
    }

    /// <summary>
    /// Each element of the "messages" array wraps the message fields in a "message" object;
    /// elements without one are skipped. A missing array gives an empty list.
    /// </summary>
    private static List<CrmLogItemDTO> LeerMensajes(JsonElement raiz)
    {
        var items = new List<CrmLogItemDTO>();
        if (!raiz.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
            return items;

        foreach (var row in messages.EnumerateArray())
        {
            if (!row.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object)
                continue;

            items.Add(new CrmLogItemDTO
            {
                Id = Texto(msg, "_id") ?? Texto(msg, "gl2_message_id") ?? string.Empty,
                Timestamp = Fecha(msg, CampoFecha),
                Nivel = NivelDesdeSyslog(Entero(msg, CampoNivel)),
                Mensaje = Texto(msg, "message") ?? string.Empty,
                Producto = CanonicaOProducto(Texto(msg, CampoProducto)),
                Cliente = Texto(msg, CampoCliente) ?? string.Empty,
                Origen = Texto(msg, "source"),
                Usuario = Texto(msg, CampoUsuario),
                Base = Texto(msg, "Base"),
                Version = Texto(msg, "Version"),
                Aplicacion = Texto(msg, "Aplicacion")
            });
        }

        return items;
    }

    /// <summary>
    /// Maps any value up to 2, including negatives, to Critical; 3 to Error; 4 and 5 to Warning;
    /// and 6, 7, larger values or null to Desconocido. Level 5 counts as Warning, matching
    /// SoloProblemas' range [0 TO 5].
    /// </summary>
    private static CrmLogNivel NivelDesdeSyslog(int? level) => level switch
    {
        <= 2 => CrmLogNivel.Critical,
        3 => CrmLogNivel.Error,
        4 or 5 => CrmLogNivel.Warning,
        _ => CrmLogNivel.Desconocido
    };

    /// <summary>
    /// The product clause is always present, so the query is never empty. Example: client "x" with
    /// SoloProblemas gives "(products) AND Empresa:\"x\" AND level:[0 TO 5]". SoloProblemas takes
    /// precedence over Nivel.
    /// </summary>
    private static string ArmarQuery(CrmLogFiltroDTO filtro)
    {
        var partes = new List<string> { QueryProductos(filtro.Producto) };

        if (!string.IsNullOrWhiteSpace(filtro.Cliente) && filtro.Cliente != ClienteDesconocido)
            partes.Add($"{CampoCliente}:\"{Escapar(filtro.Cliente)}\"");

        if (!string.IsNullOrWhiteSpace(filtro.Usuario))
            partes.Add($"{CampoUsuario}:\"{Escapar(filtro.Usuario)}\"");

        if (filtro.SoloProblemas)
            partes.Add("level:[0 TO 5]");
        else if (filtro.Nivel is { } nivel)
            partes.Add(RangoNivel(nivel));

        if (!string.IsNullOrWhiteSpace(filtro.Texto))
            partes.Add(QueryTexto(filtro.Texto));

        return string.Join(" AND ", partes);
    }

    /// <summary>
    /// Buscador en texto libre: el texto escapado se busca como frase en cliente, usuario, origen y mensaje.
    /// </summary>
    private static string QueryTexto(string texto)
    {
        var frase = Escapar(texto.Trim());
        return $"({CampoCliente}:\"{frase}\" OR {CampoUsuario}:\"{frase}\" OR source:\"{frase}\" OR message:\"{frase}\")";
    }

    // ------------------------------------------------------------------
    // Agrupación por producto

    /// <summary>
    /// Filtro por producto: un producto conocido busca sus StreamName; "Otros" busca los mensajes sin
    /// StreamName; sin producto se buscan todos los conocidos más los que no tienen StreamName.
    /// </summary>
    private static string QueryProductos(string? producto)
    {
        // "Otros" es el agregado de lo que no tiene producto: sus mensajes no son ninguno de los canónicos.
        if (EsOtros(producto)) return QuerySinStream();

        var canonica = Canonica(producto);

        if (canonica == ProductoOtros) return QuerySinStream();

        IEnumerable<(string Producto, string[] Streams)> vistos = canonica is null
            ? ProductosVistos.Where(p => p.Producto != ProductoOtros)
            : ProductosVistos.Where(p => p.Producto == canonica);

        var streams = vistos.SelectMany(p => p.Streams).Select(s => $"StreamName:\"{Escapar(s)}\"");
        var conocido = $"({string.Join(" OR ", streams)})";

        return canonica is not null ? conocido : $"({conocido} OR {QuerySinStream()})";
    }

    /// <summary>
    /// Mensajes sin StreamName (ausente o vacío) que traen Aplicacion o Version.
    /// </summary>
    private static string QuerySinStream() =>
        "((NOT _exists_:StreamName OR StreamName:\"\") AND (_exists_:Aplicacion OR _exists_:Version))";

    private static bool EsOtros(string? valor) =>
        string.Equals(valor, ProductoOtros, StringComparison.OrdinalIgnoreCase);

    /// <summary>Null/vacío/"-"/"N/A"/"null"/"(Empty Value)": valores que representan un StreamName ausente.</summary>
    private static bool EsStreamVacio(string? crudo) =>
        string.IsNullOrWhiteSpace(crudo)
        || crudo == "-" || crudo == "N/A" || crudo == "n/a" || crudo == "null"
        || crudo.Equals("(Empty Value)", StringComparison.OrdinalIgnoreCase);

    /// <summary>Valor de producto de un ítem de Graylog: vacío va a "Otros" y no se pierde.</summary>
    private static string CanonicaOProducto(string? crudo) =>
        EsStreamVacio(crudo) || EsOtros(crudo) ? ProductoOtros : (Canonica(crudo) ?? string.Empty);

    /// <remarks>Un stream vacío devuelve null (el llamador lo trata como "sin producto").</remarks>
    private static string? Canonica(string? crudo)
    {
        if (EsStreamVacio(crudo)) return null;

        foreach (var (producto, streams) in ProductosVistos)
        {
            if (streams.Any(s => s.Equals(crudo, StringComparison.OrdinalIgnoreCase))) return producto;
        }

        if (EsOtros(crudo)) return ProductoOtros;
        if (crudo!.Contains("buho", StringComparison.OrdinalIgnoreCase)) return ProductoBuho;
        if (crudo.Contains("desktop", StringComparison.OrdinalIgnoreCase)) return ProductoDesktop;
        if (crudo.Contains("api", StringComparison.OrdinalIgnoreCase)) return ProductoApi;

        return null;
    }

    /// <summary>
    /// Rebuilds the list in ProductosVistos order and fills missing products with empty nodes, so
    /// the output always has one node per table entry; nodes for other product names are dropped.
    /// Input names must be unique, or ToDictionary throws.
    /// </summary>
    private static List<CrmLogProductoNodoDTO> CompletarProductos(IEnumerable<CrmLogProductoNodoDTO> nodos)
    {
        var porId = nodos.ToDictionary(n => n.Producto, StringComparer.OrdinalIgnoreCase);

        return ProductosVistos
            .Select(p => porId.TryGetValue(p.Producto, out var nodo) ? nodo : new CrmLogProductoNodoDTO { Producto = p.Producto })
            .ToList();
    }

    /// <summary>
    /// The inverse of NivelDesdeSyslog. Any level other than Critical, Error or Warning, Info
    /// included, searches 6 to 7.
    /// </summary>
    private static string RangoNivel(CrmLogNivel nivel) => nivel switch
    {
        CrmLogNivel.Critical => "level:[0 TO 2]",
        CrmLogNivel.Error => "level:3",
        CrmLogNivel.Warning => "level:[4 TO 5]",
        _ => "level:[6 TO 7]"
    };

    /// <summary>
    /// Example: a:b becomes a\:b and a double quote becomes \", which keeps the value inside its
    /// quoted phrase.
    /// </summary>
    private static string Escapar(string valor)
    {
        var sb = new StringBuilder(valor.Length + 8);
        foreach (var c in valor)
        {
            if (EspecialesLucene.IndexOf(c) >= 0) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Example: RangeSeconds 900 gives (now − 900 s, now) in UTC. A missing or non-positive
    /// RangeSeconds uses the default window.
    /// </summary>
    private (DateTime Desde, DateTime Hasta) ResolverVentana(CrmLogFiltroDTO filtro)
    {
        if (filtro.Desde.HasValue && filtro.Hasta.HasValue)
            return (filtro.Desde.Value, filtro.Hasta.Value);

        var segundos = filtro.RangeSeconds is > 0 ? filtro.RangeSeconds.Value : VentanaPorDefectoSegundos;
        var hasta = DateTime.UtcNow;
        return (hasta.AddSeconds(-segundos), hasta);
    }

    /// <summary>
    /// ToUniversalTime treats a DateTime of Unspecified kind as local time before converting it.
    /// </summary>
    private static string Iso(DateTime fecha) => fecha.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Non-string values come back as raw JSON text, so the number 42 gives "42". Null or absent
    /// properties give null.
    /// </summary>
    private static string? Texto(JsonElement obj, string nombre) =>
        obj.TryGetProperty(nombre, out var prop) ? prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => prop.ToString()
        } : null;

    /// <summary>
    /// Accepts JSON numbers that fit an int or strings that parse as integers; any other value
    /// gives null, which NivelDesdeSyslog maps to Desconocido.
    /// </summary>
    private static int? Entero(JsonElement obj, string nombre)
    {
        if (!obj.TryGetProperty(nombre, out var prop)) return null;
        if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var n)) return n;
        if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out var s)) return s;
        return null;
    }

    /// <summary>
    /// A missing or unparsable timestamp gives DateTime.MinValue, which Agrupar treats as no
    /// timestamp.
    /// </summary>
    private static DateTime Fecha(JsonElement obj, string nombre)
    {
        var crudo = Texto(obj, nombre);
        return string.IsNullOrWhiteSpace(crudo) || !DateTime.TryParse(crudo, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var fecha)
            ? DateTime.MinValue
            : fecha;
    }
}
