/*
 * Answers an agent's request for a dashboard's numbers and returns them as markdown text. It
 * checks that the feature is available, identifies the user, reads the arguments and loads either
 * the draft or the published definition. It then picks a page and takes one of two paths. For a
 * single visual (one given by id or built on the spot from `armar`), it calls `ConsultarAsync`.
 * For the whole page, it merges the default slicer filters with the user's filters itself and
 * calls `DatosAsync`. Both paths write a state line and then one block per visual through
 * `TablerosSelrovik`, each with a row limit.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Tableros;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Los números: ejecuta un tablero como lo ve el usuario —con los filtros que él tenga puestos, o por defecto— y
/// devuelve, de cada visual, su título, su tipo y las filas. Es «datos de un tablero por defecto o filtrado por el
/// usuario», y el mismo servicio que el oficio usa para comprobar lo que construye.
/// </summary>
public sealed class TableroDatosTool : IAgentTool {
    public const string ToolName = "tablero_datos";
    /// <summary>
    /// Row limit passed to `TablerosSelrovik.Resultado` on the single-visual path; the whole-page
    /// path passes 20 for each visual instead.
    /// </summary>
    private const int MaxFilas = 40;
    private readonly ITablerosService _tableros;
    private readonly IHttpContextAccessor _http;
    private readonly ISistemaConfigService _sistema;
    private readonly IConfiguration _configuracion;

    public TableroDatosTool(ITablerosService tableros, IHttpContextAccessor http, ISistemaConfigService sistema,
        IConfiguration configuracion) {
        _tableros = tableros;
        _http = http;
        _sistema = sistema;
        _configuracion = configuracion;
        // The descriptor is built once per instance; only `codigo` is required, and every other
        // argument has a fallback in `ExecuteAsync`.
        Descriptor = new ToolDescriptor {
            Name = ToolName,
            Description =
                "Los números de un tablero, de su última lectura (no va a la base: es instantáneo y no carga Firebird), con lo\r\nque el usuario puede ver. Sin `visual` ni `armar`: todos los visuales de la página, con los filtros que tienen\r\npor defecto sus segmentadores. `visual`: el id de uno. `armar`: un visual en el momento sobre los campos de la\r\npágina, para preguntas que el tablero no muestra tal cual: {\"tipo\":\"ranking\",\"eje\":\"CLIENTE\",\"valores\":[\"IMPORTE\"],\"top\":10}\r\no {\"tipo\":\"kpi\",\"valores\":[\"IMPORTE\"],\"comparar\":\"anio_anterior\"}. `filtros`: [{\"campo\":\"FECHA\",\"operador\":\"periodo\",\"periodo\":\"mes\"},\r\n{\"campo\":\"ZONA\",\"valores\":[\"Norte\"]}] (pisan los de por defecto del mismo campo). `borrador`: true para ver el\r\nborrador (oficio de tableros). Los campos y medidas válidos los da `tablero_leer`.",
            ParametersSchema = new JsonObject {
                ["type"] = "object",
                ["properties"] = new JsonObject {
                    ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "TABLERO-nn." },
                    ["pagina"] = new JsonObject { ["type"] = "string", ["description"] = "Id o nombre de la página. Vacío = la primera." },
                    ["visual"] = new JsonObject { ["type"] = "string", ["description"] = "Id de un visual de la página." },
                    ["armar"] = new JsonObject { ["type"] = "object", ["description"] = "Un visual armado en el momento (mismo JSON que un visual del tablero)." },
                    ["filtros"] = new JsonObject {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "object" },
                        ["description"] = "Filtros: {campo, operador (en, distinto, entre, periodo), valores, periodo, desde, hasta}." },
                    ["sin_defecto"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = sin los filtros por defecto de los segmentadores." },
                    ["borrador"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = los números del borrador." }
                },
                ["required"] = new JsonArray("codigo")
            },
            Category = ToolCategory.Read,
            Grupo = GruposDeTools.Tableros,
            Limits = new ToolLimits(24000, 30)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Falls back to a generic phrase when `codigo` is missing, so a call can be described even
    /// before its arguments are validated.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        "Mirando los números de " + (ToolArguments.GetString(arguments, "codigo") ?? "un tablero");

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken) {
        // A non-null result from `SinFuncion` ends the call before any argument is read.
        var sin = TablerosSelrovik.SinFuncion(_configuracion, context);
        if (sin is not null) {
            return sin;
        }
        var quien = TablerosSelrovik.Quien(context, _http, _sistema);
        // The code is trimmed, so a value made only of spaces counts as missing and gets the same
        // error.
        var codigo = ToolArguments.GetString(arguments, "codigo")?.Trim();
        if (string.IsNullOrEmpty(codigo)) {
            return ToolResult.Error("Falta `codigo` (TABLERO-nn). Los que hay los da `tablero_leer`.");
        }
        var borrador = ToolArguments.GetBool(arguments, "borrador") ?? false;
        // por defecto SÍ se aplican los filtros por defecto de los segmentadores: así el agente ve lo mismo que el
        // usuario. `sin_defecto: true` los quita.
        var porDefecto = !(ToolArguments.GetBool(arguments, "sin_defecto") ?? false);
        var paginaPedida = ToolArguments.GetString(arguments, "pagina");
        TableroVisualDTO? armado = null;
        List<TableroFiltroDTO> filtros;
        try {
            // `filtros` is read only when it is a JSON array; any other kind, or a deserialized
            // null, leaves an empty list. `armar` is read only when it is an object. A wrong shape
            // throws `JsonException`, which is reported with the failing path.
            filtros = arguments.TryGetProperty("filtros", out var fil) && fil.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<TableroFiltroDTO>>(fil.GetRawText(), TableroAlmacen.Json) ?? new()
                : new();
            if (arguments.TryGetProperty("armar", out var armar) && armar.ValueKind == JsonValueKind.Object) {
                armado = JsonSerializer.Deserialize<TableroVisualDTO>(armar.GetRawText(), TableroAlmacen.Json);
            }
        } catch (JsonException e) {
            return ToolResult.Error($"`filtros` o `armar` no tienen la forma esperada ({e.Path}). Ver Agente/TablerosJson.md.");
        }
        TableroDefinicionDTO tablero;
        // `borrador` picks the source: `DisenoAsync` reads the draft, and `VistaAsync` reads what
        // is published. Both are assumed to carry `Tablero` when `Success` is true.
        if (borrador) {
            var diseno = await _tableros.DisenoAsync(quien, codigo, cancellationToken);
            if (!diseno.Success) {
                return ToolResult.Error(diseno.Error?.Detail ?? "No se pudo leer el borrador.");
            }
            tablero = diseno.Tablero!;
        } else {
            var vista = await _tableros.VistaAsync(quien, codigo, cancellationToken);
            if (!vista.Success) {
                return ToolResult.Error(vista.Error?.Detail ?? $"No hay un tablero {codigo} publicado.");
            }
            tablero = vista.Tablero!;
        }
        // Matches the requested page by id or name, ignoring case, so "ventas" finds a page named
        // "Ventas". When nothing matches, including when `pagina` is absent or names no page, the
        // first page is used.
        var pagina = tablero?.Paginas.FirstOrDefault(p =>
            string.Equals(p.Id, paginaPedida, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.Nombre, paginaPedida, StringComparison.OrdinalIgnoreCase))
                     ?? tablero?.Paginas.FirstOrDefault();
        // Reached when the definition has no pages, because then both lookups above return null.
        if (tablero is null || pagina is null) {
            return ToolResult.Error("El tablero no tiene páginas.");
        }
        var salida = new StringBuilder($"## {tablero.Nombre} · {pagina.Nombre}\n\n");
        // Single-visual path. If `armar` is present it wins, and any `visual` id is ignored.
        if (armado is not null || !string.IsNullOrEmpty(ToolArguments.GetString(arguments, "visual"))) {
            var visual = armado ?? pagina.Visuales.FirstOrDefault(v => string.Equals(v.Id, ToolArguments.GetString(arguments, "visual"), StringComparison.OrdinalIgnoreCase));
            if (visual is null) {
                // Lists the ids of the page's visuals so the caller can retry with a valid one.
                return ToolResult.Error($"No hay un visual «{ToolArguments.GetString(arguments, "visual")}» en {pagina.Nombre}: " +
                                        string.Join(", ", pagina.Visuales.Select(v => v.Id)) + ".");
            }
            // Here the user's filters and the `porDefecto` flag go to the service unmerged. The
            // page path below does the merge itself.
            var datos = await _tableros.ConsultarAsync(quien, codigo, pagina.Id, visual, filtros, porDefecto, borrador, cancellationToken);
            if (!datos.Success) {
                return ToolResult.Error(datos.Error?.Detail ?? "No se pudo calcular.");
            }
            salida.Append(TablerosSelrovik.Estado(datos.Estado)).Append("\n\n");
            // Each returned entry is titled with the visual's own title, or with the entry's key
            // when the visual has none.
            foreach (var (nombre, resultado) in datos.Resultados) {
                TablerosSelrovik.Resultado(salida, visual.Titulo ?? nombre, resultado, MaxFilas);
            }
            return ToolResult.Ok(salida.ToString(), new Dictionary<string, object?> { ["codigo"] = codigo, ["pagina"] = pagina.Id });
        }
        // la página entera: cada visual con los filtros que tiene por defecto (los de sus segmentadores) más los del usuario
        var filtrosPagina = porDefecto
            ? TablerosService.FiltrosPorDefecto(tablero, pagina).Where(d => filtros.All(x => !string.Equals(x.Campo.Split('|')[0], d.Campo.Split('|')[0], StringComparison.OrdinalIgnoreCase)))
                .Concat(filtros).ToList()
            : filtros;
        var paginaDatos = await _tableros.DatosAsync(quien, codigo, new TableroDatosRequestDTO {
            Pagina = pagina.Id, Filtros = filtrosPagina, Borrador = borrador
        }, cancellationToken);
        // Any failure of the page query becomes an error result. The service's detail is used when
        // present.
        if (!paginaDatos.Success) {
            return ToolResult.Error(paginaDatos.Error?.Detail ?? "No se pudieron calcular los números.");
        }
        salida.Append(TablerosSelrovik.Estado(paginaDatos.Estado)).Append('\n');
        // The filter summary line is written only when at least one filter ended up applied,
        // rendered through `Filtro`.
        if (filtrosPagina.Count > 0) {
            salida.Append("Filtros: ").Append(string.Join("; ", filtrosPagina.Select(Filtro))).Append('\n');
        }
        salida.Append('\n');
        // Walks the visuals in page order and skips any without a result, so the output follows
        // the page layout, not the dictionary order.
        foreach (var visual in pagina.Visuales.Where(v => paginaDatos.Resultados.ContainsKey(v.Id))) {
            TablerosSelrovik.Resultado(salida, visual.Titulo ?? visual.Id, paginaDatos.Resultados[visual.Id], 20);
        }
        // `visuales` counts the result entries returned by the service, which can differ from the
        // number of visuals shown above.
        return ToolResult.Ok(salida.ToString(), new Dictionary<string, object?> { ["codigo"] = codigo, ["pagina"] = pagina.Id, ["visuales"] = paginaDatos.Resultados.Count });
    }

    /// <summary>
    /// Renders one filter as readable text. "entre" uses the two `Valores` when there are exactly
    /// two, otherwise `Desde` and `Hasta`. Any other operator, including "en" or null, renders as
    /// "=", so {ZONA, [Norte, Sur]} becomes "ZONA = Norte, Sur".
    /// </summary>
    private static string Filtro(TableroFiltroDTO f) => f.Operador switch {
        "periodo" => f.Campo + " " + TableroPeriodos.Nombre(f.Periodo ?? string.Empty),
        "entre" => f.Campo + " entre " + (f.Valores.Count == 2 ? f.Valores[0] + " y " + f.Valores[1] : $"{f.Desde} y {f.Hasta}"),
        "distinto" => f.Campo + " distinto de " + string.Join(", ", f.Valores),
        _ => f.Campo + " = " + string.Join(", ", f.Valores)
    };
}
