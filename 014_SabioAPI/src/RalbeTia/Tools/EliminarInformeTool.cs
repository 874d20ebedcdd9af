/*
 * Deletes an export report and everything tied to it, only for a supervisor and only after the
 * user confirms. ExecuteAsync reads the report's schema first through IReportesIAService and
 * builds the confirmation text from it. It then calls ConfirmacionHumana.Exigir with
 * IEleccionPendiente, and any non-null result is returned unchanged, which stops that call.
 * EliminarAsync runs only when Exigir returns null, and its counts fill the success reply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Borra un informe de <c>EXPORTACIONES</c> con todo lo que cuelga de él: la cabecera con su SQL y su diseño, las
/// entradas, los archivos, las salidas, el acceso desde el menú y sus permisos. Sólo para un supervisor, y con la
/// confirmación del usuario antes de borrar.
/// </summary>
public sealed class EliminarInformeTool : IAgentTool
{
    public const string ToolName = "eliminar_informe";

    private readonly IReportesIAService _reportes;
    /// <summary>
    /// Holds pending user choices. It is passed to ConfirmacionHumana.Exigir, which decides whether
    /// this call must stop for confirmation.
    /// </summary>
    private readonly IEleccionPendiente _elecciones;

    public EliminarInformeTool(IReportesIAService reportes, IEleccionPendiente elecciones)
    {
        _reportes = reportes;
        _elecciones = elecciones;
        // Marked as a consequential action that needs the `agent.reportes` capability and company
        // scope. The description tells the model to call again with the same arguments after the
        // user clicks.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Elimina un informe (exportación) por su N cuando el usuario lo pide: la cabecera con su SQL y su\r\n" +
                "diseño, las entradas, los archivos, las salidas, el acceso en el menú y sus permisos. No se deshace.\r\n" +
                "La primera llamada no borra: devuelve cómo pedir la confirmación con `elegir`; con el clic del\r\n" +
                "usuario, volvé a llamarla igual. Si no sabés el N, buscalo con `buscar_informe_base`.\r\n" +
                "Sólo para un supervisor.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numero"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "NUMERO del informe en EXPORTACIONES.",
                    },
                },
                ["required"] = new JsonArray("numero"),
            },
            Category = ToolCategory.ConsequentialAction,
            RequiredCapability = "agent.reportes",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(3000, 45),
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
    {
        var n = ToolArguments.GetInt(arguments, "numero");
        // The pattern `is > 0` treats a missing number and a non-positive number alike, so both
        // get the generic label.
        return n is > 0 ? $"Eliminando el informe #{n}" : "Eliminando el informe";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The supervisor check comes before any read, so a non-supervisor learns nothing about the
        // report.
        if (!context.Principal.EsRoot)
            return ToolResult.Error("Eliminar un informe lo hace un supervisor. Decile al usuario que se lo pida a uno.");

        // A missing `numero` becomes 0 and is rejected together with negatives.
        var numero = ToolArguments.GetInt(arguments, "numero") ?? 0;
        if (numero <= 0) return ToolResult.Error("Falta `numero` del informe.");

        // The same alias is used for the read, the confirmation key and the delete, so all three
        // refer to the same company.
        var alias = context.Principal.AliasDatos;

        // Se lee antes de borrar: de acá sale lo que se le pregunta al usuario en la confirmación.
        var (detalle, candidatos) = await _reportes.LeerEsquemaAsync(alias, numero, cancellationToken).ConfigureAwait(false);
        if (detalle is null)
            return ToolResult.Error($"No hay un informe #{numero} en esta empresa.");

        // Menu entries are named only when some exist. With entries "Ventas" and "Stock" this
        // gives ", su acceso en el menú (Ventas, Stock)".
        var enMenu = candidatos.Count == 0
            ? ""
            : ", su acceso en el menú (" + string.Join(", ", candidatos.Select(n => n.LabelMenu)) + ")";
        // Sistema is compared with true, so both null and false leave the note out.
        var sistema = detalle.Sistema == true
            ? " Es un informe de los que trae el sistema."
            : "";

        // The company is named in the question only when the principal is working on another
        // company's data.
        var donde = context.Principal.ConsultaOtraEmpresa ? " en " + alias : "";
        // The key ties the confirmation to one report in one company. Alias "Demo" and number 42
        // give "eliminar_informe:demo:42", and lowercasing makes "DEMO" produce the same key.
        var bloqueo = ConfirmacionHumana.Exigir(_elecciones, context,
            $"{ToolName}:{alias.ToLowerInvariant()}:{numero}",
            $"eliminar{donde} el informe #{numero} «{detalle.Nombre}» entero: SQL, {detalle.Entradas.Count} " +
            $"entrada(s), salidas{enMenu} y sus permisos. No se deshace.{sistema}");
        if (bloqueo != null) return bloqueo;

        var r = await _reportes.EliminarAsync(alias, numero, cancellationToken).ConfigureAwait(false);
        // The service's error text is passed through after the report number.
        if (r.Error != null)
            return ToolResult.Error($"No se eliminó el informe #{numero}: {r.Error}");

        // Menu entries that could not be deleted because they have audit records are reported by
        // count as hidden and blocked.
        var oculto = r.Ocultos > 0
            ? $" {r.Ocultos} acceso(s) del menú tenían auditoría y la base no deja borrarlos: quedaron ocultos y bloqueados."
            : "";
        return ToolResult.Ok(
            $"Eliminado el informe #{numero} «{r.Nombre}»: {r.Entradas} entrada(s), {r.Archivos} archivo(s) con su SQL, " +
            $"{r.Salidas} salida(s), {r.CasosDeUso} acceso(s) del menú y {r.Permisos} permiso(s).{oculto}",
            new Dictionary<string, object?> { ["numero"] = numero, ["eliminado"] = true });
    }
}
