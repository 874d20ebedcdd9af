/*
 * Reads the help entries for the agent, either as one full entry with a line-numbered body or as a
 * filtered list. ExecuteAsync first settles on an id. It comes from the arguments or from the
 * screen context, unless lista=true forces list mode. With an id it loads that entry. Otherwise it
 * lists all entries, narrows them by tipo, estado, producto and modulo, and optionally by a word
 * search that reloads each candidate to read its body. The list output shows at most 80 lines and
 * mentions the entry open in the studio.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Docs;
using QuataTia.DTOs.Docs;
using static SabioAPI.RalbeTia.Tools.DocsSelrovik;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// La ayuda pública de MelvaZa (/docs): la lista de entradas, filtrable, o una entrada con sus datos
/// y el cuerpo numerado por renglón. Pide la capacidad <c>agent.docs</c>.
/// </summary>
public sealed class DocsVerTool : IAgentTool
{
    /// <summary>
    /// Tool name the agent calls; the descriptor copies it into Name.
    /// </summary>
    public const string ToolName = "docs_ver";
    private readonly IDocsService _docs;

    public DocsVerTool(IDocsService docs)
    {
        _docs = docs;
        // Registered as a Function tool with the agent.docs capability. It allows 60,000 result
        // characters so whole bodies fit, and times out after 20 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Mira la ayuda pública de MelvaZa (/docs). Sin `id`: la lista de entradas (id, tipo, clase, estado, título,\r\n" +
                "módulos, orden, último cambio), filtrable por `tipo`, `estado`, `modulo` (con módulo, en el orden del árbol) y\r\n" +
                "`buscar` (texto en el título, el resumen o el cuerpo).\r\n" +
                "Con `id`: la entrada entera, con sus datos y el cuerpo numerado por renglón (`desde`/`hasta` para un tramo).\r\n" +
                "Si el usuario está en el estudio de Docs con una entrada abierta y no decís `id`, es esa. Usala antes de editar\r\n" +
                "o publicar, y para no repetir una novedad que ya existe.",
            ParametersSchema = new()
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["id"] = Texto("Identificador de la entrada. Vacío: la lista (o la abierta en el estudio, si hay)."),
                    ["lista"] = new JsonObject { ["type"] = "boolean", ["description"] = "true: la lista aunque haya una entrada abierta en el estudio." },
                    ["tipo"] = Texto("Filtro: novedad, guia o pregunta."),
                    ["estado"] = Texto("Filtro: borrador, revision, programada, publicada o archivada."),
                    ["modulo"] = Texto("Filtro: las de un módulo (su primer módulo), en el orden en que se leen."),
                    ["producto"] = Texto("Filtro: erp, escritorio, buho o tienda."),
                    ["buscar"] = Texto("Texto a buscar en título, resumen y cuerpo (sin acentos)."),
                    ["desde"] = new JsonObject { ["type"] = "integer", ["description"] = "Primer renglón del cuerpo a mostrar (desde 1)." },
                    ["hasta"] = new JsonObject { ["type"] = "integer", ["description"] = "Último renglón del cuerpo a mostrar." }
                }
            },
            Category = ToolCategory.Function,
            RequiredCapability = "agent.docs",
            Grupo = GruposDeTools.Docs,
            Limits = new ToolLimits(MaxResultChars: 60_000, TimeoutSeconds: 20),
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
        => string.IsNullOrEmpty(ToolArguments.GetString(arguments, "id")) ? "Mirando la ayuda pública" : "Leyendo la entrada de la ayuda";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // lista=true always yields a null id, so the list is shown even when the screen has an
        // entry open. Otherwise DocsSelrovik.Id resolves the id from the arguments and the screen.
        var id = DocsSelrovik.Bool(arguments, "lista") == true ? null : DocsSelrovik.Id(arguments, context.Screen);

        if (!string.IsNullOrEmpty(id))
        {
            var uno = await _docs.LeerAsync(id, cancellationToken);
            if (uno.Entrada is null) return ToolResult.Error($"No hay una entrada «{id}». Mirá la lista con docs_ver sin id.");
            var e = uno.Entrada;
            // Counts lines after normalizing CRLF. An empty body counts as 1 line, and "a\nb\n"
            // counts as 3 because the trailing newline adds an empty last line.
            var renglones = e.Cuerpo.Replace("\r\n", "\n").Split('\n').Length;
            // With no bounds sent, Numerado receives desde 1 and hasta 0.
            var desde = ToolArguments.GetInt(arguments, "desde") ?? 1;
            var hasta = ToolArguments.GetInt(arguments, "hasta") ?? 0;
            return ToolResult.Ok(
                $"{DocsSelrovik.Datos(e)}\ncuerpo ({renglones} renglones; el número y la tabulación no son parte del texto):\n{Numerado(e.Cuerpo, desde, hasta)}",
                new Dictionary<string, object?> { ["id"] = e.Id, ["estado"] = e.Estado, ["renglones"] = renglones });
        }

        var lista = await _docs.ListarAsync(cancellationToken);
        // Filters stay lazy until the ToList below. Without a modulo filter, entries keep the
        // order ListarAsync returned.
        var entradas = lista.Entradas.AsEnumerable();

        // Each filter value is trimmed and lower-cased, then compared exactly to the stored value.
        // An empty value skips that filter.
        var tipo = ToolArguments.GetString(arguments, "tipo")?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(tipo)) entradas = entradas.Where(e => e.Tipo == tipo);
        var estado = ToolArguments.GetString(arguments, "estado")?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(estado)) entradas = entradas.Where(e => e.Estado == estado);
        var producto = ToolArguments.GetString(arguments, "producto")?.Trim().ToLowerInvariant();
        // Compares against the product DocsProductos.De derives from the entry's product and
        // modules, not the raw field alone.
        if (!string.IsNullOrEmpty(producto)) entradas = entradas.Where(e => DocsProductos.De(e.Producto, e.Modulos) == producto);
        var modulo = ToolArguments.GetString(arguments, "modulo")?.Trim().ToLowerInvariant();
        // Matches only on the first module, then sorts featured entries first, then by Orden with
        // 0 pushed last, then by title. Example: orders 2, 0, 1 come out as 1, 2, 0.
        if (!string.IsNullOrEmpty(modulo))
            entradas = entradas
                .Where(e => e.Modulos.FirstOrDefault() == modulo)
                .OrderByDescending(e => e.Destacada)
                .ThenBy(e => e.Orden == 0 ? int.MaxValue : e.Orden)
                .ThenBy(e => e.Titulo);

        var buscar = ToolArguments.GetString(arguments, "buscar")?.Trim();
        var resultado = entradas.ToList();
        if (!string.IsNullOrEmpty(buscar))
        {
            // Busca en el cuerpo también: un resumen no dice lo que una guía explica adentro.
            var palabras = DocsTexto.SinAcentos(buscar).ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var encontradas = new List<DocsEntradaResumenDTO>();
            foreach (var entrada in resultado)
            {
                // One LeerAsync per remaining entry, awaited in sequence, so filtering first keeps
                // this cheaper. If the entry comes back null, only the list title is searched.
                var completa = await _docs.LeerAsync(entrada.Id, cancellationToken);
                var texto = DocsTexto.SinAcentos($"{entrada.Titulo} {completa.Entrada?.Resumen} {completa.Entrada?.Cuerpo}").ToLowerInvariant();
                if (palabras.All(texto.Contains)) encontradas.Add(entrada);
            }
            resultado = encontradas;
        }

        // Reads the entry id stored under "entrada" in the screen selection, so the agent knows
        // what the user has open.
        var abierta = CrmAgentContexto.Leer(context.Screen?.Seleccion, "entrada");
        // The header count is the full match count, even when only the first 80 lines are printed
        // below.
        var salida = new StringBuilder($"{resultado.Count} entrada(s):\n");
        foreach (var entrada in resultado.Take(80)) salida.AppendLine(DocsSelrovik.Linea(entrada));
        if (resultado.Count > 80) salida.AppendLine($"… y {resultado.Count - 80} más: filtrá por tipo, estado o texto.");
        if (!string.IsNullOrEmpty(abierta)) salida.AppendLine($"\nEn el estudio está abierta la entrada {abierta}.");

        // Structured data carries the total match count, not the number of lines printed.
        return ToolResult.Ok(salida.ToString(), new Dictionary<string, object?> { ["entradas"] = resultado.Count });
    }
}
