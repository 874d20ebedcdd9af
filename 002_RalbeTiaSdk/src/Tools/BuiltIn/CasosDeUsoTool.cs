using System.Text;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.UseCases;

namespace RalbeTia.Sdk.Tools.BuiltIn;

/// <summary>
/// Mapa operativo de lo que el usuario puede hacer en el ERP: las pantallas (formularios) y los
/// permisos de acción, ya filtrado por los permisos concedidos a SU cuenta — incluidos los de
/// su grupo.
///
/// Responde "¿dónde veo/hago X?". Es la tool que el agente debe usar antes de describir una
/// pantalla o concluir que algo no se puede: la verdad está en la base de este cliente, no en
/// lo que el modelo recuerda del ERP. Si `buscar` no encuentra nada, el agente no tiene esa
/// pantalla DISPONIBLE en este cliente — y entonces no debe improvisar cómo se usa.
/// </summary>
public sealed class CasosDeUsoTool : IAgentTool
{
    public const string ToolName = "casos_de_uso";

    /// <summary>
    /// Tope de filas a DEVOLVER AL MODELO. Un catálogo de cientos de filas nunca entra entero en
    /// el contexto: lo que no entra no se usa, y lo que no se usa no sirve.
    /// </summary>
    private const int MaxFilas = 60;

    private readonly IUseCaseCatalog _catalogo;

    private const int MaxPorCarpeta = 8;

