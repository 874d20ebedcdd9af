using SabioAPI.Interfaces;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Aplica la previa de alta de usuarios del chat cuando el usuario la aprueba: delega la
/// grabación en el servicio, vuelve a emitir el borrador y devuelve el mensaje del servicio.
/// </summary>
public sealed class AplicarUsuariosTool : IAgentTool
{
    public const string ToolName = "aplicar_usuarios";

    private readonly IUsuariosIAService _usuarios;
    private readonly PlanIAComposer _renglones;

    // igual que el Aplicar de comprobantes: mira el borrador del chat antes de ofrecer el sí.
    public AplicarUsuariosTool(IUsuariosIAService usuarios, PlanIAComposer renglones)
    {
        _usuarios = usuarios;
        _renglones = renglones;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Graba el borrador de este chat. Única escritura del especialista.\r\n" +
            "Llamala SOLO cuando el usuario ya vio la tarjeta y dijo que sí\r\n" +
            "(ok, aplicá, grabá). Si acaba de retocar algo en este mismo\r\n" +
            "mensaje, el C# no graba: refresca la tarjeta y espera el\r\n" +
            "siguiente sí. Excepción: si un grabado de este turno ya\r\n" +
            "confirmado dejó errores, corregí lo que falló y volvé a llamarla\r\n" +
            "en el mismo turno (el resultado te dice cuántas veces).\r\n" +
            "El texto que devolvéis es la verdad: líneas OK/ERROR por\r\n" +
            "persona. Selrovik las copia; no inventa quién se creó.",
        ParametersSchema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject(),
        },
        Category = ToolCategory.WriteProposal,
        RequiredCapability = "agent.usuarios",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 12_000, TimeoutSeconds: 60),
    };

    public string DescribeCall(System.Text.Json.JsonElement arguments) =>
        "Grabando la previa de usuarios";

    /// <inheritdoc />
    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Primero: si el chat mira otra empresa, no se graba nada.
        var deOtraEmpresa = UsuarioToolJson.SiMiraOtraEmpresa(context);
        // Same order as in the comprobantes tool: the company check runs first and the demo check
        // second, both before the service is called.
        if (deOtraEmpresa is not null) return deOtraEmpresa;
        // y en la demo no se graba: la tarjeta es la prueba, ella aplica.
        var bloqueada = DemoDirecta.ExigirSi(context, "los usuarios",
            PuertaDeAplicar.LoPropuesto(_renglones, context.Principal.AliasDatos, context.Principal.Usuario, "usuarios"));
        if (bloqueada is not null) return bloqueada;

        var sesion = UsuarioToolJson.Sesion(context);
        // Stamping the turn allows the documented retry in the same turn after a confirmed save
        // leaves errors. The hint reports how many attempts were made.
        sesion.TurnId = CorreccionDelTurno.TurnoParaAplicar(context);
        var result = await _usuarios.AplicarPreviaAsync(
                context.Principal.AliasDatos,
                sesion,
                cancellationToken)
            .ConfigureAwait(false);

        // A missing preview is the only failure returned as an error without re-emitting the
        // draft, because there is nothing to refresh. Every other non-saved outcome still
        // refreshes the card.
        if (!result.Success && !result.Aplicado
            && (result.Mensaje ?? "").StartsWith("No hay previa", StringComparison.Ordinal))
        {
            // Lo único que el humano puede arreglar solo: falta la previa.
            return ToolResult.Error(result.Mensaje ?? "No hay previa.");
        }

        // el borrador que vigila el emitter sigue el resultado.
        await UsuarioToolJson.EmitirDraftAsync(_usuarios, context, cancellationToken).ConfigureAwait(false);

        var indicacion = CorreccionDelTurno.Indicacion(context.Emitter.TurnId, ToolName, result.Mensaje);
        // When nothing was saved, for example after touch-ups in this message, the result is Ok
        // with aplicado=false rather than an error. The card is refreshed and waits for the next
        // yes.
        return result.Aplicado
            ? ToolResult.Ok((result.Mensaje ?? "Listo.") + indicacion, new Dictionary<string, object?> { ["aplicado"] = true })
            : ToolResult.Ok((result.Mensaje ?? "Previa.") + indicacion, new Dictionary<string, object?> { ["aplicado"] = false });
    }
}
