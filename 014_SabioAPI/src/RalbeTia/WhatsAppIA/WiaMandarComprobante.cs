using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.Tools;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>El mismo PDF de <see cref="MiComprobantePdfTool"/>, pero no se pega el link en el texto: el archivo se le manda al contacto
/// como documento después de la respuesta. Lo que pida el cliente lo arma la herramienta del portal, así que un tipo nuevo no exige tocar esto.</summary>
public sealed class WiaMandarComprobante : WiaHerramienta
{
    /// <summary>
    /// Takes the first run of non-space characters after "Link:" in the portal tool's text as the
    /// file address.
    /// </summary>
    private static readonly Regex Link = new("Link:\\s*(\\S+)", RegexOptions.Compiled);
    private readonly MiComprobantePdfTool _pdf;

    public WiaMandarComprobante(WiaTurno turno, IServiceProvider servicios) : base(turno)
        => _pdf = ActivatorUtilities.CreateInstance<MiComprobantePdfTool>(servicios);

    public override string Clave => "mandar_comprobante";
    protected override bool EnSerie => true;

    public override ToolDescriptor Descriptor => new()
    {
        Name = "mandar_comprobante",
        Description = "Le manda al contacto el PDF de un comprobante suyo (no pegues el link: el archivo sale después de tu respuesta).\n" + _pdf.Descriptor.Description,
        ParametersSchema = _pdf.Descriptor.ParametersSchema,
        Category = ToolCategory.InformarYResportar,
        RequiredCapability = "agent.whatsapp-ia",
        Limits = _pdf.Descriptor.Limits
    };

    protected override async Task<(ToolResult, string?)> EjecutarAsync(JsonElement arguments,
        ToolExecutionContext context, CancellationToken ct)
    {
        if (Turno.Cliente == null)
            return (ToolResult.Error(SoloClientes), null);
        var resultado = await _pdf.ExecuteAsync(arguments, context, ct);
        if (resultado.IsError)
            return (resultado, null);
        // Without a link there is nothing to send, so a non-error portal reply without one is
        // still reported as failure.
        var match = Link.Match(resultado.ModelContent);
        if (!match.Success)
            return (ToolResult.Error("No se pudo armar el PDF de ese comprobante."), null);
        // Everything before the link is the summary; its first line names the file, and
        // "Comprobante" is used when it is empty.
        var resumen = resultado.ModelContent[..match.Index].Trim();
        var lineaPrimera = resumen.Length > 0 ? resumen.Split('\n')[0] : "Comprobante";
        // Queued on the turn and sent after the reply, which is why the model is told not to paste
        // the link.
        Turno.Mandar("documento", lineaPrimera + ".pdf", match.Groups[1].Value);
        return (ToolResult.Ok("Se le manda el PDF de " + resumen + " después de tu respuesta. No pegues el link."), null);
    }
}
