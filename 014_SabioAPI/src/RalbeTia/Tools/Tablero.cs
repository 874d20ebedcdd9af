/*
 * Two chat tools for dashboards: one tests a page's query, the other creates or edits a draft.
 * Both first return the result of TablerosSelrovik.SinFuncion when it is non-null, then resolve
 * the caller with TablerosSelrovik.Quien and hand the work to ITablerosService. The query tool
 * renders columns, a sample and warnings as markdown. The edit tool loads or creates a definition,
 * applies operations through TableroEdicion.Aplicar, saves it with GuardarAsync, then builds a
 * card and stores it before it writes its summary. Neither tool publishes anything.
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

// El borrador del tablero por chat: lo mismo que el diseñador, dicho como operaciones
// — tablero, página, visuales, campos, medidas—. No hay publicación automática acá: la tarjeta trae
// Publicar y Abrir en diseño.

/// <summary>
/// Probar una consulta contra los datos: corre el SQL del borrador (o el que se pasa) con tope de tiempo,
/// y devuelve las columnas con su tipo y el rol y el formato sugeridos, cuántos valores distintos tienen
/// y la muestra. El primer paso: no se diseña a ciegas.
/// </summary>
public sealed class TableroConsultaTool : IAgentTool
{
    /// <summary>
    /// These services are used only in ExecuteAsync: the accessor and sistemaConfig go only to
    /// Quien, and configuration goes only to SinFuncion.
    /// </summary>
    private readonly ITablerosService tablerosService;
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly ISistemaConfigService sistemaConfig;
    private readonly IConfiguration configuration;

    /// <summary>
    /// The editor tool's description cites this name in backticks, so renaming it means updating
    /// that text too.
    /// </summary>
    public const string ToolName = "tablero_consulta";

    public TableroConsultaTool(ITablerosService tableros, IHttpContextAccessor http, ISistemaConfigService sistema,
        IConfiguration configuracion)
    {
        tablerosService = tableros;
        httpContextAccessor = http;
        sistemaConfig = sistema;
        configuration = configuracion;
        // The descriptor is built once per instance. The schema requires codigo and pagina, while
        // sql is optional. Category Read separates this tool from the editor, which is Write.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Prueba la consulta de una página del borrador contra la base (sólo lectura, con tope de tiempo) y devuelve las\r\n"
                + "columnas con su tipo, el rol y el formato sugeridos, cuántos valores distintos tienen, cuántas filas trajo, cuánto\r\n"
                + "tardó y una muestra. Con `sql` prueba ese SELECT sin grabarlo (para iterar); sin `sql`, el de la página. La\r\n"
                + "página tiene que existir en el borrador: creala antes con `tablero_editar`. Una consulta por página, plana (una\r\n"
                + "fila por hecho: fecha, dimensiones e importes), sin agrupar de más: el tablero agrega solo.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "TABLERO-nn." },
                    ["pagina"] = new JsonObject { ["type"] = "string", ["description"] = "Id de la página." },
                    ["sql"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "SELECT a probar sin grabarlo. Vacío = el de la página."
                    }
                },
                ["required"] = new JsonArray("codigo", "pagina")
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.tableros",
            RequiereAlcanceEmpresa = true,
            Grupo = GruposDeTools.Tableros,
            Limits = new ToolLimits(16000, 200)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// The arguments are ignored, so every call shows the same progress text.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        "Probando la consulta del tablero";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A non-null result here ends the call before any argument is read. Null lets it go on.
        var sinFuncion = TablerosSelrovik.SinFuncion(configuration, context);
        if (sinFuncion != null)
        {
            return sinFuncion;
        }

        var quien = TablerosSelrovik.Quien(context, httpContextAccessor, sistemaConfig);
        // Missing arguments become empty strings after trimming, so ProbarAsync always receives
        // non-null codigo and pagina. This method itself never rejects empty values.
        var codigo = ToolArguments.GetString(arguments, "codigo")?.Trim() ?? string.Empty;
        var pagina = ToolArguments.GetString(arguments, "pagina")?.Trim() ?? string.Empty;
        var resultado = await tablerosService.ProbarAsync(quien, codigo, new TableroProbarRequestDTO
        {
            Pagina = pagina,
            Sql = ToolArguments.GetString(arguments, "sql")
        }, cancellationToken);
        // A failure returns the service's detail, or a fallback text, plus a reminder that nothing
        // was saved, because this path only tests.
        if (!resultado.Success)
        {
            return ToolResult.Error((resultado.Error?.Detail ?? "La consulta no corrió.") +
                                    " Corregila y probá de nuevo; nada se grabó.");
        }

        // N0 uses the current culture's thousands separator. For example, 12345 rows prints as
        // 12,345 under en-US or 12.345 under a Spanish culture.
        var h = new StringBuilder("## Consulta de ").Append(pagina).Append("\n\n")
            .Append(resultado.Filas.ToString("N0")).Append(" filas en ").Append(resultado.Ms).Append(" ms.\n\n")
            .Append("Columnas:\n");
        foreach (var columna in resultado.Columnas)
        {
            // Every column gets name, type and suggested role. The format is added only when
            // FormatoSugerido is non-null, and the distinct count only when the role is exactly
            // "dimension"; any other role prints no count.
            h.Append("- ").Append(columna.Nombre).Append(" · ").Append(columna.Tipo)
                .Append(" · rol sugerido ").Append(columna.RolSugerido)
                .Append(columna.FormatoSugerido is null ? string.Empty : " · formato " + columna.FormatoSugerido)
                .Append(columna.RolSugerido == "dimension" ? $" · {columna.Distintos:N0} valores distintos" : string.Empty)
                .Append('\n');
        }

        // The sample block, header included, is omitted entirely when Muestra is empty.
        if (resultado.Muestra.Count > 0)
        {
            // The header comes from Columnas, so it lines up with the cells only if each sample
            // row lists values in that same order.
            h.Append("\nMuestra:\n").Append(string.Join(" | ", resultado.Columnas.Select(c => c.Nombre))).Append('\n');
            // At most eight rows are printed, however many Muestra holds.
            foreach (var fila in resultado.Muestra.Take(8))
            {
                // Null cells print as an em dash, so they stay visible next to empty strings.
                h.Append(string.Join(" | ", fila.Select(x => x ?? "—"))).Append('\n');
            }
        }

        // The warnings section appears only when the service returned at least one.
        if (resultado.Avisos.Count > 0)
        {
            h.Append("\nPara revisar:\n").Append(string.Join('\n', resultado.Avisos.Select(a => "- " + a)))
                .Append('\n');
        }

        // The closing hint points the model to the next step: save the tested SQL and define
        // fields with the editor tool.
        h.Append(
            "\nSi la consulta queda así, grabala en la página (`consulta.sql`) y definí los `campos` con su rol con `tablero_editar`.");
        // Alongside the text, the metadata carries row count, elapsed milliseconds and column
        // count for the caller.
        return ToolResult.Ok(h.ToString(), new Dictionary<string, object>
        {
            ["filas"] = resultado.Filas,
            ["ms"] = resultado.Ms,
            ["columnas"] = resultado.Columnas.Count
        });
    }
}

/// <summary>
/// Armar o cambiar un tablero: sin código crea un borrador nuevo; con código toma el actual, le aplica las
/// operaciones o la definición entera y lo guarda como borrador (con sus avisos de validación). Lo publicado
/// no cambia hasta que se publique: la tarjeta ofrece Publicar y Abrir en diseño.
/// </summary>
public sealed class TableroEditarTool : IAgentTool
{
    private readonly ITablerosService tablerosService;
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly ISistemaConfigService sistemaConfig;
    /// <summary>
    /// The proposal store is used only after a successful save, to hold the card with Publicar.
    /// </summary>
    private readonly RalbeTiaPropuestaStore propuestaStore;
    private readonly IConfiguration configuration;

    public const string ToolName = "tablero_editar";

    public TableroEditarTool(ITablerosService tableros, IHttpContextAccessor http, ISistemaConfigService sistema,
        RalbeTiaPropuestaStore propuestas, IConfiguration configuracion)
    {
        tablerosService = tableros;
        httpContextAccessor = http;
        sistemaConfig = sistema;
        propuestaStore = propuestas;
        configuration = configuracion;
        // The schema marks nothing as required. ExecuteAsync enforces that at least one of
        // definicion or operaciones is present with the right kind.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Crea un tablero (sin `codigo`, con `nombre`) o cambia el borrador de uno. Lo publicado no cambia hasta publicar.\r\n"
                + "`operaciones`, en orden, sobre el JSON de `tablero_leer` (listas fusionadas por id; null borra una propiedad):\r\n"
                + "{\"op\":\"tablero\",\"valor\":{nombre, descripcion, dispositivos, icono, rama, menu, inicio, ordenInicio, aspecto:{paleta, colores, acento, tarjetas, fondo, variado}}}\r\n"
                + "{\"op\":\"pagina\",\"pagina\":\"ventas\",\"valor\":{nombre, aspecto, consulta:{sql, pagina, mesesAtras, cadaMinutos, horas, horaDesde, horaHasta, dias}, campos:[…], medidas:[…]}} (crea la página si no existe; aspecto: colores sólo de esa página, null = los del tablero)\r\n"
                + "{\"op\":\"visual\",\"pagina\":\"ventas\",\"valor\":{id, tipo, titulo, eje, serie, valores, comparar, meta, top, orden, filtros, clic, dobleClic, formato, texto, campo, estilo, alcance, multiple, defecto, opciones, color, tarjeta},\"lugar\":{x,y,w,h}}\r\n"
                + "{\"op\":\"quitar\",\"pagina\":\"ventas\",\"visual\":\"kpi1\"} (o \"campo\", o \"medida\"; sin nada, quita la página)\r\n"
                + "{\"op\":\"mover\",\"pagina\":\"ventas\",\"celdas\":[{visual,x,y,w,h}]}   {\"op\":\"telefono\",\"pagina\":\"ventas\",\"orden\":[\"kpi1\",…]}\r\n"
                + "O `definicion` con el JSON entero (para armarlo de una). Grilla de 12 columnas; un visual sin lugar se acomoda solo.\r\n"
                +
                "Devuelve los avisos de validación (los «error» no dejan publicar) y deja la tarjeta con Publicar. Antes de armar\r\n"
                + "visuales probá la consulta con `tablero_consulta`; después mirá los números con `tablero_datos` (borrador=true).",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["codigo"] = new JsonObject
                    {
                        ["type"] = "string", ["description"] = "TABLERO-nn. Vacío = tablero nuevo."
                    },
                    ["nombre"] = new JsonObject
                    {
                        ["type"] = "string", ["description"] = "Nombre del tablero nuevo (hasta 40)."
                    },
                    ["definicion"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "La definición entera (reemplaza el borrador)."
                    },
                    ["operaciones"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "object" },
                        ["description"] = "Cambios en orden: tablero, pagina, visual, quitar, mover, telefono."
                    }
                }
            },
            Category = ToolCategory.Write,
            RequiredCapability = "agent.tableros",
            RequiereAlcanceEmpresa = true,
            Grupo = GruposDeTools.Tableros,
            Limits = new ToolLimits(12000, 90)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// A missing or empty codigo describes the call as creating a dashboard.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var codigo = ToolArguments.GetString(arguments, "codigo");
        return string.IsNullOrEmpty(codigo) ? "Armando el tablero" : "Cambiando el tablero " + codigo;
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var sinFuncion = TablerosSelrovik.SinFuncion(configuration, context);
        if (sinFuncion != null)
        {
            return sinFuncion;
        }

        var quien = TablerosSelrovik.Quien(context, httpContextAccessor, sistemaConfig);
        // codigo may stay null. A whitespace-only value trims to empty, and nuevo treats both null
        // and empty as a new dashboard.
        var codigo = ToolArguments.GetString(arguments, "codigo")?.Trim();
        // Nullable elements keep "absent" apart from "present", so the kind check below can test
        // both.
        var definicion = arguments.TryGetProperty("definicion", out var d) ? (JsonElement?)d : null;
        var operaciones = arguments.TryGetProperty("operaciones", out var o) ? (JsonElement?)o : null;
        // A definicion that is not an object, or operaciones that is not an array, counts as
        // missing. When both are valid, both go to Aplicar.
        if ((definicion is not { ValueKind: JsonValueKind.Object }) &&
            (operaciones is not { ValueKind: JsonValueKind.Array }))
        {
            return ToolResult.Error("Pasá `operaciones` (lista) o `definicion` (objeto) con lo que cambia.");
        }

        var nuevo = string.IsNullOrEmpty(codigo);
        TableroDefinicionDTO actual;
        if (nuevo)
        {
            // nombre is passed as given, possibly null. Creation happens before any operation is
            // validated.
            var creado = await tablerosService.NuevoAsync(quien, ToolArguments.GetString(arguments, "nombre"), cancellationToken);
            if (!creado.Success || creado.Tablero is null)
            {
                return ToolResult.Error(creado.Error?.Detail ?? "No se pudo crear el tablero.");
            }

            actual = creado.Tablero;
            // Crear con páginas cargadas: se arranca de cero, no de la plantilla.
            if (operaciones is { ValueKind: JsonValueKind.Array } arreglo
                && arreglo.EnumerateArray().Any(x =>
                    ToolArguments.GetString(x, "op") == "pagina"))
            {
                // Pages are cleared only when creating and at least one operation has op "pagina".
                // Operations [tablero, visual] keep the pages NuevoAsync produced, [pagina ventas]
                // leaves only ventas, and a definicion alone never clears anything.
                actual.Paginas.Clear();
            }
        }
        else
        {
            // On this branch codigo is non-empty, because nuevo is false.
            var existente = await tablerosService.DisenoAsync(quien, codigo!, cancellationToken);
            if (!existente.Success || existente.Tablero is null)
            {
                return ToolResult.Error(existente.Error?.Detail ?? "No hay un tablero " + codigo + ".");
            }

            actual = existente.Tablero;
        }

        // Aplicar yields either the changed definition or a problem text. A null definition means
        // nothing is saved.
        var (tablero, problema) = TableroEdicion.Aplicar(actual, definicion, operaciones);
        if (tablero is null)
        {
            // On creation, the dashboard already exists when Aplicar fails, so the error names its
            // code. The model can then continue with that code, for example a new board that
            // failed its first operations, instead of creating another.
            return ToolResult.Error(problema +
                                    (nuevo ? " (El tablero " + actual.Codigo +
                                             " quedó creado vacío: seguí con ese código.)" : string.Empty));
        }

        // Only a successful save with a returned definition continues. Otherwise the service's
        // detail, or a fallback, is returned.
        var guardado = await tablerosService.GuardarAsync(quien, tablero, cancellationToken);
        if (!guardado.Success || guardado.Tablero is null)
        {
            return ToolResult.Error(guardado.Error?.Detail ?? "No se pudo grabar el borrador.");
        }

        // The saved copy replaces the local one, so the message and metadata show the stored code
        // and version.
        tablero = guardado.Tablero;
        // The data alias is passed only when the principal is querying another company; otherwise
        // null.
        var tarjeta = TablerosSelrovik.Propuesta(tablero, guardado.Avisos, false, context.Principal.ConsultaOtraEmpresa
            ? context.Principal.AliasDatos
            : null);
        // The card is stored before the message is composed, and the summary lines below are read
        // from that same card.
        await TablerosSelrovik.TarjetaAsync(propuestaStore, context, tarjeta, true, cancellationToken)
            .ConfigureAwait(false);
        var msg = new StringBuilder("## Tablero\n\n")
            .Append(nuevo
                ? "Quedó creado el borrador de **"
                : "Quedó grabado el borrador de **")
            .Append(tablero.Nombre).Append("** (").Append(tablero.Codigo).Append(", versión ").Append(tablero.Version)
            .Append("). No está publicado: la tarjeta tiene Publicar y ")
            .Append("Abrir en el diseñador.\n");
        // Each summary line from the card becomes one bullet of the reply.
        foreach (var linea in tarjeta.Resumen)
        {
            msg.Append("- ").Append(linea).Append('\n');
        }

        // TablerosSelrovik.Avisos appends the save's validation warnings to the message.
        TablerosSelrovik.Avisos(msg, guardado.Avisos);
        // errores counts the warnings whose Nivel is exactly "error". Per the description, those
        // are the ones that block publishing.
        return ToolResult.Ok(msg.ToString(), new Dictionary<string, object>
        {
            ["codigo"] = tablero.Codigo,
            ["version"] = tablero.Version,
            ["errores"] = guardado.Avisos.Count(a => a.Nivel == "error")
        });
    }
}
