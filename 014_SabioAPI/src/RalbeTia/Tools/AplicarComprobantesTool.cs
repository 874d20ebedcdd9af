using SabioAPI.Interfaces;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Aplica el borrador de comprobantes del chat cuando el usuario lo aprueba: delega la
/// grabación en el servicio, vuelve a emitir el borrador resultante y devuelve el mensaje
/// del servicio junto con el estado del borrador.
/// </summary>
public sealed class AplicarComprobantesTool : IAgentTool
{
    public const string ToolName = "aplicar_comprobantes";

    private readonly IComprobantesIAService _comprobantes;
    private readonly PlanIAComposer _renglones;

    // el composer permite saber si en este turno se propuso algún renglón pendiente.
    public AplicarComprobantesTool(IComprobantesIAService comprobantes, PlanIAComposer renglones)
    {
        _comprobantes = comprobantes;
        _renglones = renglones;
    }

    /// <summary>
    /// Takes no parameters. Everything it saves comes from the chat session draft, never from the
    /// model's arguments.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Graba en la base todo lo que está pendiente en el borrador: los comprobantes\r\n" +
            "nuevos, sus talonarios y el circuito.\r\n" +
            "\r\n" +
            "Si en este mismo encargo armaste o corregiste algún renglón, NO la llames: la\r\n" +
            "rechaza siempre, aunque el encargo diga \"grabalo de una\". Cerrá diciendo que la\r\n" +
            "tarjeta queda lista para el sí.\r\n" +
            "\r\n" +
            "Llamala SOLO cuando el usuario diga que lo apliques (\"ok\", \"dale\", \"grabá\",\r\n" +
            "\"aplicá\"). Nunca por tu cuenta y nunca en el mismo mensaje en que armaste el\r\n" +
            "borrador: si lo intentás, la tool lo rechaza. Tampoco aplica nada si algún renglón\r\n" +
            "pendiente se armó en este mismo mensaje (el humano todavía no lo vio) ni si el plan\r\n" +
            "tiene decisiones sin responder: en ese caso mostrá la tarjeta y esperá el sí.\r\n" +
            "\r\n" +
            "Si un renglón falla, los anteriores quedan grabados: el resultado dice cuál\r\n" +
            "se cortó y por qué. Copiá eso tal cual, no lo resumas.",
        ParametersSchema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject(),
        },
        Category = ToolCategory.WriteProposal,
        RequiredCapability = "agent.comprobantes.gestion",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 10_000, TimeoutSeconds: 120),
    };

    public string DescribeCall(System.Text.Json.JsonElement arguments) =>
        "Grabando los comprobantes del borrador";

    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Primero: si el chat mira otra empresa, no se graba nada.
        var deOtraEmpresa = ComprobanteToolJson.SiMiraOtraEmpresa(context);
        // Checked before any other gate, so a chat looking at another company is refused even in
        // the demo and even after the user's yes. The service is never reached.
        if (deOtraEmpresa is not null) return deOtraEmpresa;
        // Y en la demo, o si hubo renglones propuestos en este turno, se exige el sí.
        var bloqueada = DemoDirecta.ExigirSi(context, "la configuración de comprobantes",
            PuertaDeAplicar.LoPropuesto(_renglones, context.Principal.AliasDatos, context.Principal.Usuario, "comprobantes"));
        // A non-null result means the demo or a row proposed in this same turn blocks the save.
        // The user has not seen the card yet, so nothing is written and the refusal goes back as
        // the tool result.
        if (bloqueada is not null) return bloqueada;

        var sesion = ComprobanteToolJson.Sesion(context);
        // The save is tied to the current turn, which lets the correction hint below link a retry
        // to the save made earlier in this turn.
        sesion.TurnId = CorreccionDelTurno.TurnoParaAplicar(context);
        var result = await _comprobantes.AplicarAsync(
                context.Principal.AliasDatos,
                sesion,
                cancellationToken)
            .ConfigureAwait(false);

        // Se emite el borrador resultante siempre, también en el fallo.
        await ComprobanteToolJson.EmitirDraftAsync(_comprobantes, context, cancellationToken).ConfigureAwait(false);

        // The text joins the service message, the draft status and the turn's correction hint. The
        // tool description tells the model to copy the row that failed verbatim, so the message is
        // not rewritten here.
        var texto = ComprobanteToolJson.ConEstadoDelBorrador(_comprobantes, context, result.Mensaje)
            + CorreccionDelTurno.Indicacion(context.Emitter.TurnId, ToolName, result.Mensaje);

        // On a failure, rows saved before the one that stopped stay saved. Only the Ok result
        // carries the "aplicado" flag.
        return result.Ok
            ? ToolResult.Ok(texto, new Dictionary<string, object?> { ["aplicado"] = true })
            : ToolResult.Error(texto);
    }
}
