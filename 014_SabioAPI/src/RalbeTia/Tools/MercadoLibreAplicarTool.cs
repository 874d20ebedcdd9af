/*
 * Carries out, on a later turn, the Mercado Libre operations stored earlier as a preview.
 * ExecuteAsync checks permission first, then finds the preview in the shared
 * MercadoLibreAgente.Previas store, and rejects it if it is missing, expired or from the current
 * turn. It then asks for human confirmation and removes the preview so it runs at most once.
 * Finally it applies each stored operation in order and builds a Markdown report with one line per
 * operation.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.MercadoLibre;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Hace lo que mostró <see cref="MercadoLibreTool"/> con <c>previa</c>, nada más.</summary>
public sealed class MercadoLibreAplicarTool : IAgentTool
{
    public const string ToolName = "mercadolibre_aplicar";

    private readonly IHttpContextAccessor http;
    private readonly ISistemaConfigService sistema;
    private readonly ISabioDbContextFactory dbFactory;
    private readonly IEleccionPendiente elecciones;

    public MercadoLibreAplicarTool(
        IHttpContextAccessor http,
        ISistemaConfigService sistema,
        ISabioDbContextFactory dbFactory,
        IEleccionPendiente elecciones)
    {
        this.http = http;
        this.sistema = sistema;
        this.dbFactory = dbFactory;
        this.elecciones = elecciones;
    }

    /// <summary>
    /// The empty properties object means the tool takes no arguments, since everything it applies
    /// comes from the stored preview.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Hace en Mercado Libre lo que mostraste con `mercadolibre` `previa`, cuando el usuario dijo " +
            "que sí en este mensaje.\r\n" +
            "Nunca en el mismo mensaje en que lo mostraste. Sin argumentos: graba exactamente lo previsualizado.",
        ParametersSchema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject()
        },
        Category = ToolCategory.Write,
        RequiredCapability = "agent.usar",
        Grupo = GruposDeTools.MercadoLibre,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(8000, 300)
    };

    public string DescribeCall(System.Text.Json.JsonElement arguments) => "Haciéndolo en Mercado Libre";

    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        ToolResult? sinPermiso = await MercadoLibreAgente.SinPermisoAsync(http, sistema, dbFactory, context);
        if (sinPermiso is not null)
        {
            return sinPermiso;
        }

        // The preview is looked up under a key derived from the execution context.
        string clave = MercadoLibreAgente.Clave(context);

        // A preview older than Vigencia is treated as missing, but it is not removed here.
        if (!MercadoLibreAgente.Previas.TryGetValue(clave, out MercadoLibreAgente.Previa? previa)
            || DateTime.UtcNow - previa.Cuando > MercadoLibreAgente.Vigencia)
        {
            return ToolResult.Error(
                "No hay una vista previa de Mercado Libre para aplicar. Primero `mercadolibre` con `previa`.");
        }

        // Aplicar en el mismo mensaje en que se mostró la previa es un sí inventado: el usuario todavía
        // no ha contestado.
        if (previa.TurnId == CorreccionDelTurno.TurnoParaAplicar(context))
        {
            return ToolResult.Error("No apliqué: la vista previa la mostraste en este mismo mensaje. Esperá el sí del usuario.");
        }

        var detalles = previa.Operaciones.Select(o => o.Etiqueta).ToList();
        // Without a user message, confirmation goes through the pending-choice store under a key
        // that includes the preview's Huella, so a different preview needs its own confirmation.
        // With a message, the confirmation must be in that message. A non-null result means no
        // confirmation yet and is returned unchanged.
        ToolResult? cancelado = context.MensajeUsuario is null
            ? ConfirmacionHumana.Exigir(
                elecciones, context, "mercadolibre_aplicar:" + previa.Huella, string.Join("; ", detalles))
            : ConfirmacionHumana.ExigirSiEnElMensaje(
                context, "lo de Mercado Libre", detalles);
        if (cancelado is not null)
        {
            return cancelado;
        }

        // Solo tras el sí del usuario: la previa se consume ahora.
        if (!MercadoLibreAgente.Previas.TryRemove(KeyValuePair.Create(clave, previa)))
        {
            // Removing by key and value succeeds only while the entry is still this exact preview,
            // so if two calls race, only one applies it and the other gets this error.
            return ToolResult.Error("No apliqué: esa vista previa ya se aplicó o se está aplicando.");
        }

        var sb = new StringBuilder("## Hecho en Mercado Libre\n\n");
        // Counts failed operations, and is used only to decide whether to add the closing note.
        int fallaron = 0;
        foreach (MercadoLibreAgente.Operacion op in previa.Operaciones)
        {
            try
            {
                // Operations are awaited one at a time in stored order. If the caller's token is
                // cancelled, the OperationCanceledException skips the catch filter and ends the
                // loop, while any other exception is recorded as a failure for that operation.
                string resultado = await op.Aplicar(cancellationToken);
                sb.Append("- ").Append(op.Etiqueta).Append(": ").Append(resultado).Append('\n');
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Un fallo no corta lo que sigue: lo que sí salió va por separado y el usuario ve
                // exactamente qué quedó hecho y qué no.
                fallaron++;
                // Una respuesta rechazada o que no llegó no es un bug del ERP: al usuario se le cuenta
                // con claridad y no va al error log.
                string razon = ex switch
                {
                    InvalidOperationException sinAutorizacion => sinAutorizacion.Message,
                    MercadoLibreApiException rechazo => "Mercado Libre no lo aceptó (" + rechazo.ParaElUsuario + ")",
                    HttpRequestException or TaskCanceledException => "Mercado Libre no contestó: probá de nuevo en un rato",
                    _ => "falló en el ERP y quedó registrado para soporte"
                };
                // Logging covers only exceptions outside the four kinds mapped in the switch
                // above. A TaskCanceledException raised while the token is not cancelled counts as
                // "no answer".
                if (ex is not (InvalidOperationException or MercadoLibreApiException
                    or HttpRequestException or TaskCanceledException))
                {
                    Comunes.MyLogger.logger.Error(
                        ex,
                        "Mercado Libre: Selrovik no pudo aplicar «{Operacion}» en {Alias}",
                        op.Etiqueta, context.Principal.Alias);
                }

                sb.Append("- ").Append(op.Etiqueta).Append(": **no se pudo** — ").Append(razon).Append('\n');
            }
        }

        if (fallaron > 0)
        {
            sb.Append("\nLo que no salió también queda en la Actividad de la app.");
        }

        // The result is Ok even when operations failed, because failures appear only in the text.
        // For example, with three operations where one throws, the report has two result lines,
        // one "no se pudo" line and the closing note.
        return ToolResult.Ok(sb.ToString());
    }
}
