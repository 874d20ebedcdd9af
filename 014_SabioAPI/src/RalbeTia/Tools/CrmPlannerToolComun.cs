using System.Text;
using System.Text.Json;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lo que comparten las tools que escriben en el Planner: los extras que cualquiera de ellas
/// acepta (una prioridad, unas etiquetas, unos pasos, un comentario), la lectura de una lista del
/// modelo y la aplicación — cada una de estas cosas es una llamada del mismo service, por el
/// número de la ficha.
/// </summary>
internal static class CrmPlannerToolComun
{
    // Una lista larga sería que el modelo se ha perdido (o ha entendido mal el pedido): sólo se
    // toman los primeros pasos.
    private const int TopePasos = 20;

    /// <summary>
    /// Los extras de los argumentos: la prioridad, las etiquetas y el comentario que acompañen, y los
    /// pasos que el modelo puede añadir para no tener que ir y volver por tantas llamadas. En cada
    /// cosa, sólo si vino: la que no cambia se queda como está.
    /// </summary>
    public static (ExtrasPedidos Extras, string? Error) Extras(JsonElement arguments, CrmPlannerConfigDTO config)
    {
        ExtrasPedidos extras = new(Prioridad: null, Etiquetas: null, Pasos: [], Comentario: null);

        List<string>? etiquetas = null;
        // Only an array property counts as a labels request. An empty array yields an empty list,
        // which is not null and therefore removes every label from the task.
        if (arguments.TryGetProperty("etiquetas", out JsonElement eti) && eti.ValueKind == JsonValueKind.Array)
        {
            etiquetas = [];
            foreach (string nombre in Lista(arguments, "etiquetas"))
            {
                // A label matches by name or by id, ignoring case, accents and surrounding spaces;
                // the first unknown one stops the whole request and lists the valid names back to
                // the model.
                CrmPlannerEtiquetaDTO? existente = config.Etiquetas.FirstOrDefault(x => Igual(x.Nombre, nombre) || Igual(x.Id, nombre));
                if (existente is null)
                {
                    string catalogo = string.Join(", ", config.Etiquetas.Select(x => x.Nombre));
                    return (extras, $"No hay una etiqueta «{nombre}». Opciones: {catalogo}.");
                }

                // The same label named twice, or once by name and once by id, is stored only once.
                if (!etiquetas.Contains(existente.Id))
                    etiquetas.Add(existente.Id);
            }
        }

        int? prioridad = null;
        string? pedida = ToolArguments.GetString(arguments, "prioridad");
        if (!string.IsNullOrEmpty(pedida))
        {
            // The name is normalized first, so "Baja" and " báJA " both map to 4; any unlisted
            // value is an error rather than being ignored.
            prioridad = Normalizar(pedida) switch
            {
                "urgente" or "1" => 1,
                "importante" or "alta" or "2" => 2,
                "media" or "normal" or "3" => 3,
                "baja" or "4" => 4,
                _ => null
            };
            if (prioridad is null)
                return (extras, "La prioridad es urgente, importante, media o baja.");
        }

        string? comentario = ToolArguments.GetString(arguments, "comentario")?.Trim();
        // Steps beyond the first TopePasos (20) are dropped without any error. A comment that is
        // only spaces counts as absent.
        return (new ExtrasPedidos(prioridad, etiquetas, Lista(arguments, "pasos").Take(TopePasos).ToList(), string.IsNullOrEmpty(comentario) ? null : comentario), null);
    }

    /// <summary>
    /// Lo que el chat adjuntó y va también a la tarea, si el modelo lo pidió (o por defecto): todo
    /// menos las imágenes.
    /// </summary>
    public static List<AgentAttachment> Archivos(JsonElement arguments, ToolExecutionContext context, bool porDefecto) =>
        (ToolArguments.GetBool(arguments, "adjuntar_archivos") ?? porDefecto)
            ? context.Attachments.Where(x => x.Kind != AgentAttachmentKind.Image).ToList()
            : [];

