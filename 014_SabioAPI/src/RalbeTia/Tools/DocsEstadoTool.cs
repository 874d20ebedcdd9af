/*
 * Changes the state of one or many help entries in a single agent call. ExecuteAsync checks
 * `estado` and, for programada, the date. It then gets the batch from ElegirAsync and drops
 * entries that would not change. For publish, schedule, archive and delete, Accion builds the
 * confirmation sentence; the call then either accepts a "yes" already in the user's turn or stops
 * at ConfirmacionHumana.Exigir under a key from Clave. Only after that does it send all ids to
 * IDocsService.CambiarEstadoVariasAsync and build a capped text report of changed and failed
 * entries.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Docs;
using QuataTia.DTOs.Docs;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Pasa las entradas por el circuito — borrador → revisión → publicada (se ve en /docs),
/// programada (sale sola) o archivada — de a muchas en UNA llamada. La confirmación
/// humana es del LOTE: una sola tarjeta para todas las entradas.</summary>
public sealed class DocsEstadoTool(IDocsService docs, IEleccionPendiente elecciones) : IAgentTool
{
    /// <summary>
    /// Used as the descriptor name and as the prefix of every confirmation key built in Clave.
    /// </summary>
    public const string ToolName = "docs_estado";

    /// <summary>
    /// First words that PideEnElMensaje rewrites to "publicá" before asking EsUnSi. They are
    /// compared after accents are removed, lowercased and ¡!,. trimmed, so "¡Subí!" matches as
    /// "subi".
    /// </summary>
    private static readonly string[] Subir = ["subi", "subila", "subilo", "subilas", "subilos", "subir", "subimos"];

    /// <summary>
    /// The schema only requires `estado`; the choice between id, ids and todas is enforced in
    /// ElegirAsync, not here.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Category = ToolCategory.SabioDomain,
        RequiredCapability = "agent.docs",
        Grupo = GruposDeTools.Docs,
        Limits = new ToolLimits(6000, 120),
        Description = "Cambia el estado de una o de muchas entradas de la ayuda en UNA llamada: publicada (se ve ya en /docs de todas\r\n" +
                        "las instalaciones de ingreso interno), programada (sale sola en `programada`, fecha y hora), archivada (deja de\r\n" +
                        "verse), borrador, revision, o eliminada (se borra; queda una copia en el historial del servidor).\r\n" +
                        "Cuáles: `id` (una; vacío = la abierta en el estudio), `ids` (varias), o `todas: true` con los filtros\r\n" +
                        "`de_estado` (las que hoy están en ese estado), `tipo`, `modulo` y `buscar`. \"Publicá todas las guías\" es UNA\r\n" +
                        "llamada con todas: true, de_estado: borrador, tipo: guia; nunca una por entrada.\r\n" +
                        "Publicar, programar, archivar y eliminar llevan una confirmación por pedido: si el mensaje del usuario en este\r\n" +
                        "turno ya lo pide claro, alcanza; si no, te devuelve cómo pedirle el OK con una sola tarjeta para todo el lote.\r\n" +
                        "No vuelvas a preguntar lo que el usuario ya pidió.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["estado"] = DocsSelrovik.Texto("publicada, programada, archivada, borrador, revision o eliminada."),
                ["id"] = DocsSelrovik.Texto("Una entrada. Vacío (y sin ids ni todas): la abierta en el estudio."),
                ["ids"] = DocsSelrovik.ListaDeTextos("Varias entradas por id."),
                ["todas"] = new JsonObject { ["type"] = "boolean", ["description"] = "Todas las que cumplan los filtros (de_estado, tipo, modulo, buscar)." },
                ["de_estado"] = DocsSelrovik.Texto("Con todas: sólo las que hoy están en este estado (borrador, revision…)."),
                ["tipo"] = DocsSelrovik.Texto("Con todas: novedad, guia o pregunta."),
                ["modulo"] = DocsSelrovik.Texto("Con todas: un módulo (ventas, compras, stock…)."),
                ["buscar"] = DocsSelrovik.Texto("Con todas: texto en el título."),
                ["programada"] = DocsSelrovik.Texto("Fecha y hora de salida para programada (2026-10-22 09:00)."),
            },
            ["required"] = new JsonArray { "estado" },
        },
    };

    /// <summary>
    /// Reads `estado` without trimming or lowercasing, so "Publicada" falls to the generic label.
    /// `varias` only changes the publicada wording: it holds when todas is true or ids has more
    /// than one element.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var estado = ToolArguments.GetString(arguments, "estado");
        var varias = DocsSelrovik.Bool(arguments, "todas") == true || (DocsSelrovik.Lista(arguments, "ids") is { Count: > 1 });
        return estado switch
        {
            "publicada" => varias ? "Publicando en la ayuda" : "Publicando la entrada",
            "programada" => "Programando la publicación",
            "eliminada" => "Borrando de la ayuda",
            _ => "Cambiando el estado en la ayuda",
        };
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var estado = ToolArguments.GetString(arguments, "estado")?.Trim().ToLowerInvariant() ?? string.Empty;
        if (estado != "eliminada" && !DocsEstados.Todos.Contains(estado))
            return ToolResult.Error("`estado`: publicada, programada, archivada, borrador, revision o eliminada.");

        DateTime? programada = null;
        if (estado == "programada")
        {
            // es-AR is tried first, so "22/10/2026 09:00" reads day-first as 22 October.
            // "2026-10-22 09:00" is also accepted. A missing or unparseable value returns an error
            // before any entries are loaded.
            if (!DateTime.TryParse(ToolArguments.GetString(arguments, "programada"), System.Globalization.CultureInfo.GetCultureInfo("es-AR"), System.Globalization.DateTimeStyles.None, out var cuando)
                && !DateTime.TryParse(ToolArguments.GetString(arguments, "programada"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out cuando))
                return ToolResult.Error("Para programar falta `programada`: fecha y hora (2026-10-22 09:00).");
            programada = cuando;
        }

        // ElegirAsync returns either a non-empty batch or a message; a message means nothing was
        // touched.
        var (lote, faltante) = await ElegirAsync(arguments, context, cancellationToken);
        if (faltante != null) return ToolResult.Error(faltante);
        // Entries already in the target state are dropped before asking for confirmation (except
        // programada, whose date may change), so the confirmation card and the final count only
        // cover entries that really change; if all already match, the tool returns Ok instead of
        // an error.
        lote = lote.Where(e => e.Estado != estado || estado == "programada").ToList();
        if (lote.Count == 0) return ToolResult.Ok($"No hay nada que cambiar: ya están {DocsEstados.Nombre(estado).ToLowerInvariant()}.");

        // Null for borrador and revision: those moves skip both the background-job refusal and the
        // confirmation.
        var frase = Accion(estado, lote, programada);
        if (frase != null)
        {
            // The background-job check comes before any confirmation logic, so such jobs can't
            // reach a confirmable change at all.
            if (TrabajoDeFondoTool.EsDeFondo(context))
                return ToolResult.Error("En un trabajo de fondo no se publica, programa, archiva ni borra: dejá las entradas en borrador " +
                    "y en el resultado decí cuáles quedaron listas. La charla principal las publica con un solo pedido.");
            // Borrar: nunca sin el OK, ni siquiera en modo autónomo.
            var autonomo = context.Autonomo && estado != "eliminada";
            // Confirmation is skipped in autonomous mode (except for deletes) or when either the
            // user's message or the chosen button reads as a yes. Otherwise a non-null result from
            // Exigir is returned as is and the change does not run.
            if (!autonomo && !PideEnElMensaje(context.MensajeUsuario) && !PideEnElMensaje(context.BotonElegido))
            {
                var preso = ConfirmacionHumana.Exigir(elecciones, context, Clave(arguments, estado), frase);
                if (preso != null) return preso;
            }
        }

        // The batch's ids go in one call with the same DTO for all. The result can mix changed
        // entries and failures.
        var res = await docs.CambiarEstadoVariasAsync(lote.Select(e => e.Id).ToList(),
            new DocsCambiarEstadoDTO { Estado = estado, Programada = programada }, "Selrovik", cancellationToken);
        // This is an error only when nothing changed at all. Partial failures are reported below
        // inside an Ok result.
        if (!res.Success && res.Cambiadas.Count == 0) return ToolResult.Error($"No se cambió nada: {res.Error?.Detail}");

        var sb = new StringBuilder();
        var accionado = estado switch
        {
            "eliminada" => "Borré",
            "publicada" => "Publiqué",
            "programada" => $"Programé para el {programada:dd/MM/yyyy HH:mm}",
            "archivada" => "Archivé",
            _ => "Pasé a " + DocsEstados.Nombre(estado).ToLowerInvariant(),
        };
        // Counts come from res.Cambiadas, not from the batch, so failed entries are not counted as
        // done.
        sb.AppendLine($"{accionado} {res.Cambiadas.Count} entrada(s){(estado == "publicada" ? ": ya se ven en /docs" : "")}.");
        // At most 60 changed entries are listed and at most 20 failures. Deleted entries are
        // listed without a URL.
        foreach (var e in res.Cambiadas.Take(60))
            sb.AppendLine(estado == "eliminada" ? $"- {e.Titulo}" : $"- {e.Titulo} · {DocsSelrovik.Url(e)}");
        // With 75 changes this prints 60 lines and "… y 15 más."
        if (res.Cambiadas.Count > 60) sb.AppendLine($"… y {res.Cambiadas.Count - 60} más.");
        if (res.Fallas.Count > 0)
        {
            sb.AppendLine($"No se pudieron {res.Fallas.Count}:");
            foreach (var f in res.Fallas.Take(20)) sb.AppendLine($"- {f}");
        }
        // The metadata carries the normalized state and both counts.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?> { ["estado"] = estado, ["cambiadas"] = res.Cambiadas.Count, ["fallas"] = res.Fallas.Count });
    }

    /// <summary>Las entradas del lote y, si falta algo, el aviso de qué falta.</summary>
    private async Task<(List<DocsEntradaResumenDTO> Lote, string? Falta)> ElegirAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken ct)
    {
        // The full listing is loaded on every call, and all filtering below runs in memory over
        // it.
        var todas = (await docs.ListarAsync(ct)).Entradas;
        if (DocsSelrovik.Bool(arguments, "todas") == true)
        {
            var query = todas.AsEnumerable();
            // The filters combine with AND. de_estado, tipo and modulo are lowercased and compared
            // exactly against the entry's values.
            if (ToolArguments.GetString(arguments, "de_estado")?.Trim().ToLowerInvariant() is { Length: > 0 } deEstado)
                query = query.Where(e => e.Estado == deEstado);
            if (ToolArguments.GetString(arguments, "tipo")?.Trim().ToLowerInvariant() is { Length: > 0 } tipo)
                query = query.Where(e => e.Tipo == tipo);
            if (ToolArguments.GetString(arguments, "modulo")?.Trim().ToLowerInvariant() is { Length: > 0 } modulo)
                query = query.Where(e => e.Modulos.Contains(modulo));
            // The title search ignores accents and case: "Guia" matches "Guía rápida".
            if (ToolArguments.GetString(arguments, "buscar")?.Trim() is { Length: > 0 } buscar)
            {
                var b = DocsTexto.SinAcentos(buscar).ToLowerInvariant();
                query = query.Where(e => DocsTexto.SinAcentos(e.Titulo).ToLowerInvariant().Contains(b));
            }
            var hallados = query.ToList();
            // Filters that match nothing give an error rather than an empty Ok, so the caller can
            // refine them.
            return hallados.Count == 0 ? ([], "Ninguna entrada cumple esos filtros (mirá con docs_ver).") : (hallados, null);
        }

        var ids = DocsSelrovik.Lista(arguments, "ids") ?? [];
        // When `ids` is empty, the single value from DocsSelrovik.Id over the arguments and
        // context.Screen is used, if there is one.
        if (ids.Count == 0 && DocsSelrovik.Id(arguments, context.Screen) is { } idAbierta) ids = [idAbierta];
        if (ids.Count == 0) return ([], "Decí cuáles: `id`, `ids` o `todas: true` con filtros (y no hay una entrada abierta en el estudio).");
        var porId = todas.ToDictionary(e => e.Id);
        // One unknown id aborts the whole batch. Up to 10 of the missing ids are named.
        var faltan = ids.Where(id => !porId.ContainsKey(id)).ToList();
        if (faltan.Count > 0) return ([], $"No existen: {string.Join(", ", faltan.Take(10))}. Mirá los ids con docs_ver.");
        // Distinct keeps repeated ids from being changed or counted twice. The order of first
        // appearance is kept.
        return (ids.Distinct().Select(id => porId[id]).ToList(), null);
    }

    /// <summary>La frase de lo que se va a hacer («¿podés confirmarme que querés …?»), o null si el
    /// estado no lleva confirmación.</summary>
    private static string? Accion(string estado, List<DocsEntradaResumenDTO> lote, DateTime? programada)
    {
        // One entry shows its title. For six entries it shows four titles followed by "y 2 más".
        var cual = lote.Count == 1 ? $"«{lote[0].Titulo}»" : $"{lote.Count} entradas ({string.Join(", ", lote.Take(4).Select(e => $"«{e.Titulo}»"))}{(lote.Count > 4 ? $" y {lote.Count - 4} más" : "")})";
        return estado switch
        {
            "publicada" => $"publicar {cual} en la ayuda pública: se ve ya en /docs de todas las instalaciones de ingreso interno",
            "programada" => $"programar {cual} para que se publique sola el {programada:dd/MM/yyyy HH:mm}",
            "archivada" => $"archivar {cual}: deja de verse en /docs",
            "eliminada" => $"borrar {cual} (queda una copia en el historial del servidor)",
            _ => null,
        };
    }

    /// <summary>La clave de la confirmación. Un pedido nuevo
    /// — otras entradas, otro estado — da una clave nueva y vuelve a preguntar.</summary>
    private static string Clave(JsonElement arguments, string estado)
    {
        // The fingerprint uses the raw, untrimmed arguments. Ids are sorted ordinally, so
        // ["b","a"] and ["a","b"] give the same key, while changing any filter or the date gives a
        // new one.
        var huella = string.Join("|", [
            DocsSelrovik.Bool(arguments, "todas") == true ? "todas" : "",
            string.Join(",", (DocsSelrovik.Lista(arguments, "ids") ?? []).Order(StringComparer.Ordinal)),
            ToolArguments.GetString(arguments, "id") ?? "",
            ToolArguments.GetString(arguments, "de_estado") ?? "",
            ToolArguments.GetString(arguments, "tipo") ?? "",
            ToolArguments.GetString(arguments, "modulo") ?? "",
            ToolArguments.GetString(arguments, "buscar") ?? "",
            ToolArguments.GetString(arguments, "programada") ?? "",
        ]);
        // Keeps the first 12 hex characters of the SHA-256 in lowercase, giving keys shaped like
        // docs_estado:publicada:<12 hex>.
        var firma = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(huella))).Substring(0, 12).ToLowerInvariant();
        return $"{ToolName}:{estado}:{firma}";
    }

    /// <summary>Confirmación afirmada en el mensaje del usuario: «subí», «sí, subí», «confirmá», «dale»,
    /// «publicá», «sí»… sobre pedido reciente de publicar/programar/archivar/borrar.</summary>
    private static bool PideEnElMensaje(string? mensaje)
    {
        // A null, empty or blank message never counts as a confirmation.
        if (string.IsNullOrWhiteSpace(mensaje)) return false;
        var texto = mensaje.Trim();
        // Only the first word is normalized; the text is split at the first space. For "Subí,
        // dale" the token "Subí," becomes "subi".
        var primera = DocsTexto.SinAcentos(texto.Split(' ', 2)[0]).ToLowerInvariant().Trim('¡', '!', ',', '.');
        if (Subir.Contains(primera))
            texto = "publicá" + (texto.Contains(' ') ? texto[texto.IndexOf(' ')..] : string.Empty);
        return ConfirmacionHumana.EsUnSi(texto);
    }
}
