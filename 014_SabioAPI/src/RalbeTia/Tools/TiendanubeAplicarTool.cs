/*
 * Applies, in Tiendanube and the ERP, the operations a previous preview stored in
 * TiendanubeAgente.Previas, and only after an explicit yes. ExecuteAsync checks permission, then
 * fetches the preview under the context key and refuses it if it is expired or was shown in the
 * current turn. It then requires human confirmation and claims the preview by removing it. Finally
 * it runs each operation in order, building a Markdown report with one line per operation. A
 * failed operation is reported and the rest still run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.Tiendanube;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Hace en la tienda (y en el ERP) lo que el agente previsualizó. Sólo tras un sí explícito.</summary>
public sealed class TiendanubeAplicarTool(
    IHttpContextAccessor http,
    ISistemaConfigService sistema,
    IEleccionPendiente elecciones) : IAgentTool
{
    public const string ToolName = "tiendanube_aplicar";

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Hace en la tienda (y en el ERP) lo que mostraste con `tiendanube` `previa`, cuando el usuario dijo que sí en este
            mensaje. Nunca en el mismo mensaje en que lo mostraste. Sin argumentos: graba exactamente lo previsualizado.
            """,
        ParametersSchema = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
        Category = ToolCategory.GestionCliente,
        RequiredCapability = "agent.usar",
        Grupo = GruposDeTools.Tiendanube,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 300),
    };

    public string DescribeCall(JsonElement arguments) => "Haciéndolo en la tienda";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A non-null result is a refusal and is returned unchanged.
        var tomar = await TiendanubeAgente.SinPermisoAsync(http, sistema, context);
        if (tomar is not null)
            return tomar;
        var clave = TiendanubeAgente.Clave(context);

        // A preview older than Vigencia is treated the same as having none.
        if (!TiendanubeAgente.Previas.TryGetValue(clave, out var previa) || DateTime.UtcNow - previa.Cuando > TiendanubeAgente.Vigencia)
            return ToolResult.Error("No hay una vista previa de la tienda para aplicar. Primero `tiendanube` con `previa`.");

        // The preview must come from an earlier turn than the one applying it, so the user has
        // seen it before saying yes.
        if (previa.TurnId == CorreccionDelTurno.TurnoParaAplicar(context))
            return ToolResult.Error("No apliqué: la vista previa la mostraste en este mismo mensaje. Esperá el sí del usuario.");

        var etiquetas = previa.Operaciones.Select(o => o.Etiqueta).ToList();
        // Without a user message, confirmation goes through a pending choice keyed by the
        // preview's Huella. Otherwise the current message must carry the yes. A non-null result
        // means it is not confirmed yet.
        var confirmado = context.MensajeUsuario is null
            ? ConfirmacionHumana.Exigir(elecciones, context, "tiendanube_aplicar:" + previa.Huella, string.Join("; ", etiquetas))
            : ConfirmacionHumana.ExigirSiEnElMensaje(context, "lo de la tienda", etiquetas);
        if (confirmado is not null)
            return confirmado;

        // The key is removed only if it still holds this same preview. A concurrent call or a
        // newer preview therefore cannot be applied twice. Removal happens before running, so
        // failures are not retried by calling again.
        if (!TiendanubeAgente.Previas.TryRemove(KeyValuePair.Create(clave, previa)))
            return ToolResult.Error("No apliqué: esa vista previa ya se aplicó o se está aplicando.");

        var sb = new System.Text.StringBuilder("## Hecho en la tienda\n\n");
        var fallaron = 0;
        foreach (var op in previa.Operaciones)
        {
            // Cancellation requested by the caller propagates; every other exception is reported
            // on the operation's line.
            try
            {
                sb.Append("- ").Append(op.Etiqueta).Append(": ");
                sb.Append(await op.Aplicar(cancellationToken)).Append('\n');
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                fallaron++;
                // InvalidOperationException shows its own message, TiendanubeApiException its
                // Explicacion, and HTTP errors or timeouts read as "no answer". Anything else is
                // an ERP failure and is the only kind logged.
                var motivo = ex is InvalidOperationException or TiendanubeApiException or HttpRequestException or TaskCanceledException
                    ? ex is InvalidOperationException ? ex.Message : ex is TiendanubeApiException t ? "Tiendanube no lo aceptó (" + t.Explicacion + ")" : "Tiendanube no contestó: probá de nuevo en un rato"
                    : "falló en el ERP y quedó registrado para soporte";
                if (ex is not (InvalidOperationException or TiendanubeApiException or HttpRequestException or TaskCanceledException))
                    MyLogger.logger.Error(ex, "Tiendanube: Selrovik no pudo aplicar «{Operacion}» en {Alias}", op.Etiqueta, context.Principal.Alias);
                sb.Append("- ").Append(op.Etiqueta).Append(": **no se pudo** — ").Append(motivo).Append('\n');
            }
        }
        if (fallaron > 0)
            sb.Append("\nLo que no salió quedó también en la Actividad de la app con qué hacer.");

        return ToolResult.Ok(sb.ToString());
    }
}
