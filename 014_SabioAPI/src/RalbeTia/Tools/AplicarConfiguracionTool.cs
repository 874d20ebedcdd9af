using System.Text;
using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Ejecuta el borrador de configuración contra la base real, renglón por renglón.</summary>
/// <remarks>
/// El servicio detiene en el primer fallo y NO revierte: los guardados anteriores
/// quedan. El mensaje explica qué quedó grabado y qué hay que pedir (el caso más
/// común es un permiso que falta).
/// </remarks>
public sealed class AplicarConfiguracionTool : IAgentTool
{
    public const string ToolName = "aplicar_configuracion";

    private readonly IConfiguracionIAService _configuracion;
    private readonly ConfiguracionIAService _draft;
    private readonly IConfiguracionEmpresasService _empresas;
    private readonly PlanIAComposer _renglones;

    public AplicarConfiguracionTool(
        IConfiguracionIAService configuracion,
        ConfiguracionIAService draft,
        IConfiguracionEmpresasService empresas,
        PlanIAComposer renglones)
    {
        _configuracion = configuracion;
        _draft = draft;
        _empresas = empresas;
        _renglones = renglones;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Graba el borrador en la base, renglón por renglón.

            Llamala SÓLO con un "ok / dale / grabá" explícito del humano, y NUNCA en el mismo
            mensaje en que armaste el borrador: la tool lo rechaza, porque ese mensaje es la
            única oportunidad que tiene el humano de mirar antes de que se escriba. Tampoco aplica
            si el plan tiene decisiones sin responder: mostrá la tarjeta y esperá el sí.

            Si un renglón falla, los anteriores ya quedaron grabados. Copiá el error tal cual:
            lo que importa es en qué estado quedó la base, y si es por permiso el mensaje dice
            qué caso de uso hay que otorgar.
            """,
        ParametersSchema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject(),
        },
        Category = ToolCategory.Write,
        RequiredCapability = "agent.configuracion",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 10000, TimeoutSeconds: 120),
    };

    public string DescribeCall(JsonElement arguments) =>
        "Grabando la configuración";

    /// <summary>
    /// The call is refused before any write when the context looks at another company or when
    /// ExigirSi returns a denial; either result is returned as the tool's answer.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Nada se graba sin el "sí" en un mensaje aparte del que propone.
        if ((ConfiguracionToolJson.SiMiraOtraEmpresa(context, _empresas)
             ?? DemoDirecta.ExigirSi(
                 context,
                 "la configuración",
                 PuertaDeAplicar.LoPropuesto(_renglones, context.Principal.AliasDatos, context.Principal.Usuario, "configuracion"))) is { } negada)
            return negada;

        // The turn id is set on the session before applying, so the service sees which turn the
        // apply belongs to.
        var sesion = ConfiguracionToolJson.Sesion(context);
        sesion.TurnId = CorreccionDelTurno.TurnoParaAplicar(context);

        // The service stops at the first failing row without rolling back, so a failed result can
        // still have written earlier rows.
        var resultado = await _configuracion.AplicarAsync(
            context.Principal.AliasDatos,
            sesion,
            cancellationToken).ConfigureAwait(false);

        // Cada versión cambiada se anuncia en la tarjeta y suma su pie al texto.
        await ConfiguracionToolJson.EmitirDraftAsync(_draft, context, cancellationToken, false).ConfigureAwait(false);
        // Collects one footer per changed version so they are appended after the draft state in a
        // single text.
        var deVersiones = new StringBuilder();
        foreach (var conf in resultado.Versiones)
        {
            // Each version card is emitted before the reply text is built, so the web shows it
            // even when the apply later reports failure.
            await VersionTarjeta.EmitirAsync(context, conf, "Listo: cambié qué se ve en la web", 0, cancellationToken).ConfigureAwait(false);
            deVersiones.Append(VersionTarjeta.Pie(conf));
        }

        // El estado nuevo del borrador va en la misma respuesta en que ocurre el apply;
        // en un fallo, la base quedó parcial y hay que pintarla como está.
        var texto = ConfiguracionToolJson.ConEstadoDelBorrador(_draft, context, resultado.Mensaje)
            + deVersiones
            + CorreccionDelTurno.Indicacion(context.Emitter.TurnId, ToolName, resultado.Mensaje);

        // Both branches carry the same data; only the Ok/Error kind differs, so the caller can
        // tell partial writes from success while keeping the row count.
        return resultado.Ok
            ? ToolResult.Ok(texto, new Dictionary<string, object>
            {
                ["ok"] = resultado.Ok,
                ["renglones"] = resultado.Previa?.Items.Count ?? 0,
            })
            : ToolResult.Error(texto, new Dictionary<string, object>
            {
                ["ok"] = resultado.Ok,
                ["renglones"] = resultado.Previa?.Items.Count ?? 0,
            });
    }
}