    /// <summary>
    /// Aplica los extras a la tarea y adjunta lo que tocaba, y devuelve lo que se adjuntó y lo que no.
    /// </summary>
    public static async Task<string> AplicarAsync(ICrmPlannerService planner, string alias, int numero, ExtrasPedidos extras, List<AgentAttachment> archivos, CancellationToken ct)
    {
        // The comment goes first and the steps follow in the order they were requested.
        if (extras.Comentario is not null)
            await planner.ComentarAsync(alias, numero, extras.Comentario, ct);

        foreach (string paso in extras.Pasos)
            await planner.AgregarPasoAsync(alias, numero, paso, ct);

        if (extras.Etiquetas is not null || extras.Prioridad is not null)
        {
            // Labels and priority are written together in one call, so the one not requested is
            // read from the task first and sent back unchanged; skipping this read would clear it.
            CrmPlannerExtraDTO actual = await planner.ObtenerAsync(alias, numero, ct);
            await planner.MarcarAsync(alias, numero, new CrmPlannerMarcasDTO
            {
                Etiquetas = extras.Etiquetas ?? actual.Etiquetas,
                Prioridad = extras.Prioridad ?? actual.Prioridad
            }, ct);
        }

        // With nothing to attach, the summary adds no text at all, not even a leading space.
        if (archivos.Count == 0)
            return string.Empty;

        List<string> adjuntos = [];
        List<string> fallaron = [];
        foreach (AgentAttachment archivo in archivos)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(archivo.Base64Content);
                await planner.AdjuntarAsync(alias, numero, archivo.FileName, archivo.MimeType, bytes, ct, true);
                adjuntos.Add(archivo.FileName);
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException or UnauthorizedAccessException)
            {
                // A bad base64 body is reported by file name only; other failures carry their
                // message.
                fallaron.Add(ex is FormatException ? archivo.FileName : archivo.FileName + " (" + ex.Message + ")");
            }
        }

        // Each part starts with a space so it can be appended directly after a preceding sentence.
        return (adjuntos.Count > 0 ? " Quedó adjunto: " + string.Join(", ", adjuntos) + "." : string.Empty)
             + (fallaron.Count > 0 ? " No se pudo adjuntar: " + string.Join(", ", fallaron) + "." : string.Empty);
    }

    public static IEnumerable<string> Lista(JsonElement arguments, string nombre)
    {
        // A missing property or a non-array value yields nothing. Non-string items and blank
        // strings are skipped and the rest are trimmed.
        if (!arguments.TryGetProperty(nombre, out JsonElement el)) yield break;
        if (el.ValueKind != JsonValueKind.Array) yield break;
        foreach (JsonElement item in el.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String)
            {
                string? t = item.GetString()?.Trim();
                if (!string.IsNullOrEmpty(t)) yield return t;
            }
    }

    /// <summary>Si el texto contiene lo buscado, sin acentos ni mayúsculas.</summary>
    public static bool Contiene(string texto, string buscado) => Normalizar(texto).Contains(Normalizar(buscado), StringComparison.Ordinal);

    private static bool Igual(string a, string b) => Normalizar(a) == Normalizar(b);

    private static string Normalizar(string texto)
    {
        // FormD splits each accented letter into base plus mark, and the marks are dropped next,
        // so "Crédito" becomes "credito".
        string descompuesto = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        StringBuilder sb = new(descompuesto.Length);
        foreach (char c in descompuesto)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>Una descripción corta del texto, para el resumen: el pedido entero no cabe en una línea.</summary>
    public static string Corto(string texto) => texto.Length <= 100 ? texto : texto[..100] + "…";

    /// <summary>
    /// Lo que un pedido mandó además de mover la tarea: el comentario, los pasos en el orden en que
    /// se pidieron, y la prioridad y las etiquetas, que se marcan a la vez.
    /// </summary>
    internal sealed record ExtrasPedidos(int? Prioridad, List<string>? Etiquetas, List<string> Pasos, string? Comentario)
    {
        public IEnumerable<string> Descripcion(CrmPlannerConfigDTO config)
        {
            if (!string.IsNullOrEmpty(Comentario))
                yield return "comentar «" + Corto(Comentario) + "»";
            if (Pasos.Count > 0)
                yield return $"sumar {Pasos.Count} paso(s): {string.Join("; ", Pasos.Select(Corto))}";
            if (Etiquetas is not null)
                yield return Etiquetas.Count == 0
                    ? "sacarle las etiquetas"
                    : "etiquetas " + string.Join(", ", Etiquetas.Select(id => config.Etiquetas.First(x => x.Id == id).Nombre));
            if (Prioridad is int prioridad)
                yield return "prioridad " + CrmPlanner.NombrePrioridad(prioridad);
        }
    }
}
