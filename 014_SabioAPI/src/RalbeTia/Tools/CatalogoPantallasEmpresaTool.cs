using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El menú DE LA EMPRESA: pantallas, cada una con el acceso de sus acciones,
/// cuando aún no ha llegado al menú de un usuario concreto.
///
/// Es lo que responde «¿hay información de inflación?» en UNA vuelta:
/// - sin buscar: las carpetas de primer nivel, y nada más;
/// - con buscar: las pantallas que contengan el término, con su código entre
///   corchetes y, cuando es una acción de OTRA pantalla, con esa pantalla a la
///   vista («acción de Tesorería: Consulta de Flujos de Caja»).
///
/// No toman casos_de_uso: eso es el menú de QUIEN está logueado, no el que la
/// tool pretende describir. Y tampoco recorren X* a mano con SQL: el
/// que adivina el JOIN lo inventa (la herencia viene en X_PantallaU) o se
/// carga la base (UsuarioAcceso_SelectByUserId es una CTE recursiva sin tope).
///
/// Una sola ida basta para que el paso siguiente lea la lista: el código se lo
/// pasa a otorgar_pantallas. Solo lectura.
/// </summary>
public sealed class CatalogoPantallasEmpresaTool : IAgentTool
{
    public const string ToolName = "catalogo_pantallas_empresa";

    private readonly IUsuariosIAService _usuarios;

    public CatalogoPantallasEmpresaTool(IUsuariosIAService usuarios)
    {
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Lista pantallas del menú de ESTA empresa (USECASE + carpetas).\n" +
                "No uses casos_de_uso ni SQL: eso es el menú de quien está\n" +
                "logueado, o un JOIN inventado. Sin buscar: carpetas de primer\n" +
                "nivel. Con buscar (Tesorería, inflación): las pantallas, con\n" +
                "su código [ENTRE CORCHETES] y «acción de X» si es una acción\n" +
                "de otra. Para dar una pantalla sola, pasá su código a\n" +
                "otorgar_pantallas. Solo lectura.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["buscar"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Carpeta o nombre. Vacío = carpetas de primer nivel.",
                    },
                },
            },
            Category = ToolCategory.Guarded,
            RequiredCapability = RalbeTiaCapabilityCodes.Usuarios,
            // Solo manda la empresa del token: X_PantallaU es compartida.
            RequiereAlcanceEmpresa = true,
            // Cota: el catálogo entero no cabe en contexto ajeno.
            Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 20),
        };

        _usuarios = usuarios;
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Revisando el menú de esta empresa";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The company comes from the caller's principal (AliasDatos), never from the arguments, so
        // the model cannot ask about another company's menu.
        var r = await _usuarios.CatalogoPantallasAsync(
            context.Principal.AliasDatos, UsuarioToolJson.Texto(arguments, "buscar"), cancellationToken).ConfigureAwait(false);

        var sb = new StringBuilder();
        // The service message always goes first, even when both lists are empty, so an empty
        // search still yields a readable answer.
        sb.Append(r.Mensaje).Append('\n');

        foreach (string carpeta in r.Carpetas) sb.Append("- ").Append(carpeta).Append('\n');

        // Only the first 50 screens are written out; the count of the rest is appended below so
        // the reader knows the list was cut, on top of the 8000-character output limit.
        foreach (var p in r.Pantallas.Take(50)) UsuarioToolJson.AgregarPantalla(sb, p);

        // With 73 screens, 50 are listed and the tail reads "… 23 más."; at exactly 50 no tail is
        // written.
        if (r.Pantallas.Count > 50) sb.Append("… ").Append(r.Pantallas.Count - 50).Append(" más.\n");

        // The metadata counts are the full totals from the service, not the number shown after
        // truncation.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object>
        {
            ["pantallas"] = r.Pantallas.Count,
            ["carpetas"] = r.Carpetas.Count,
        });
    }
}
