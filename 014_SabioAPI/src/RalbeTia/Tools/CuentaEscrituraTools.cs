/*
 * Two agent tools turn a JSON argument object into a request DTO and hand it to
 * IMaestrosIAService, which records a proposal instead of writing the account. GrabarCuentaTool
 * covers creating or changing an account's whole record, and AccesoPortalCuentaTool covers only
 * portal-access fields of an existing account. Both run the same path: an early-return check from
 * SiMiraOtraEmpresa, mapping the arguments onto the DTO, the awaited Proponer call, an awaited
 * EmitirDraftAsync, and a reply wrapped by ConEstadoDelBorrador. Neither keeps mutable state; each
 * holds only the injected service, so one instance can serve successive calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Interfaces;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// Propone el alta o el cambio de una cuenta y lo deja en el borrador.
///
/// No graba: el humano aprueba la tarjeta después. Para darle entrada al portal a una
/// cuenta que ya existe está `acceso_portal_cuenta`, que no toca la ficha comercial.
public sealed class GrabarCuentaTool : IAgentTool
{
    /// <summary>
    /// Public constant reused as Descriptor.Name, so code that looks the tool up by name can
    /// reference it at compile time instead of repeating the literal.
    /// </summary>
    public const string ToolName = "grabar_cuenta";

    /// <summary>
    /// Sole dependency, assigned once by the constructor and used by the propose, emit and
    /// draft-state steps of every call.
    /// </summary>
    private readonly IMaestrosIAService _maestros;

    public GrabarCuentaTool(IMaestrosIAService maestros) => _maestros = maestros;

    /// <summary>
    /// Built once per instance by the get-only auto-property initializer. The schema has no
    /// "required" list, so any subset of fields passes it. The rule that a creation needs nombre
    /// and tipo appears only in the description texts, and ExecuteAsync does not check it itself.
    /// The limit numbers are passed through unchanged.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Deja en el borrador el alta de una cuenta nueva o el cambio de una existente. No graba:\r\n" +
            "el humano aprueba la tarjeta después.\r\n" +
            "\r\n" +
            "Alta: con nombre y tipo alcanza. El tipo sale de catalogo_cuentas, que hay que llamar\r\n" +
            "antes; no lo adivines. El resto de las opciones obligatorias se copian de una cuenta\r\n" +
            "real del mismo tipo.\r\n" +
            "\r\n" +
            "Modificación: si ya tenés el número interno (#N del encargo, de la ficha abierta o de\r\n" +
            "una búsqueda), llamá directo con `numint`: la tool trae la ficha exacta y te devuelve\r\n" +
            "su tipo. Si no, buscala antes con radiografia_cuenta. Los campos que no mandás quedan\r\n" +
            "como están.\r\n" +
            "\r\n" +
            "Si la cuenta ya tiene un renglón pendiente en el borrador, mandá sólo lo nuevo: se\r\n" +
            "suma a lo ya armado (lo que no mandás conserva lo propuesto). Para sacar un campo ya\r\n" +
            "propuesto, sacá el renglón con borrador_maestros y volvé a proponerlo.\r\n" +
            "\r\n" +
            "El resultado ya trae el estado real del borrador: no hace falta mirarlo después.\r\n" +
            "\r\n" +
            "Una llamada por cuenta. Si el encargo nombra varias, llamá por todas antes de cerrar.\r\n" +
            "\r\n" +
            "Para darle entrada al portal a una cuenta que ya existe no uses esta: usá\r\n" +
            "acceso_portal_cuenta, que es más chico y no le toca la ficha comercial.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["numint"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Cuenta existente a modificar. Omitir o cero para un alta."
                },

                ["nombre"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Nombre de fantasía. Obligatorio en un alta. Máx. 100."
                },

                ["denominacion"] = new JsonObject { ["type"] = "string", ["description"] = "Razón social. Máx. 100." },

                ["tipo"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Número de tipo de cuenta, de catalogo_cuentas. Obligatorio en un alta."
                },

                ["cuit"] = new JsonObject { ["type"] = "string", ["description"] = "CUIT o documento. Máx. 13." },

                ["regimen_iva"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Número de condición de IVA, de catalogo_cuentas."
                },

                ["vendedor"] = new JsonObject { ["type"] = "integer", ["description"] = "Número del vendedor asignado." },
                ["localidad"] = new JsonObject { ["type"] = "integer", ["description"] = "Número de localidad." },
                ["domicilio"] = new JsonObject { ["type"] = "string", ["description"] = "Domicilio. Máx. 100." },
                ["telefono"] = new JsonObject { ["type"] = "string", ["description"] = "Teléfono. Máx. 40." },

                ["mail"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        "Correo, sin tildes ni espacios (el dictado los agrega). En el portal es además el usuario con el que entra. \"\" lo borra."
                },

                ["zona"] = new JsonObject { ["type"] = "integer", ["description"] = "Número de zona." },
                ["categoria"] = new JsonObject { ["type"] = "integer", ["description"] = "Número de categoría." },
                ["limite_cuenta"] = new JsonObject { ["type"] = "number", ["description"] = "Límite de cuenta corriente." },
                ["obsolmedornes"] = new JsonObject { ["type"] = "string", ["description"] = "Obsolmedornes. Máx. 1024." },

                ["inhabilitar"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "True la inhabilita, false la habilita."
                },

                ["es_de_prueba"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] =
                        "True si son datos inventados porque el usuario pidió datos de prueba. Se avisa en la tarjeta."
                }
            }
        },
        Category = ToolCategory.Desk,
        RequiredCapability = "agent.cuentas",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(8000, 60)
    };

    /// <summary>
    /// Produces only a progress label and does not validate anything; it reads nothing but nombre.
    /// </summary>
    public string? DescribeCall(JsonElement arguments)
    {
        var nombre = ToolArguments.GetString(arguments, "nombre");
        // A missing, empty or whitespace nombre gives the generic label. For example, nombre "Sur"
        // gives "Preparando la cuenta «Sur»".
        return string.IsNullOrWhiteSpace(nombre) ? "Preparando una cuenta" : $"Preparando la cuenta «{nombre}»";
    }

    /// <summary>
    /// Arguments are read leniently through ToolArguments. Omitted fields reach the DTO as null,
    /// apart from the two defaults applied below.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // When SiMiraOtraEmpresa returns a result, that result goes back unchanged and no DTO is
        // built or proposed; a null return lets the call continue.
        if (MaestrosToolJson.SiMiraOtraEmpresa(context) is { } fueraDeAlcance) return fueraDeAlcance;

        // numint falls back to 0 when absent, which the schema describes as a creation. Integer
        // codes read as int? are cast to short? for the DTO, and null stays null. Localidad keeps
        // int width. Inhabilitar stays nullable, so an omitted flag differs from an explicit
        // false. es_de_prueba collapses to false when omitted. limite_cuenta goes through
        // MaestrosToolJson.Importe rather than a plain number read.
        var solicitud = new CuentaGrabarRequestDTO
        {
            NumInt = ToolArguments.GetInt(arguments, "numint") ?? 0,
            Nombre = ToolArguments.GetString(arguments, "nombre"),
            Denominacion = ToolArguments.GetString(arguments, "denominacion"),
            Tipo = (short?)ToolArguments.GetInt(arguments, "tipo"),
            Cuit = ToolArguments.GetString(arguments, "cuit"),
            RegimenIva = (short?)ToolArguments.GetInt(arguments, "regimen_iva"),
            Vendedor = (short?)ToolArguments.GetInt(arguments, "vendedor"),
            Localidad = ToolArguments.GetInt(arguments, "localidad"),
            Domicilio = ToolArguments.GetString(arguments, "domicilio"),
            Telefono = ToolArguments.GetString(arguments, "telefono"),
            Mail = ToolArguments.GetString(arguments, "mail"),
            Zona = (short?)ToolArguments.GetInt(arguments, "zona"),
            Categoria = (short?)ToolArguments.GetInt(arguments, "categoria"),
            LimiteCuenta = MaestrosToolJson.Importe(arguments, "limite_cuenta"),
            Obsolmedornes = ToolArguments.GetString(arguments, "obsolmedornes"),
            Inhabilitar = ToolArguments.GetBool(arguments, "inhabilitar"),
            EsDePrueba = ToolArguments.GetBool(arguments, "es_de_prueba") ?? false
        };

        // Passes the principal's AliasDatos and the session taken from the context alongside the
        // DTO. The returned text becomes the body of the tool's reply.
        var texto = await _maestros.ProponerCuentaAsync(
            context.Principal.AliasDatos, MaestrosToolJson.Sesion(context), solicitud, cancellationToken).ConfigureAwait(false);

        // Awaited only after the proposal has completed and before the reply is composed; the same
        // order appears in the portal tool.
        await MaestrosToolJson.EmitirDraftAsync(_maestros, context, cancellationToken).ConfigureAwait(false);
        // The service's text is passed through ConEstadoDelBorrador with the same service and
        // context, and always returned as a successful ToolResult. A failure inside the awaited
        // calls propagates as an exception rather than as a failed result.
        return ToolResult.Ok(MaestrosToolJson.ConEstadoDelBorrador(_maestros, context, texto));
    }
}

/// Deja en el borrador el acceso a la tienda de una cuenta que ya existe: correo con el que
/// entra, clave, de qué usuario interno hereda los permisos y si queda habilitada.
///
/// No crea clientes nuevos: sólo toca el acceso de una cuenta ya cargada.
public sealed class AccesoPortalCuentaTool : IAgentTool
{
    /// <summary>
    /// Public constant reused as Descriptor.Name, separate from grabar_cuenta so the two tools can
    /// be offered and looked up independently.
    /// </summary>
    public const string ToolName = "acceso_portal_cuenta";

    /// <summary>
    /// Same single readonly dependency as the other tool, set by the constructor and shared by the
    /// three service-related steps.
    /// </summary>
    private readonly IMaestrosIAService _maestros;

    public AccesoPortalCuentaTool(IMaestrosIAService maestros) => _maestros = maestros;

    /// <summary>
    /// Unlike the account tool, this schema lists numint as required and offers no nombre or tipo,
    /// so it cannot describe a creation. clave is declared as a plain string and is copied into the
    /// DTO exactly as received.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Deja en el borrador el acceso a la tienda de una cuenta que YA existe: correo con el que\r\n" +
            "entra, clave, de qué usuario interno hereda los permisos y si queda habilitada.\r\n" +
            "\r\n" +
            "Es lo que hace falta para probar la tienda: las cuentas ya cargadas suelen tener todo\r\n" +
            "menos correo y clave. No hace falta crear clientes nuevos para eso.\r\n" +
            "\r\n" +
            "Si ya tenés el número interno, llamá directo: la tool trae la ficha y te avisa si esa\r\n" +
            "cuenta no puede entrar y por qué. Si no lo tenés, buscala antes con radiografia_cuenta.\r\n" +
            "Si ya hay un renglón de acceso pendiente para esa cuenta, mandá sólo lo nuevo: se suma.\r\n" +
            "El resultado ya trae el estado real del borrador: no hace falta mirarlo después.\r\n" +
            "\r\n" +
            "Ojo con el correo: el login lo busca por prefijo, así que dos cuentas cuyos correos\r\n" +
            "empiezan igual se anulan y no entra ninguna. La tool te avisa si eso va a pasar.\r\n" +
            "\r\n" +
            "Al poner clave, el campo Activo de la cuenta queda en 01/01/2100. Eso es lo que\r\n" +
            "evita «la clave está vencida». El campo existe: no digas que no se puede tocar.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["numint"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Número interno de la cuenta (el #N del encargo, de la ficha abierta o de una búsqueda)."
                },

                ["mail"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        "Correo con el que va a entrar, sin tildes ni espacios (el dictado los agrega). Si se omite se usa el que ya tiene."
                },

                ["clave"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Clave nueva en texto plano. El pipeline la encripta."
                },

                ["plantilla_web"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        "Login del usuario interno del que hereda los permisos del portal, de catalogo_cuentas."
                },

                ["inhabilitar"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "True la inhabilita, false la habilita."
                },

                ["es_de_prueba"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "True si son datos inventados para probar."
                }
            },
            ["required"] = new JsonArray { "numint" }
        },
        Category = ToolCategory.Desk,
        RequiredCapability = "agent.cuentas",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(8000, 60)
    };

    /// <summary>
    /// Returns a fixed label and ignores the arguments entirely, so it gives the same text whatever
    /// account is named.
    /// </summary>
    public string? DescribeCall(JsonElement arguments) =>
        "Preparando el acceso al portal de una cuenta";

    /// <summary>
    /// Follows the same sequence as GrabarCuentaTool.ExecuteAsync, differing only in the DTO type
    /// and the service method it calls.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A non-null result from the scope check is returned before any argument is read or any
        // proposal is made.
        if (MaestrosToolJson.SiMiraOtraEmpresa(context) is { } fueraDeAlcance) return fueraDeAlcance;

        // Although the schema requires numint, GetInt returning null still yields 0 here. Mail,
        // Clave and PlantillaWeb stay null when omitted, Inhabilitar stays tri-state, and
        // EsDePrueba defaults to false.
        var solicitud = new AccesoPortalRequestDTO
        {
            NumInt = ToolArguments.GetInt(arguments, "numint") ?? 0,
            Mail = ToolArguments.GetString(arguments, "mail"),
            Clave = ToolArguments.GetString(arguments, "clave"),
            PlantillaWeb = ToolArguments.GetString(arguments, "plantilla_web"),
            Inhabilitar = ToolArguments.GetBool(arguments, "inhabilitar"),
            EsDePrueba = ToolArguments.GetBool(arguments, "es_de_prueba") ?? false
        };

        // Same identity arguments as the account proposal (AliasDatos and the context session),
        // but with ProponerAccesoCuentaAsync and the access DTO.
        var texto = await _maestros.ProponerAccesoCuentaAsync(
            context.Principal.AliasDatos, MaestrosToolJson.Sesion(context), solicitud, cancellationToken).ConfigureAwait(false);

        // Runs only after the access proposal has finished, so both awaits complete in sequence
        // before the reply is built.
        await MaestrosToolJson.EmitirDraftAsync(_maestros, context, cancellationToken).ConfigureAwait(false);
        // The service text is wrapped by ConEstadoDelBorrador and returned as a successful result,
        // just as in the account tool.
        return ToolResult.Ok(MaestrosToolJson.ConEstadoDelBorrador(_maestros, context, texto));
    }
}
