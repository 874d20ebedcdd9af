using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using RalbeTia.Sdk.Tools;

using SabioAPI.Interfaces;
using SabioAPI.Services;

using QuataTia.DTOs.Consola;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Mirada de atrás para adelante: de un concepto a las tablas reales que lo guardan. La consola ya
/// expone el catálogo de cada empresa ordenado por nombre, y sobre él busca por fragmento — pero
/// buscar "PRECIO" da ARTPREC, ARTPRECH y ARTPRECM, y no dice nada sobre qué guarda cada una.
///
/// Lo que falta es el otro sentido: que pasarle el concepto ENTERO al catálogo funcione. Por eso acá
/// el texto se trocea, se descartan las palabras vacías y cada tabla suma puntos por cada palabra
/// del pedido que coincida con ella o con su descripción del modelo.
///
/// Solo busca. No trata de adivinar la tabla que corresponde (eso lo decide el modelo, que ya tiene
/// la descripción de cada una en la mano) ni ordena un plan de pasos.
/// </summary>
public sealed class BuscarTablasTool(
    ISqlCatalogService catalogo,
    IConfiguracionEmpresasService empresas) : IAgentTool
{
    public const string ToolName = "buscar_tablas";

    /// <summary>Tope de coincidencias devueltas: el catálogo de una empresa tiene docenas de ARTPREC*.</summary>
    private const int MaxResultados = 25;

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Busca en el catálogo real de la base (tablas, vistas y procedimientos) por fragmentos\r\n" +
            "del nombre y por la descripción del modelo de datos. Devuelve hasta 25 coincidencias,\r\n" +
            "las mejores primero. Es tool del especialista de la consola SQL: si tenés\r\n" +
            "`llamar_specialist` y `consola_sql` está en la lista, delegale el pedido entero.\r\n\r\n" +
            "Usala cuando no sabés en qué tabla está un concepto: nunca adivines el nombre de una\r\n" +
            "tabla. Las que ya nombra la SQL o el encargo no se buscan: van directo a\r\n" +
            "`describir_tabla`. Pasá dos o tres palabras sueltas (SALDO CTACTE, ARTICULO PRECIO,\r\n" +
            "CHEQUE), no frases. Si no aparece nada, probá sinónimos o la raíz (FACTUR, MOVCONT). No\r\n" +
            "sirve para ver columnas: para eso, `describir_tabla`.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["texto"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Palabras a buscar separadas por espacio (fragmentos de nombre o de descripción)."
                },
                ["tipo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("todos", "tablas", "vistas", "procedimientos"),
                    ["description"] = "Qué objetos mirar. Default todos."
                }
            },
            ["required"] = new JsonArray("texto")
        },
        Category = ToolCategory.Orchestrator,
        RequiredCapability = "agent.consola.sql",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 6_000, TimeoutSeconds: 30)
    };

    public string? DescribeCall(JsonElement arguments) =>
        "Buscando tablas: " + ToolArguments.GetString(arguments, "texto");

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        string? alcance = ConsolaSqlIaReglas.ValidarAcceso(context, empresas);
        if (alcance is not null) return ToolResult.Error(alcance);

        // Palabras distintas del pedido, sin las gramaticales y sin duplicados: cada una puntúa por
        // separado, y una tabla que coincide con dos palabras distintas sale arriba de la que
        // coincide con la misma dos veces.
        var terminos = EsquemaDescripciones.ParaBuscar(ToolArguments.GetString(arguments, "texto"))
            .Split(new[] { ' ', ',', ';', '.' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => t.Length >= 2)
            .Distinct()
            .ToList();
        // Reached when the text is missing, or holds only separators, one-letter words or words
        // that normalization drops.
        if (terminos.Count == 0)
            return ToolResult.Error("Falta `texto`: pasá al menos una palabra de dos letras.");

        // Any value outside the enum matches none of the three branches below, so the list stays
        // empty and the result reads as "Sin coincidencias".
        string tipo = (ToolArguments.GetString(arguments, "tipo") ?? "todos").Trim().ToLowerInvariant();

        SqlCatalogDTO catalogoEmpresa = await catalogo.ObtenerCatalogoAsync(
            context.Principal.AliasDatos, cancellationToken).ConfigureAwait(false);

        // Tres listas, una sola ordenación después: el tipo es parte del nombre que se muestra, no
        // un grupo que ordene. Intercalados por puntaje se lee de un tirón.
        var objetos = new List<SqlObjectDTO>();
        if (tipo is "todos" or "tablas") objetos.AddRange(catalogoEmpresa.Tables);
        if (tipo is "todos" or "vistas") objetos.AddRange(catalogoEmpresa.Views);
        if (tipo is "todos" or "procedimientos") objetos.AddRange(catalogoEmpresa.Procedures);

        // Puntaje calculado UNA vez: es el orden y lo que se imprime son la misma cuenta, no dos
        // que alguien pueda dejar de mantener de acuerdo.
        var coincidencias = objetos
            .Select(o =>
            {
                var doc = EsquemaDescripciones.De(o.Name);
                return (Objeto: o, Doc: doc, Score: Puntuar(o.Name, doc?.Descripcion, terminos));
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Objeto.Name.Length)
            .ThenBy(x => x.Objeto.Name, StringComparer.Ordinal)
            .ToList();

        if (coincidencias.Count == 0)
        {
            // No es error: "no está" es información útil y barata. El mensaje deja las salidas.
            return ToolResult.Ok(
                "Sin coincidencias para '" + string.Join(' ', terminos) +
                "'. Probá con la raíz o un sinónimo.",
                new Dictionary<string, object?> { ["coincidencias"] = 0 });
        }

        var salida = new StringBuilder();
        salida.Append(coincidencias.Count).Append(" coincidencias");
        // The header gives the true total even when only MaxResultados lines are listed. For
        // example, 40 matches reads "40 coincidencias (se muestran 25, …)".
        if (coincidencias.Count > MaxResultados)
            salida.Append(" (se muestran ").Append(MaxResultados).Append(", afiná la búsqueda)");
        salida.Append(":\n");

        foreach (var (objeto, doc, _) in coincidencias.Take(MaxResultados))
        {
            salida.Append("- ").Append(Etiqueta(objeto.Kind)).Append(' ').Append(objeto.Name);
            if (!string.IsNullOrWhiteSpace(doc?.Descripcion))
                salida.Append(" — ").Append(Corto(doc.Descripcion, 160));
            salida.Append('\n');
        }

        return ToolResult.Ok(salida.ToString(),
            new Dictionary<string, object?> { ["coincidencias"] = coincidencias.Count });
    }

    /// <summary>
    /// Acierto = el objeto existe y es justo lo que el modelo necesita. El nombre pesa más que la
    /// descripción.
    /// </summary>
    private static int Puntuar(string nombre, string? descripcion, List<string> terminos)
    {
        // Name comparison is ordinal on the upper-cased name, so the terms must already be upper
        // case for prefix and substring matches to hit.
        string n = nombre.ToUpperInvariant();
        string d = EsquemaDescripciones.ParaBuscar(descripcion);
        int score = 0;
        foreach (string t in terminos)
        {
            // Only the first matching tier counts per term: an exact name gives 100, a prefix 60,
            // a substring 40, and the description 15 only if the name has no hit. For example,
            // ARTPRECH against "ARTPREC" gets 60, not 60 plus 15.
            if (n == t) score += 100;                  // el pedido es el nombre de la tabla
            else if (n.StartsWith(t, StringComparison.Ordinal)) score += 60;  // la familia: ARTPRECH
            else if (n.Contains(t, StringComparison.Ordinal)) score += 40;    // la raíz a medio nombre
            else if (d.Length > 0 && d.Contains(t, StringComparison.Ordinal)) score += 15;
        }
        return score;
    }

    /// <summary>
    /// Any kind other than View or Procedure is labeled TABLA.
    /// </summary>
    private static string Etiqueta(SqlObjectKind kind) => kind switch
    {
        SqlObjectKind.View => "VISTA",
        SqlObjectKind.Procedure => "PROC",
        _ => "TABLA"
    };

    private static string Corto(string texto, int max) =>
        texto.Length <= max ? texto : texto[..max] + "…";
}
