/*
 * Builds a preview of a batch of article creations and edits without writing them, then stores the
 * accepted rows under a key taken from the conversation context. Entradas turns the arguments into
 * rows, either from a JSON `filas` grid or from a spreadsheet attached to the chat and read
 * through a field-to-column map. ExecuteAsync checks each row against the codes already in the
 * database, the requested action and, for creations, a template article. It also trial-applies
 * every field to a scratch ficha to catch bad values. Only the first accepted rows are rendered as
 * before → after by MostrarAsync; rejected rows are grouped by reason in Afuera.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Altas y modificaciones de artículos UNO A UNO, cada fila con sus propios datos: lee cada fila
/// contra la base — el código existe o no —, arma las fichas con lo que dice la fila y muestra
/// el antes → después. No graba: con el sí se graba con `aplicar_articulos_por_fila`.
///
/// Valores en la ficha: lo que da la fila — lo no mencionado queda en lo que ya tenía el
/// artículo (en un alta, del modelo: el rubro, los proveedores y las listas salen de ahí). Sin
/// tope de filas: las primeras 25 con el cambio, el resto en conteo y agrupado por motivo de
/// lo que quedó afuera. Sin precio de lista, el precio se recalcula como en la ficha (costo,
/// bonificación, utilidad); con precio de lista, queda fijo y se recalcula lo otro.
///
/// Dos entradas: una grilla armada (`filas`), o una planilla recién subida a esta charla
/// (`mapa` campo→columna, `accion`, `modelo`, `archivo`, `hoja`).
/// </summary>
public sealed class ArticulosPorFilaTool : IAgentTool
{
    public const string ToolName = "articulos_por_fila";
    /// <summary>
    /// Caps how many accepted rows are rendered in detail. Every row past this cap is still
    /// validated, counted and stored in the batch.
    /// </summary>
    private const int Mostradas = 25;

    private readonly IArticulosAbmService _abm;
    private readonly ImportacionesExcelStore _archivos;
    private readonly ISabioDbContextFactory _dbFactory;

    public ToolDescriptor Descriptor { get; }

    public ArticulosPorFilaTool(IArticulosAbmService abm, ImportacionesExcelStore archivos, ISabioDbContextFactory dbFactory)
    {
        _abm = abm;
        _archivos = archivos;
        _dbFactory = dbFactory;
        // The schema marks no property as required, so a call with no arguments reaches the
        // spreadsheet path and gets back a column sample. `filas` items are typed only as objects,
        // so their shape is checked in Entradas and ExecuteAsync, not by the schema.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Altas y cambios de artículos uno por uno, como el ABM de artículos: cada fila con sus propios datos (de un Excel\r\n"
                + "que leíste, de una lista que pegó el usuario). Muestra el antes → después; no graba. Con el sí,\r\n"
                + "`aplicar_articulos_por_fila`. Si la empresa tiene una importación definida para eso, preferí `importacion_empresa`;\r\n"
                + "si es el mismo cambio para muchos, `cambio_masivo_articulos`.\r\n"
                + "`filas`: lista de {codigo, accion: \"alta\"|\"modificar\", modelo (código a copiar en un alta: rubro, IVA,\r\n"
                + "proveedores y listas salen de ahí), campos: {Descri, Codbar, Codabr, Codpro, Observ, Subrub, Marca, Modelo,\r\n"
                + "Unidad, Perfil, Tippro, Moneda, Iva, Cosrep, Bonifi, Poruti, Prelis, Impint, Muestk, Vtaweb, Muelis, Esliqui,\r\n"
                + "Nivmin, Nivrep, Nivopt, Peso, Comisi}}. Números de la base (subrubro, marca: buscalos con SQL). Si trae Prelis,\r\n"
                + "el precio de lista queda fijo; si trae costo/bonificación/utilidad sin Prelis, el precio se recalcula como en la ficha.\r\n"
                + "Precio de lista sin costo: `mantener` \"costo\" deja el costo y recalcula la utilidad; \"utilidad\" (default) deja la\r\n"
                + "utilidad y recalcula el costo. Elegilo por lo que pidió el usuario y, si no lo dijo, preguntá.\r\n"
                + "Sin tope de filas: con una planilla de miles, muestra las primeras 25 con su antes → después, cuenta altas y\r\n"
                + "cambios, y agrupa lo que queda afuera (repetidos en la planilla, códigos que ya existen, valores que no sirven).\r\n"
                + "Desde una planilla de la charla (Excel o CSV), en vez de `filas`: `mapa` {Codigo: \"columna\", Descri: \"columna\",\r\n"
                + "Prelis: \"columna\", …} (encabezado o letra), `accion` alta | modificar | segun_exista (alta si el código no\r\n"
                + "existe; default) y `modelo` para las altas; `archivo` y `hoja` si hay varios. El servidor lee todas las filas.\r\n"
                + "Sin `mapa` ni `filas`, te devuelve las columnas y una muestra para armar el mapa.",
            Grupo = GruposDeTools.CargasMasivas,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["filas"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "object" }
                    },
                    ["mapa"] = new JsonObject { ["type"] = "object", ["description"] = "Planilla: campo de la ficha → columna (encabezado o letra)." },
                    ["accion"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("alta", "modificar", "segun_exista") },
                    ["modelo"] = new JsonObject { ["type"] = "string", ["description"] = "Planilla: código a copiar en las altas." },
                    ["archivo"] = new JsonObject { ["type"] = "string", ["description"] = "Parte del nombre del archivo, si hay varios." },
                    ["hoja"] = new JsonObject { ["type"] = "string", ["description"] = "Hoja del Excel, si no es la primera con datos." },
                    ["mantener"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray("costo", "utilidad"),
                        ["description"] = "Con precio de lista sin costo: qué queda fijo (el otro se recalcula). Default utilidad."
                    }
                }
            },
            Category = ToolCategory.ReadOnly,
            RequiredCapability = "agent.usar",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(9000, 180)
        };
    }

    /// <summary>
    /// Returns a fixed label and ignores the arguments.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => "Armando el lote de artículos";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Entradas returns either the rows or a message, never both. A null row list means the
        // message is all the caller gets back.
        var (entradas, problema0) = Entradas(arguments, context);
        if (entradas is null)
        {
            // A message beginning with "Hoja" (ordinal, case-sensitive check) is returned as a
            // successful result; any other message becomes an error.
            return problema0.StartsWith("Hoja", StringComparison.Ordinal)
                ? ToolResult.Ok(problema0)
                : ToolResult.Error(problema0);
        }

        // True only when `mantener` is "costo", ignoring case and surrounding spaces. A missing or
        // different value keeps the utility fixed. The flag is copied into every Fila.
        var costoFijo = string.Equals(ToolArguments.GetString(arguments, "mantener")?.Trim(), "costo", StringComparison.OrdinalIgnoreCase);
        // Existing codes are fetched in one call for all rows up front, so each later row check is
        // a set lookup instead of a query.
        var existentes = await ArticulosMasivo.ExistentesAsync(_dbFactory, context.Principal.AliasDatos, entradas.Select(e => e.Codigo), cancellationToken).ConfigureAwait(false);
        // Caches template fichas per code, ordinal. A template that could not be loaded is cached
        // as null, so it is requested once and every row naming it is rejected.
        var modelos = new Dictionary<string, ArticuloABMFichaDTO?>(StringComparer.Ordinal);
        // Scratch ficha shared by all rows: Poner writes into it only to obtain an error text. Its
        // accumulated values are never read.
        var prueba = new ArticuloABMFichaDTO(); // para validar los valores sin tocar la base
        // Ordinal comparison, so codes differing only in case count as different articles.
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        var filas = new List<ArticulosMasivo.Fila>();
        var problemas = new List<(string Codigo, string Motivo)>();
        var sb = new StringBuilder();
        var altas = 0;
        var cambios = 0;

        foreach (var (codigo, accionPedida, modeloAlta, campos) in entradas)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (codigo.Length == 0) { problemas.Add(("", "filas sin código")); continue; }
            // A code is marked as seen before its other checks. A later row with the same code is
            // therefore reported as repeated even when the first row was rejected for another
            // reason.
            if (!vistos.Add(codigo)) { problemas.Add((codigo, "repetidos en la planilla (va la primera fila de cada uno)")); continue; }
            var existe = existentes.Contains(codigo);
            // "alta" always means a creation, and "segun_exista" means a creation only when the
            // code is absent. Any other text, including "modificar", means a modification.
            // Example: "segun_exista" on an existing code becomes a modification.
            var alta = accionPedida == "alta" || (accionPedida == "segun_exista" && !existe);
            // A creation with no fields is allowed because it copies the template as is. A
            // modification with no fields has nothing to do.
            if (campos.Count == 0 && !alta) { problemas.Add((codigo, "sin campos para cambiar")); continue; }

            ArticuloABMFichaDTO? delModelo = null;
            if (alta)
            {
                // An explicit "alta" for a code that already exists is rejected instead of being
                // turned into a modification.
                if (existe) { problemas.Add((codigo, "ya existen (pasalos como modificar)")); continue; }
                if (string.IsNullOrWhiteSpace(modeloAlta)) { problemas.Add((codigo, "altas sin `modelo` (el artículo que se copia)")); continue; }
                if (!modelos.TryGetValue(modeloAlta, out delModelo))
                {
                    var f = await _abm.ObtenerFichaAsync(modeloAlta).ConfigureAwait(false);
                    modelos[modeloAlta] = delModelo = f.Success ? f.Ficha : null;
                }
                if (delModelo is null) { problemas.Add((codigo, $"el modelo {modeloAlta} no existe")); continue; }
            }
            else if (!existe) { problemas.Add((codigo, "no existen (¿son altas?)")); continue; }

            // Every field is tried and all error texts are joined with "; ". The joined text
            // becomes the grouping key in Afuera, so rows with different error mixes land in
            // separate groups.
            var malos = campos.Select(kv => ArticulosMasivo.Poner(prueba, kv.Key, kv.Value)).Where(e => e is not null).ToList();
            if (malos.Count > 0) { problemas.Add((codigo, string.Join("; ", malos))); continue; }

            // The row keeps the raw JSON field values, not the trial ficha. The values are applied
            // again when rendered.
            var fila = new ArticulosMasivo.Fila(codigo, alta, modeloAlta, campos, costoFijo);
            filas.Add(fila);
            if (alta) altas++; else cambios++;
            // Rendering a modification loads its current ficha, so only the first Mostradas
            // accepted rows pay that cost. The batch itself has no limit.
            if (filas.Count <= Mostradas) await MostrarAsync(sb, fila, delModelo).ConfigureAwait(false);
        }

        // When nothing is accepted, nothing is stored: any batch already stored under the same key
        // is left untouched.
        if (filas.Count == 0)
            return ToolResult.Error($"No quedó ninguna fila para grabar. {Afuera(problemas)}");
        // Replaces any earlier batch under this key, stamped with the current turn id and UTC
        // time.
        ArticulosMasivo.Lotes[ArticulosMasivo.Clave(context)] = new ArticulosMasivo.LoteMostrado(filas, context.Emitter.TurnId, DateTime.UtcNow);

        var salida = new StringBuilder($"## Lote de artículos: {altas:N0} altas y {cambios:N0} cambios\n\n").Append(sb);
        if (filas.Count > Mostradas) salida.Append($"(y {filas.Count - Mostradas:N0} filas más)\n");
        if (problemas.Count > 0)
            salida.Append('\n').Append(Afuera(problemas));
        // Un alta COPIA: si los modelos de las altas tienen precios en listas o proveedores, lo dice.
        foreach (var (modeloCopia, ficha) in modelos.Where(m => m.Value is not null && (m.Value.Listas.Count > 0 || m.Value.Proveedores.Count > 0)))
        {
            var aclaracion = new List<string>();
            if (ficha!.Listas.Count > 0)
            {
                // The count is the number of list entries. The names are made distinct and at most
                // four are shown, so the count can exceed the names listed.
                aclaracion.Add($"precios en {ficha.Listas.Count} {(ficha.Listas.Count == 1 ? "lista" : "listas")} ({string.Join(", ", ficha.Listas.Select(l => l.ListaNombre).Distinct().Take(4))})");
            }
            if (ficha.Proveedores.Count > 0) aclaracion.Add($"costo de {ficha.Proveedores.Count} {(ficha.Proveedores.Count == 1 ? "proveedor" : "proveedores")}");
            salida.Append($"\nOjo: el modelo {modeloCopia} tiene {string.Join(" y ", aclaracion)}. Las altas los copian tal cual: no salen de la planilla.\n");
        }
        salida.Append("\nMostrale el resumen y pedí el sí. Con el sí, `aplicar_articulos_por_fila`");
        // The extra note about saving in groups with visible progress appears only above 1000
        // accepted rows.
        salida.Append(filas.Count > 1000 ? ": con miles de filas graba de a varias a la vez y el usuario ve el avance." : ".");
        return ToolResult.Ok(salida.ToString());
    }

    /// <summary>Una fila del resumen: el antes → después de los campos que cambian de verdad.</summary>
    private async Task MostrarAsync(StringBuilder sb, ArticulosMasivo.Fila fila, ArticuloABMFichaDTO? delModelo)
    {
        // A creation compares against its template and a modification against the article's
        // current ficha. When neither ficha is available, only the code is written.
        var baseFicha = fila.Alta ? delModelo : (await _abm.ObtenerFichaAsync(fila.Codigo).ConfigureAwait(false)).Ficha;
        if (baseFicha is null) { sb.Append($"- **{fila.Codigo}**\n"); return; }
        // Works on a JSON round-trip copy so the changes do not alter baseFicha. baseFicha may be
        // the cached template shared by other rows and read later for the template note.
        var despues = JsonSerializer.Deserialize<ArticuloABMFichaDTO>(JsonSerializer.Serialize(baseFicha))!;
        foreach (var (k, v) in fila.Campos)
            ArticulosMasivo.Poner(despues, k, v);
        // Prices are recalculated after every field is set, so they follow the row's final cost,
        // discount, utility or fixed list price.
        ArticulosMasivo.RecalcularPrecios(_abm, despues, fila);
        sb.Append(fila.Alta ? $"- **Alta {fila.Codigo}** (copia de {fila.Modelo}): " : $"- **{fila.Codigo}** {baseFicha.Descri}: ");
        // Prelis, Cosrep and Poruti are always compared because recalculation can change them even
        // when the row does not mention them. Only fields whose shown value actually differs are
        // listed.
        var cambian = fila.Campos.Keys.Concat(["Prelis", "Cosrep", "Poruti"]).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(k => ArticulosMasivo.Actual(baseFicha, k) != ArticulosMasivo.Actual(despues, k)).ToList();
        // Field keys keep the caller's casing, so the display label is found by a case-insensitive
        // match against CamposFicha's keys.
        sb.Append(string.Join(" · ", cambian.Select(k => $"{ArticulosMasivo.CamposFicha[ArticulosMasivo.CamposFicha.Keys.First(x => x.Equals(k, StringComparison.OrdinalIgnoreCase))]} {ArticulosMasivo.Actual(baseFicha, k)} → {ArticulosMasivo.Actual(despues, k)}")));
        sb.Append('\n');
    }

    /// <summary>Lo que quedó afuera, agrupado por motivo con un tope de códigos.</summary>
    private static string Afuera(List<(string Codigo, string Motivo)> problemas)
    {
        // The header counts every rejected row, including ones in groups trimmed below.
        var sb = new StringBuilder($"Quedan afuera {problemas.Count:N0}:\n");
        // Biggest groups first. Example: with 20 reasons, the 15 largest get their own line and
        // the other 5 are summed into one closing line.
        var grupos = problemas.GroupBy(p => p.Motivo).OrderByDescending(g => g.Count()).ToList();
        foreach (var g in grupos.Take(15))
        {
            // Rows without a code add to the count but contribute no code. Each line shows at most
            // five codes, with an ellipsis when the group holds more.
            var codigos = g.Select(p => p.Codigo).Where(c => c.Length > 0).Take(5).ToList();
            sb.Append($"- {g.Key}: {g.Count():N0}");
            if (codigos.Count > 0) sb.Append($" ({string.Join(", ", codigos)}{(g.Count() > codigos.Count ? "…" : "")})");
            sb.Append('\n');
        }
        if (grupos.Count > 15) sb.Append($"- y {grupos.Skip(15).Sum(g => g.Count()):N0} con otros motivos\n");
        return sb.ToString();
    }

    // ── entradas: filas armadas o planilla de la charla ──────────────

    /// <summary>Las filas del lote: de la grilla, o de una planilla mapeada.</summary>
    private (List<(string Codigo, string Accion, string? Modelo, Dictionary<string, JsonElement> Campos)>? Filas, string Error) Entradas(JsonElement arguments, ToolExecutionContext context)
    {
        var filas = new List<(string Codigo, string Accion, string? Modelo, Dictionary<string, JsonElement> Campos)>();

        // When `filas` is an array, the grid path is taken and every spreadsheet argument is
        // ignored.
        if (arguments.TryGetProperty("filas", out var filasJson) && filasJson.ValueKind == JsonValueKind.Array)
        {
            foreach (var fila in filasJson.EnumerateArray())
            {
                var codigo = (fila.TryGetProperty("codigo", out var c) ? ArticulosMasivo.Texto(c) : "").Trim();
                // A grid row without `accion` defaults to "modificar", unlike the spreadsheet
                // path, which defaults to "segun_exista".
                var accionFila = fila.TryGetProperty("accion", out var a) ? ArticulosMasivo.Texto(a).Trim().ToLowerInvariant() : "modificar";
                var modeloFila = fila.TryGetProperty("modelo", out var m) ? ArticulosMasivo.Texto(m).Trim() : null;
                // Values are cloned so they stay usable after the arguments document goes away.
                // Field names are matched case-insensitively.
                var campos = fila.TryGetProperty("campos", out var cs) && cs.ValueKind == JsonValueKind.Object
                    ? cs.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                // Rows with a missing code are kept here as an empty code and rejected later in
                // ExecuteAsync, so they are counted in the report.
                filas.Add((codigo, accionFila, modeloFila, campos));
            }
            return (filas, null);
        }

        // Planilla de la charla: el mapa arma las filas.
        if (!ImportacionMasiva.TryArchivo(context, _archivos, ToolArguments.GetString(arguments, "archivo"), out var att, out var err))
            return (null, "Falta `filas` o una planilla en la charla. " + err);
        var (planilla, m0) = PlanillaSelrovik.Leer(att!, ToolArguments.GetString(arguments, "hoja"));
        if (planilla is null) return (null, m0);
        // Without a map, returns a five-row sample of the sheet with a request to build `mapa`. No
        // rows are produced.
        if (!arguments.TryGetProperty("mapa", out var mapaJson) || mapaJson.ValueKind != JsonValueKind.Object)
            return (null, PlanillaSelrovik.Muestra(planilla, 5) + "\nArmá `mapa` (campo de la ficha → columna) y volvé a llamar.");
        var mapa = mapaJson.EnumerateObject().ToDictionary(p => p.Name, p => ArticulosMasivo.Texto(p.Value), StringComparer.OrdinalIgnoreCase);
        // `Codigo` is the only required key, matched case-insensitively. It is used for the code
        // and excluded from the fields.
        if (!mapa.TryGetValue("Codigo", out var colCod))
            return (null, "El `mapa` necesita `Codigo` (la columna con el código del artículo).");
        // Every mapped column is checked before any row is read, and all missing ones are reported
        // together with a two-row sample.
        var sinColumna = mapa.Values.Where(col => !PlanillaSelrovik.Existe(planilla, col)).ToList();
        if (sinColumna.Count > 0)
            return (null, $"No encuentro las columnas {string.Join(", ", sinColumna.Select(f => $"«{f}»"))}. " + PlanillaSelrovik.Muestra(planilla, 2));
        // The spreadsheet path uses one action and one template for every row.
        var accion = (ToolArguments.GetString(arguments, "accion") ?? "segun_exista").Trim().ToLowerInvariant();
        var modelo = ToolArguments.GetString(arguments, "modelo")?.Trim();
        foreach (var fila in planilla.Filas)
        {
            // Empty cells are dropped, so a blank cell leaves that field as it was instead of
            // clearing it. Values are passed as JSON strings, so numeric fields reach Poner as
            // text.
            var campos = mapa.Where(kv => !kv.Key.Equals("Codigo", StringComparison.OrdinalIgnoreCase))
                .Select(kv => (Campo: kv.Key, Valor: PlanillaSelrovik.Valor(planilla, fila, kv.Value)))
                .Where(x => x.Valor.Length > 0)
                .ToDictionary(x => x.Campo, x => JsonSerializer.SerializeToElement(x.Valor), StringComparer.OrdinalIgnoreCase);
            filas.Add((PlanillaSelrovik.Valor(planilla, fila, colCod).Trim(), accion, modelo, campos));
        }
        return (filas, null);
    }
}
