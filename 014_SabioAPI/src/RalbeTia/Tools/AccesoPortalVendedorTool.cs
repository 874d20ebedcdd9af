/*
 * Builds, from an agent tool call, a proposal for a salesperson's portal access and places it in
 * the masters draft without saving it. ExecuteAsync first runs the company scope check from
 * MaestrosToolJson. It then maps the call's JSON arguments onto an AccesoPortalRequestDTO and
 * passes it to IMaestrosIAService along with the data alias and session. Finally it emits the
 * draft and returns the service text combined with the draft state. The Descriptor is what the
 * agent sees: its description and JSON schema point the model to radiografia_vendedor for the
 * number and to aplicar_maestros for saving.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Dejar en el borrador el acceso al portal de un vendedor: correo con el que entra, clave, de
/// qué usuario interno hereda los permisos y si queda habilitado. No graba: la tarjeta la
/// aprueba el humano y se graba con <c>aplicar_maestros</c>.
///
/// Es una herramienta aparte de <see cref="GrabarVendedorTool"/>.
///
/// Al poner clave, el <c>Activo</c> del registro queda en 01/01/2100: sin eso el portal
/// rechaza el acceso ("la clave está vencida").
/// </summary>
public sealed class AccesoPortalVendedorTool : IAgentTool
{
    public const string ToolName = "acceso_portal_vendedor";

    /// <summary>
    /// The same service instance is passed to the proposal call and to both draft helpers in
    /// ExecuteAsync, so all three steps work against it.
    /// </summary>
    private readonly IMaestrosIAService _maestros;

    public AccesoPortalVendedorTool(IMaestrosIAService maestros)
    {
        _maestros = maestros;
    }

    /// <summary>
    /// Only numero is listed as required, so every other property may be omitted. The descriptor
    /// marks the tool as a write that needs the agent.vendedores capability and company scope. It
    /// caps results at 8000 characters and sets a 60-second timeout.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Deja en el borrador el acceso a la tienda de un vendedor: correo con el que entra,\r\n" +
            "clave, de qué usuario interno hereda los permisos y si queda habilitado. Se graba con\r\n" +
            "aplicar_maestros, después del sí del usuario (no con aplicar_usuarios: esta es la tarjeta\r\n" +
            "de maestros).\r\n\r\n" +
            "Necesita el número de un vendedor que ya exista: radiografia_vendedor te lo da y te dice\r\n" +
            "si puede entrar y por qué no.\r\n\r\n" +
            "Al poner clave, el campo Activo queda en 01/01/2100. Eso evita «la clave está\r\n" +
            "vencida». El campo existe: no digas que no se puede tocar.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["numero"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Número del vendedor, de radiografia_vendedor.",
                },
                ["mail"] = new JsonObject { ["type"] = "string", ["description"] = "Correo con el que va a entrar. Si se omite se usa el que ya tiene." },
                ["clave"] = new JsonObject { ["type"] = "string", ["description"] = "Clave nueva en texto plano. El pipeline la encripta." },
                ["plantilla_web"] = new JsonObject { ["type"] = "string", ["description"] = "Login del usuario interno del que hereda los permisos del portal." },
                ["inhabilitar"] = new JsonObject { ["type"] = "boolean", ["description"] = "True lo deshabilita, false lo habilita." },
                ["es_de_prueba"] = new JsonObject { ["type"] = "boolean", ["description"] = "True si son datos inventados para probar." },
            },
            ["required"] = new JsonArray("numero"),
        },
        Category = ToolCategory.Write,
        RequiredCapability = "agent.vendedores",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 60),
    };

    /// <summary>
    /// Fixed status text; the arguments are not read, so it is the same for every call.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Preparando el acceso al portal de un vendedor";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // When the scope check yields a result, that result is returned as-is, and nothing is
        // proposed or emitted.
        if (MaestrosToolJson.SiMiraOtraEmpresa(context) is { } sinAlcance)
        {
            return sinAlcance;
        }

        // A missing numero becomes 0 here instead of failing, even though the schema requires it,
        // and the service receives that 0. Inhabilitar keeps GetBool's value unchanged, whereas
        // es_de_prueba becomes false when absent or null because of the == true comparison.
        var solicitud = new AccesoPortalRequestDTO
        {
            Vendedor = (short)(ToolArguments.GetInt(arguments, "numero") ?? 0),
            Mail = ToolArguments.GetString(arguments, "mail"),
            Clave = ToolArguments.GetString(arguments, "clave"),
            PlantillaWeb = ToolArguments.GetString(arguments, "plantilla_web"),
            Inhabilitar = ToolArguments.GetBool(arguments, "inhabilitar"),
            EsDePrueba = ToolArguments.GetBool(arguments, "es_de_prueba") == true,
        };

        // The proposal is made first, so the draft emitted on the next line is produced only after
        // the service has handled this request.
        var texto = await _maestros.ProponerAccesoVendedorAsync(
            context.Principal.AliasDatos, MaestrosToolJson.Sesion(context), solicitud, cancellationToken)
            .ConfigureAwait(false);

        await MaestrosToolJson.EmitirDraftAsync(_maestros, context, cancellationToken).ConfigureAwait(false);
        // The service's answer is passed through ConEstadoDelBorrador with the same context, so
        // the agent receives the reply and the draft state in one result.
        return ToolResult.Ok(MaestrosToolJson.ConEstadoDelBorrador(_maestros, context, texto));
    }
}
