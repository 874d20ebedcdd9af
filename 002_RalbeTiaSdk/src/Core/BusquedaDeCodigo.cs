using RalbeTia.Sdk.Codigo;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// No basta con tener las herramientas para leer el código: hay que garantizar que el turno las
/// use antes de decir que algo no existe. Pedírselo al prompt no alcanza — el agente puede tener
/// codigo_grep/codigo_archivos y aun así contestar que la acción no está habilitada, cuando vive
/// adentro de otra pantalla.
/// </summary>
public static class BusquedaDeCodigo
{
    /// <summary>
    /// Lo que se le dice al agente para que busque en el código antes de contestar.
    /// </summary>
    public const string Aviso =
        "Tu respuesta dice que algo no está o no se puede, y este turno no leyó el código. El menú "
        + "del usuario no es el inventario del producto: una acción puede vivir adentro de otra "
        + "pantalla y no ser una fila de USECASE. Buscá ahora en el código (codigo_grep o "
        + "codigo_archivos y abrí el archivo que coincida; si no las tenés, preguntale a "
        + "investigar_codigo) y recién ahí contestá. Si la primera búsqueda vuelve vacía, probá "
        + "otras palabras de la pantalla. No mandes a un ABM parecido ni digas que no existe sin "
        + "haber leído el fuente.";

    private const string WebLeerNombre = "web_leer";
    private const string LlamarSpecialistNombre = "llamar_specialist";

    /// <summary>
    /// Amonestable: el root pudo leer el código y no lo leyó (ni delegó ni investigó en la web), y
    /// aun así salió diciéndole al usuario que la acción no existe.
    /// </summary>
    public static bool Falta(
        string pregunta,
        string respuesta,
        IReadOnlyList<IAgentTool> toolset,
        IEnumerable<ModelMessage> mensajes,
        bool esRoot)
    {
        // Only a root agent that has a code-reading tool can be held to this rule; anyone else is
        // never flagged.
        if (!esRoot || !toolset.Any(EsDeCodigo))
        {
            return false; // sólo se le exige al root que puede leer el código
        }

        // Tool names come from the whole message history passed in, so any earlier call there
        // counts as having searched.
        var llamadas = mensajes.SelectMany(m => m.Blocks).OfType<ModelContentBlock.ToolUse>().Select(t => t.Name).ToList();
        if (llamadas.Any(n => n.Equals(LlamarSpecialistNombre, StringComparison.OrdinalIgnoreCase)))
        {
            return false; // delegó: la búsqueda quedó en manos del especialista
        }

        if (InvestigoEnLaWeb(mensajes, llamadas))
        {
            return false;
        }

        // The name comparison ignores case and counts only calls to tools in this toolset that
        // read code.
        if (llamadas.Any(n => toolset.Any(t => EsDeCodigo(t) && t.Descriptor.Name.Equals(n, StringComparison.OrdinalIgnoreCase))))
        {
            return false;
        }

        // Both texts are lowercased and stripped of accents first, so the hint lists are written
        // without accents.
        return PreguntaDeProducto(Plano(pregunta)) && NiegaPantalla(Plano(respuesta));
    }

    /// <summary>
    /// Si el turno recurrió a la búsqueda web (web_leer o la del proveedor), ya buscó afuera.
    /// </summary>
    private static bool InvestigoEnLaWeb(IEnumerable<ModelMessage> mensajes, IReadOnlyList<string> llamadas)
    {
        // Provider-side web searches only appear as raw JSON items, so they are found by matching
        // the quoted type prefix.
        return llamadas.Any(n => n.Equals(WebLeerNombre, StringComparison.OrdinalIgnoreCase))
               || mensajes.SelectMany(m => m.Blocks).OfType<ModelContentBlock.ItemDelProveedor>().Any(
                   i => i.Json.Contains("\"web_search", StringComparison.Ordinal) || i.Json.Contains("\"web_fetch", StringComparison.Ordinal));
    }

    private static bool EsDeCodigo(IAgentTool tool) => HerramientasDeCodigo.LeeCodigo(tool);

    /// <summary>"Dónde / cómo hago / cómo se hace" es pregunta sobre el producto, no una charla.</summary>
    private static bool PreguntaDeProducto(string texto) =>
        Contiene(texto, "donde", "como hago", "como se hace", "como puedo", "hay algo para", "hay una opcion", "existe", "se puede");

    /// <summary>La respuesta niega que exista la pantalla o la acción.</summary>
    private static bool NiegaPantalla(string texto) =>
        Contiene(texto, "no tenes habilitad", "no esta habilitad", "no hay una opcion", "no hay una pantalla", "no hay pantalla", "no esta disponible", "no existe", "no se puede", "no encontre");

    /// <summary>
    /// Plain substring matching: "no existe" also matches inside longer phrases, and there is no
    /// word-boundary check.
    /// </summary>
    private static bool Contiene(string texto, params string[] pistas) => pistas.Any(texto.Contains);

    /// <summary>En minúsculas y sin acentos, para no depender de cómo viene escrito.</summary>
    internal static string Plano(string texto) => texto.ToLowerInvariant()
        .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u")
        .Replace("ü", "u").Replace("ñ", "n");
}
