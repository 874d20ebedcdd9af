using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Graba en la base todo lo pendiente del borrador de cuentas y vendedores.
///
/// Llamala SOLO cuando el mensaje del usuario es un sí a esa tarjeta ("dale", "grabá",
/// "aplicalo"). No la llames en el mismo mensaje en que armaste el borrador: el humano
/// tiene que haberlo visto. Si algún renglón se armó en este mismo mensaje, o el plan tiene
/// decisiones sin responder, no aplica nada: mostrá la tarjeta y esperá el sí.
///
/// El resultado trae una línea OK o ERROR por renglón. Copialas: no inventes qué se creó.
/// Una planilla grande de cuentas es un renglón: graba miles por tandas, y si se corta, lo que falta queda en el
/// borrador para grabarlo con otro sí en la misma versión.
/// </summary>
public sealed class AplicarMaestrosTool : IAgentTool
{
    public const string ToolName = "aplicar_maestros";

    private readonly IMaestrosIAService _maestros;
    private readonly PlanIAComposer _renglones;

    public AplicarMaestrosTool(
        IMaestrosIAService maestros,
        PlanIAComposer renglones)
    {
        _maestros = maestros;
        _renglones = renglones;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Graba en la base todo lo pendiente del borrador de cuentas y vendedores.

            Llamala SOLO cuando el mensaje del usuario es un sí a esa tarjeta ("dale", "grabá",
            "aplicalo"). No la llames en el mismo mensaje en que armaste el borrador: el humano
            tiene que haberlo visto. Si algún renglón se armó en este mismo mensaje, o el plan tiene
            decisiones sin responder, no aplica nada: mostrá la tarjeta y esperá el sí.

            El resultado trae una línea OK o ERROR por renglón. Copialas: no inventes qué se creó.
            Una planilla grande de cuentas es un renglón: graba miles por tandas, y si se corta, lo que falta queda en el
            borrador para grabarlo con otro sí en la misma versión.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject()
        },
        Category = ToolCategory.Mutation,
        RequiredCapability = "agent.usar",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(8000, 600),
    };

    public string DescribeCall(JsonElement arguments) => "Grabando cuentas y vendedores";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Checked before anything else so a session looking at another company returns early,
        // before the draft is read or written.
        var siOtraEmpresa = MaestrosToolJson.SiMiraOtraEmpresa(context);
        if (siOtraEmpresa != null) return siOtraEmpresa;

        // Returns a result instead of saving when the confirmation gate fails, for example rows
        // built in this same message; nothing is written in that case.
        var siExigeSi = DemoDirecta.ExigirSi(context, "las cuentas ni los vendedores", PuertaDeAplicar.LoPropuesto(
            _renglones, context.Principal.AliasDatos, context.Principal.Usuario, "maestros"));
        if (siExigeSi != null) return siExigeSi;

        var sesion = MaestrosToolJson.Sesion(context);
        // The save is tagged with the turn that applies it, so the per-turn correction note added
        // to the reply can refer to it.
        sesion = sesion with { TurnId = CorreccionDelTurno.TurnoParaAplicar(context) };
        var final = await _maestros.AplicarAsync(
            context.Principal.AliasDatos,
            sesion,
            true,
            cancellationToken).ConfigureAwait(false);

        // Emitted after the save, whatever its outcome, so the card shows what is still pending,
        // such as the rest of a large sheet cut off mid-run.
        await MaestrosToolJson.EmitirDraftAsync(_maestros, context, cancellationToken)
            .ConfigureAwait(false);

        if (final.Version is { } version)
        {
            // Prefers the count the service reports; otherwise it counts lines not starting with
            // ERROR, so 5 lines with 2 errors gives 3.
            var cantidad = final.Registros ?? final.Lineas.Count(l => !l.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));
            await VersionTarjeta.EmitirAsync(
                context, version, $"Listo: grabé {cantidad} cuentas y vendedores",
                cantidad, cancellationToken).ConfigureAwait(false);
        }

        var datos = new Dictionary<string, object?>
        {
            ["ok"] = final.Success,
            ["renglones"] = final.Lineas.Count
        };

        var texto = final.Mensaje + VersionTarjeta.Pie(final.Version)
            + CorreccionDelTurno.Indicacion(context.Emitter.TurnId, ToolName, final.Mensaje);
        // The same text and data go back either way; only the Ok/Error flag follows the service's
        // success.
        return final.Success ? ToolResult.Ok(texto, datos) : ToolResult.Error(texto, datos);
    }
}