    public CasosDeUsoTool(IUseCaseCatalog catalogo)
    {
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Las pantallas y los permisos que ESTE usuario tiene concedidos, con su código, su
                nombre de menú y el formulario que las implementa.

                Es la primera tool a usar cuando el pedido involucra "dónde veo esto", "por qué no me
                aparece" o un dato que alguna pantalla ya muestra. Dos motivos:

                1. Si el dato está en una pantalla que el usuario tiene, la respuesta es llevarlo ahí,
                   no rearmar el cálculo. Y el formulario te dice por dónde buscar cómo lo hace.
                2. Si no está en esta lista y quien habla NO es root, no la tiene habilitada: no le
                   describas cómo se usa. Si es root, un miss del menú no es falta de permiso: la
                   acción puede vivir adentro de otra pantalla y hay que buscarla en el código.

                El resultado ya está filtrado por los permisos del usuario, incluidos los de su grupo.
                El root recibe todo lo que el producto tiene cargado como caso de uso, también lo
                oculto en el menú (marcado como oculto).
                `buscar` toma cada palabra por separado y mira código, nombre, descripción, formulario
                (frmBalanza) y carpeta del menú (Tesorería). Si no encuentra, probá con menos palabras
                o con un sinónimo antes de concluir.
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["buscar"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] =
                            "Texto a buscar en código, nombre, descripción o carpeta del menú " +
                            "(Tesorería, CONSCOMVEN). Vacío = catálogo del usuario.",
                    },
                    ["motivo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Qué estás buscando. Queda en la traza de auditoría.",
                    },
                },
            },
            Category = ToolCategory.Lectura,
            RequiredCapability = "agent.usar",
            Limits = new ToolLimits(16000, 20),
        };

        _catalogo = catalogo;
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(System.Text.Json.JsonElement arguments) =>
        ToolArguments.GetString(arguments, "motivo") ?? string.Empty;

    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Whitespace-only input trims to empty, so it is treated the same as no search: the full
        // catalog for the user.
        var buscar = ToolArguments.GetString(arguments, "buscar")?.Trim();

        var entradas = await _catalogo
            .ListGrantedAsync(context.Principal, buscar, cancellationToken)
            .ConfigureAwait(false);

        var datosBloque = new Dictionary<string, object?>
        {
            ["buscar"] = buscar,
            ["encontrados"] = entradas.Count,
            ["alcance"] = context.Principal.Alcance.Kind.ToString(),
        };

        // With no search the reply explains that nothing is granted; with a search it names the
        // term and suggests retrying, so the two messages must stay tied to IsNullOrEmpty(buscar)
        // below.
        if (entradas.Count == 0)
        {
            // La explicación depende de QUIÉN pregunta. Al root nunca se le dice "tu cuenta no
            // tiene esto": su catálogo está cargado entero, así que si no aparece hay que buscar
            // la acción en el código, no declarar que no existe. Y a un usuario común no se le
            // ofrece nada que no pueda abrir.
            var esRoot = context.Principal.EsRoot;

            var motivo = esRoot
                ? "El root no tiene filas de caso de uso que coincidan. No es un límite de permiso: " +
                    "buscá la acción en el código del producto, puede vivir adentro de otra pantalla."
                : "Este usuario no tiene ningún caso de uso concedido. No le describas pantallas que " +
                    "no puede abrir: esa es la respuesta.";

            var siguiente = esRoot
                ? $"Ninguna fila de caso de uso coincide con «{buscar}». El root igual puede hacerlo: " +
                    "buscá en el código antes de decir que no existe. No lo mandes a un ABM parecido."
                : $"Ninguna pantalla ni permiso de este usuario coincide con «{buscar}». No la tiene " +
                    "habilitada: no le expliques cómo se usa. Probá otro término de SU menú antes de cerrar.";

            // The data block is returned on both paths, so the trace records scope and a zero
            // count even on a miss.
            return ToolResult.Ok(string.IsNullOrEmpty(buscar) ? motivo : siguiente, datosBloque);
        }

        // MAPA COMPLETO SIN FILTRO: el modelo necesita VER el menú para saber qué puede ofrecer.
        if (string.IsNullOrEmpty(buscar) &&
            entradas.Count(e => e.EsPantalla) > MaxFilas)
        {
            // The map drops hidden screens and lists no permission codes, only their count.
            return ToolResult.Ok(Mapa(entradas), datosBloque);
        }

        return ToolResult.Ok(Render(entradas, buscar), datosBloque);
    }

    /// <summary>
    /// El menú completo, agrupado por carpeta. Guiar el camino evita ir a ciegas por una docena
    /// de búsquedas que todas devuelven lo mismo.
    /// </summary>
    private static string Mapa(IReadOnlyList<UseCaseEntry> entradas)
    {
        // Hidden screens are left out of the map, so the header count can be lower than the
        // screens the catalog returned.
        var pantallas = entradas.Where(e => e.EsPantalla && !e.Oculta).ToList();

        var sb = new StringBuilder();
        sb.Append(pantallas.Count).Append(" pantallas en el menú de este usuario (")
            .Append(entradas.Count(e => !e.EsPantalla)).Append(" permisos de acción aparte), por carpeta:\n\n");

        // Blank folders share one "Sin carpeta" group; trimming keeps "Tesorería" and "Tesorería "
        // from splitting. Largest folders come first.
        foreach (var g in pantallas
                     .GroupBy(e => string.IsNullOrWhiteSpace(e.Carpeta) ? "Sin carpeta" : e.Carpeta.Trim())
                     .OrderByDescending(g => g.Count()))
        {
            // Labels are deduplicated ignoring case, so a folder's count in parentheses (entries)
            // can exceed the names shown; the overflow count is measured on names, not entries.
            var nombres = g.Select(e => e.Label.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

            sb.Append("- **").Append(g.Key).Append("** (").Append(g.Count()).Append("): ")
                .Append(string.Join(", ", nombres.Take(MaxPorCarpeta)));

            // Example: 11 distinct names with a cap of 8 prints eight and " y 3 más".
            if (nombres.Count > MaxPorCarpeta)
            {
                sb.Append(" y ").Append(nombres.Count - MaxPorCarpeta).Append(" más");
            }

            sb.Append('\n');
        }

        sb.Append("\nEsto es el mapa del menú, completo. Para el detalle de una carpeta o una pantalla, ")
            .Append("`buscar` con su nombre; no hace falta leer el código para contestar qué pantallas hay.\n");

        return sb.ToString();
    }

    /// <summary>Lista pantallas y permisos por separado; las pantallas llevan su formulario, que le da al modelo el camino hacia el código.</summary>
    private static string Render(IReadOnlyList<UseCaseEntry> entradas, string? buscar)
    {
        var pantallas = entradas.Where(e => e.EsPantalla).ToList();
        var permisos = entradas.Where(e => !e.EsPantalla).ToList();

        var sb = new StringBuilder();
        sb.Append(entradas.Count).Append(" caso(s) de uso concedidos a este usuario");

        if (!string.IsNullOrEmpty(buscar))
        {
            sb.Append(" que coinciden con «").Append(buscar).Append('»');
        }

        sb.Append(".\n\n");

        Bloque(sb, "Pantallas que puede abrir", pantallas, conFormulario: true);
        Bloque(sb, "Permisos de acción que tiene", permisos, conFormulario: false);

        // Each block is capped on its own at MaxFilas, so up to 120 rows can be output; the notice
        // appears if either block was cut.
        if (pantallas.Count > MaxFilas || permisos.Count > MaxFilas)
        {
            sb.Append("\n[Listado recortado. Acotá con 'buscar'.]\n");
        }

        return sb.ToString();
    }

    private static void Bloque(StringBuilder output, string titulo, List<UseCaseEntry> items, bool conFormulario)
    {
        // An empty block prints no heading, so a search that matches only permissions shows no
        // screens section.
        if (items.Count == 0)
        {
            return;
        }

        output.Append("## ").Append(titulo).Append('\n');

        foreach (var e in items.Take(MaxFilas))
        {
            output.Append("- ").Append(e.Codigo).Append(" — ").Append(e.Label);

            if (!string.IsNullOrWhiteSpace(e.Carpeta))
            {
                output.Append(" (").Append(e.Carpeta).Append(')');
            }

            // The form is printed only for screens; for permission entries it is not shown even
            // when present.
            if (conFormulario && !string.IsNullOrWhiteSpace(e.Formul))
            {
                output.Append(" [pantalla: ").Append(e.Formul).Append(']');
            }

            if (e.Oculta)
            {
                output.Append(" (oculta en el menú)");
            }

            // The description is skipped when it repeats the label ignoring case, saving context
            // on catalogs whose description copies the name.
            if (!string.IsNullOrWhiteSpace(e.Descripcion) &&
                !string.Equals(e.Descripcion, e.Label, StringComparison.OrdinalIgnoreCase))
            {
                output.Append(" — ").Append(e.Descripcion);
            }

            output.Append('\n');
        }

        output.Append('\n');
    }
}
