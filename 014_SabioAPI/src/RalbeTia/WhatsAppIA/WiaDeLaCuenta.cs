using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>Herramientas de "mi cuenta" del cliente que escribe por WhatsApp (saldo, comprobantes, lo que le falta pagar). La
/// implementación es la misma herramienta del portal; acá sólo se le pone la puerta del teléfono conocido: si el contacto no es un
/// cliente, no se ejecuta.</summary>
public sealed class WiaDeLaCuenta : WiaHerramienta
{
    /// <summary>
    /// The tool name is whatever the caller passes, so several instances can wrap different portal
    /// tools under distinct keys.
    /// </summary>
    private readonly string _clave;
    private readonly IAgentTool _interna;
    private readonly string _descripcion;

    public WiaDeLaCuenta(WiaTurno turno, IServiceProvider servicios,
        string clave, Type herramientaDelPortal, string descripcion) : base(turno)
    {
        _clave = clave;
        _descripcion = descripcion;
        // Built through the service provider so the portal tool gets its own dependencies; this
        // instance is created once per wrapper.
        _interna = (IAgentTool)ActivatorUtilities.CreateInstance(servicios, herramientaDelPortal);
    }

    public override string Clave => _clave;
    protected override bool EnSerie => true;

    public override ToolDescriptor Descriptor => new()
    {
        Name = _clave,
        Description = _descripcion + "\n" + _interna.Descriptor.Description,
        ParametersSchema = _interna.Descriptor.ParametersSchema,
        Category = ToolCategory.InformarYResportar,
        RequiredCapability = "agent.whatsapp-ia",
        Limits = _interna.Descriptor.Limits
    };

    protected override async Task<(ToolResult, string?)> EjecutarAsync(JsonElement arguments,
        ToolExecutionContext context, CancellationToken ct)
    {
        // Checked before delegating, so the portal tool never runs for a number that matched no
        // customer account.
        if (Turno.Cliente == null)
            return (ToolResult.Error(SoloClientes), null);
        var resultado = await _interna.ExecuteAsync(arguments, context, ct);
        return (resultado, null);
    }
}
