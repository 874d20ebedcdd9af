/*
 * Wraps each capability the agent offers the model with one fixed path through ExecuteAsync. It
 * checks the line's policy, can run calls one at a time through the turn's semaphore, and runs the
 * subclass's EjecutarAsync. It then strips portal blocks from the result, appends any policy
 * reason and records the outcome on the turn. Failures other than cancellation become a generic
 * error the model relays to the contact, and Esquema builds the input schema subclasses use.
 */
using SabioAPI.Services;
using SabioAPI.Services.WhatsApp;
using RalbeTia.Sdk.Tools;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>Una capacidad que el agente le ofrece a la IA. La descripción que se le presenta
/// al modelo es la de esa herramienta: ahí está su contrato.</summary>
public abstract class WiaHerramienta : IWiaHerramienta, IAgentTool
{
    public abstract string Clave { get; }
    public abstract ToolDescriptor Descriptor { get; }

    protected WiaHerramienta(WiaTurno turno) => Turno = turno;

    protected WiaTurno Turno { get; }

    protected const string SoloClientes =
        "No reconocí a este contacto como cliente (su teléfono no está en ninguna cuenta). Esto es sólo para clientes: decile que para eso tiene que escribir desde el teléfono que tiene cargado en su cuenta o comunicarse con la empresa.";

    protected abstract Task<(ToolResult, string?)> EjecutarAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken ct);

    /// <summary>Si las llamadas a esta herramienta dentro de un turno van de a una por vez.</summary>
    protected virtual bool EnSerie => false;

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Missing arguments are recorded as an empty request; otherwise a summary, with a limit of
        // 200 passed to Summarize, is kept for the turn's record.
        var pedido = arguments.ValueKind == JsonValueKind.Undefined
            ? ""
            : ToolArguments.Summarize(arguments, 200);

        // A tool switched off by policy returns before the semaphore is touched, so it never waits
        // on it or releases it.
        if (!Turno.Politica.Prendida(Clave))
        {
            const string aviso = "Esta herramienta está apagada en esta línea: no la uses. Si te lo piden, decí que eso no lo podés hacer por acá.";
            Turno.Anotar(Descriptor.Name, pedido, aviso, true, "Apagada en la política de la línea");
            return ToolResult.Error(aviso);
        }

        // Wait and Release are both gated on EnSerie, so it must answer the same way within one
        // call or the semaphore count drifts.
        if (EnSerie)
            await Turno.EnSerie.WaitAsync(cancellationToken);

        try
        {
            var (resultado, motivo) = await EjecutarAsync(arguments, context, cancellationToken);

            var visto = WiaTexto.SinBloquesDelPortal(resultado.ModelContent);
            // The reason is added only on success, telling the model why the policy shaped the
            // answer.
            if (motivo is not null && !resultado.IsError)
                visto += "\n\nPolítica de la línea: " + motivo;

            Turno.Anotar(Descriptor.Name, pedido, visto, resultado.IsError, motivo);
            // Facts pass through unchanged; only the text is replaced by the cleaned version.
            return resultado.IsError ? ToolResult.Error(visto, resultado.Facts) : ToolResult.Ok(visto, resultado.Facts);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Warning(ex, "WhatsApp IA: falló la herramienta {Tool} ({Alias})", Descriptor.Name, Turno.Alias);
            const string aviso = "La consulta falló en el sistema. Decile al contacto que no lo pudiste consultar ahora y que pruebe en un rato.";
            Turno.Anotar(Descriptor.Name, pedido, aviso, true, null);
            return ToolResult.Error(aviso);
        }
        finally
        {
            if (EnSerie)
                Turno.EnSerie.Release();
        }
    }

    /// <summary>El esquema JSON de entrada de una herramienta: sus propiedades y cuáles son obligatorias.</summary>
    protected static JsonObject Esquema(JsonObject propiedades, params string[] requeridos)
    {
        var esquema = new JsonObject { ["type"] = "object", ["properties"] = propiedades };
        // With no required names the "required" key is left out, not written as an empty array;
        // Esquema(props, "codigo") gives required ["codigo"].
        if (requeridos.Length > 0)
            esquema["required"] = new JsonArray(requeridos.Select(r => (JsonNode)r).ToArray());
        return esquema;
    }
}
