/*
 * Builds a read-only snapshot of the use cases for the caller's data alias and renders it as a
 * text report. One service call returns the counts, the forms with the most screens, the menu
 * branches and the warnings. The report prints totals first, then each list only when it has
 * entries, with menu branches capped at twenty. The tool takes no arguments. It returns the text
 * together with a few of the counts as metadata.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El panorama de los casos de uso de la base: cuántos hay, cuáles son pantallas y cuáles
/// permisos, cuántos tienen parámetros, las ramas del menú y los formularios con más
/// pantallas, más lo que está roto. La radiografía mira UNO por su código; esta tool mira el
/// conjunto. Solo lectura.
/// </summary>
public sealed class InventarioCasosUsoTool : IAgentTool
{
    public const string ToolName = "inventario_casos_uso";

    private readonly IConfiguracionIAService _configuracion;

    public InventarioCasosUsoTool(IConfiguracionIAService configuracion)
    {
        _configuracion = configuracion;

        // The descriptor is built once per instance. The schema declares an empty properties
        // object, so the tool accepts no parameters, and ExecuteAsync never reads its arguments.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Foto de toda la base: cuántos casos de uso hay, cuántos son pantallas y cuántos\r\n" +
                "permisos, las ramas del menú con su código exacto y lo que está roto (pantallas\r\n" +
                "colgadas de una rama que no existe, sin formulario, bloqueadas).\r\n\r\n" +
                "Usala para diagnosticar \"no me aparece nada\" o para elegir una rama del menú. Para\r\n" +
                "configurar, copiar o renombrar una pantalla puntual NO hace falta: llamá directo\r\n" +
                "radiografia_caso_uso de ese código. Para \"¿existe algo para…?\", buscar_configuracion.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject()
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.configuracion",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 10000, TimeoutSeconds: 60)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Revisando los casos de uso de la base";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Every figure and list in the report comes from this single DTO. The DTO is fetched for
        // the principal's AliasDatos, and the header line below prints that same alias.
        QuataTia.DTOs.RalbeTia.CasoUsoInventarioDTO inventario =
            await _configuracion.InventarioAsync(context.Principal.AliasDatos, cancellationToken).ConfigureAwait(false);

        var sb = new StringBuilder();

        sb.Append("## Casos de uso en ").Append(context.Principal.AliasDatos).Append('\n');
        // Total is printed beside Pantallas and Permisos exactly as the service returns them;
        // nothing here checks that the two add up to the total.
        sb.Append('\n').Append("Total: ").Append(inventario.Total).Append(" fila(s) — ")
          .Append(inventario.Pantallas).Append(" pantalla(s) del menú y ")
          .Append(inventario.Permisos).Append(" permiso(s) de acción.\n");
        sb.Append(inventario.ConParame).Append(" tienen PARAME cargado. Ramas del menú: ")
          .Append(inventario.Ramas).Append(".\n");

        // The forms section, including the note about frmABMobj, is written only when the service
        // returned at least one form. The note is appended whichever form actually heads the list.
        if (inventario.Formularios.Count > 0)
        {
            sb.Append('\n').Append("Formularios con más pantallas:\n");
            foreach (QuataTia.DTOs.RalbeTia.CasoUsoFormularioDTO f in inventario.Formularios)
            {
                sb.Append("- ").Append(f.Formul).Append(": ").Append(f.Pantallas).Append('\n');
            }

            sb.Append("Si `frmABMobj` encabeza la lista es lo normal: es el ABM genérico que se ")
              .Append("convierte en cualquier pantalla de mantenimiento según su PARAME.\n");
        }

        if (inventario.RamasDelMenu.Count > 0)
        {
            sb.Append('\n').Append("Ramas del menú (el código va tal cual: la base distingue mayúsculas):\n");
            // At most twenty branches are printed. With 27 branches, for example, twenty lines are
            // written and the check below adds "… y 7 más". Codes are printed untouched because
            // the header warns that the base is case-sensitive.
            foreach (QuataTia.DTOs.RalbeTia.CasoUsoRamaDTO r in inventario.RamasDelMenu.Take(20))
            {
                sb.Append("- ").Append(r.Codigo).Append(" — ").Append(r.Etiqueta)
                  .Append(" (").Append(r.Nodos).Append(" pantalla(s))\n");
            }

            if (inventario.RamasDelMenu.Count > 20)
            {
                sb.Append("- … y ").Append(inventario.RamasDelMenu.Count - 20).Append(" más\n");
            }
        }

        // When there are no warnings, an explicit all-clear line is written instead, so the report
        // always ends with one of the two.
        if (inventario.Avisos.Count > 0)
        {
            sb.Append('\n').Append("Lo que está mal:\n");
            foreach (string aviso in inventario.Avisos)
            {
                sb.Append("- ").Append(aviso).Append('\n');
            }
        }
        else
        {
            sb.Append("\nSin problemas de consistencia detectados.\n");
        }

        // The metadata repeats the headline counts. Warnings are reported as a count, not as their
        // text.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object>
        {
            ["total"] = inventario.Total,
            ["pantallas"] = inventario.Pantallas,
            ["permisos"] = inventario.Permisos,
            ["avisos"] = inventario.Avisos.Count
        });
    }
}
