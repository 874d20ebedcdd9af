/*
 * Builds, from an agent tool call, a proposal to create or change one salesperson and places it in
 * the masters draft for a human to approve. ExecuteAsync follows the same sequence as the portal
 * access tool: a scope check, then mapping the JSON arguments to a VendedorGrabarRequestDTO. Next
 * comes the ProponerVendedorAsync call with the data alias and session, followed by draft
 * emission. The result combines the service text with the draft state. According to the schema,
 * numero decides between creation and change, with 0 or absence meaning a new record. DescribeCall
 * supplies the status line shown for the call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Dejar en el borrador el alta o el cambio de un vendedor. No graba: la tarjeta la aprueba
/// el humano y se graba con <c>aplicar_maestros</c>.
///
/// Una llamada por vendedor. El <c>acceso al portal</c> es otra herramienta
/// (<see cref="AccesoPortalVendedorTool"/>).
/// </summary>
/// <remarks>
/// Por qué las fórmulas de comisión no están acá: se cargan en el ABM del escritorio, donde se
/// ven los operadores y se prueban. Tocarlas a ciegas cambia lo que cobra una persona.
/// </remarks>
public sealed class GrabarVendedorTool : IAgentTool
{
    public const string ToolName = "grabar_vendedor";

    /// <summary>
    /// The same service instance drives the proposal and both draft helpers, so the proposal and
    /// the draft state it reports come from one object.
    /// </summary>
    private readonly IMaestrosIAService _maestros;

    public GrabarVendedorTool(IMaestrosIAService maestros)
    {
        _maestros = maestros;
    }

    /// <summary>
    /// The schema has no required list, so a call with no properties passes it. That nombre is
    /// needed for creation, and the maximum lengths of 40 and 100, are stated only in the property
    /// descriptions, not enforced by the schema itself. The descriptor marks the tool as a write
    /// needing the agent.vendedores capability and company scope, with an 8000-character result cap
    /// and a 60-second timeout.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Deja en el borrador el alta de un vendedor nuevo o el cambio de uno existente. No graba:\r\n" +
            "el humano aprueba la tarjeta después. Se graba con aplicar_maestros, después del sí del\r\n" +
            "usuario (no con aplicar_usuarios: esta es la tarjeta de maestros).\r\n\r\n" +
            "Una llamada por persona con todos los datos del pedido (nombre, zona, correo…). El texto\r\n" +
            "que devuelve ya es el estado de la tarjeta: no hace falta mirarla con borrador_maestros.\r\n\r\n" +
            "Alta: con el nombre alcanza; la plantilla de permisos del portal la hereda sola. Nace sin\r\n" +
            "cartera, sin clave y sin fórmula de comisión. Si pidieron que entre a la web, poné el\r\n" +
            "correo acá: la clave va con acceso_portal_vendedor apenas se grabe el alta (necesita el\r\n" +
            "número).\r\n" +
            "Modificación: primero radiografia_vendedor para tener el número.\r\n" +
            "Vincularlo con su usuario del sistema: numero + usuario_interno.\r\n\r\n" +
            "Lo que NO toca: las fórmulas de comisión. Se escriben en el ABM del escritorio, donde\r\n" +
            "se ven los operadores y se prueban; tocarlas a ciegas cambia lo que cobra una persona.\r\n\r\n" +
            "Para darle entrada al portal usá acceso_portal_vendedor.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["numero"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Vendedor existente a modificar. Omitir o cero para un alta.",
                },
                ["nombre"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre. Obligatorio en un alta. Máx. 40." },
                ["zona"] = new JsonObject { ["type"] = "string", ["description"] = "Zona que cubre. Máx. 40." },
                ["categoria"] = new JsonObject { ["type"] = "string", ["description"] = "Categoría. Máx. 40." },
                ["tarea"] = new JsonObject { ["type"] = "string", ["description"] = "Tarea. Máx. 40." },
                ["productos"] = new JsonObject { ["type"] = "string", ["description"] = "Productos que atiende. Máx. 100." },
                ["mail"] = new JsonObject { ["type"] = "string", ["description"] = "Correo. En el portal es además el usuario con el que entra." },
                ["usuario_interno"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Usuario del sistema con el que se lo identifica (lo que carga con ese usuario queda a su nombre): login, nombre o apodo, como lo dijo el usuario. Lo resuelve el sistema: no lo busques con SQL. No es la plantilla de permisos del portal.",
                },
                ["deshabilitar"] = new JsonObject { ["type"] = "boolean", ["description"] = "True lo deshabilita, false lo habilita." },
                ["es_de_prueba"] = new JsonObject { ["type"] = "boolean", ["description"] = "True si son datos inventados para probar." },
            },
        },
        Category = ToolCategory.Write,
        RequiredCapability = "agent.vendedores",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 60),
    };

    public string DescribeCall(JsonElement arguments)
    {
        var nombre = ToolArguments.GetString(arguments, "nombre");
        // A nombre that is null, empty or only spaces gives the generic text. Otherwise the name
        // is quoted in «», so nombre "Ventas Norte" gives "Preparando al vendedor «Ventas Norte»".
        return !string.IsNullOrWhiteSpace(nombre)
            ? $"Preparando al vendedor «{nombre}»"
            : "Preparando un vendedor";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // When the scope check returns a result, execution stops there, so no proposal is made and
        // no draft is emitted.
        if (MaestrosToolJson.SiMiraOtraEmpresa(context) is { } sinAlcance)
        {
            return sinAlcance;
        }

        // An absent numero becomes 0, which the schema describes as a new record, so omitting it
        // turns a change into a creation request. Deshabilitar keeps GetBool's value unchanged, so
        // an absent flag is not collapsed to false. Es_de_prueba, by contrast, becomes false
        // unless it is explicitly true.
        var solicitud = new VendedorGrabarRequestDTO
        {
            Numero = (short)(ToolArguments.GetInt(arguments, "numero") ?? 0),
            Nombre = ToolArguments.GetString(arguments, "nombre"),
            Zona = ToolArguments.GetString(arguments, "zona"),
            Categoria = ToolArguments.GetString(arguments, "categoria"),
            Tarea = ToolArguments.GetString(arguments, "tarea"),
            Productos = ToolArguments.GetString(arguments, "productos"),
            Mail = ToolArguments.GetString(arguments, "mail"),
            UsuarioInterno = ToolArguments.GetString(arguments, "usuario_interno"),
            Deshabilitar = ToolArguments.GetBool(arguments, "deshabilitar"),
            EsDePrueba = ToolArguments.GetBool(arguments, "es_de_prueba") == true,
        };

        // The request goes to the service with the principal's data alias and the session taken
        // from the context. The returned text is what the agent will see.
        var texto = await _maestros.ProponerVendedorAsync(
            context.Principal.AliasDatos, MaestrosToolJson.Sesion(context), solicitud, cancellationToken)
            .ConfigureAwait(false);

        // Emitted only after the proposal call completes, so the draft sent out follows this
        // request.
        await MaestrosToolJson.EmitirDraftAsync(_maestros, context, cancellationToken).ConfigureAwait(false);
        // Joins the service text with the draft state. This is why the description tells the agent
        // not to read the card again with borrador_maestros.
        return ToolResult.Ok(MaestrosToolJson.ConEstadoDelBorrador(_maestros, context, texto));
    }
}
