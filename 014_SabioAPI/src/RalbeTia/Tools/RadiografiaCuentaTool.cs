/*
 * Fetches the full sheet of a single account through the maestros service's
 * RadiografiaCuentaAsync, using a text hint, an exact internal number and an optional role. Before
 * the call, the method checks that it has either a non-blank hint or a positive numint, and turns
 * the free-text role into a three-state flag. A found account is rendered with CuentasTexto.Ficha
 * and returned together with its key fields as metadata. When no account comes back, the method
 * returns an error that carries the service's reason, or a default text, plus the candidate
 * accounts if there are any.
 */
using System.Text;
using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Una cuenta por su correo, su CUIT, su nombre o su número interno, con todo lo que hay que
/// saber antes de tocarla: tipo, condición de IVA, vendedor, localidad, límite, cuántos
/// comprobantes tiene y — lo que más se pierde — por qué NO entra al portal.
///
/// Si la cuenta no aparece, devuelve el motivo y las candidatas parecidas.
/// </summary>
public sealed class RadiografiaCuentaTool : IAgentTool
{
    public const string ToolName = "radiografia_cuenta";

    private readonly IMaestrosIAService _maestros;

    public RadiografiaCuentaTool(IMaestrosIAService maestros)
    {
        _maestros = maestros;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Una pista por llamada: un nombre, un CUIT, un correo o un número. Devuelve la ficha\r\n" +
            "completa de esa cuenta: tipo, condición de IVA, vendedor, límite, cuántos\r\n" +
            "comprobantes tiene, si entra al portal y por qué no, y con qué otras cuentas choca el\r\n" +
            "correo en el login.\r\n\r\n" +
            "Si ya tenés el número interno (#N de una lista, de la ficha abierta o del encargo),\r\n" +
            "pasalo en `numint`: trae esa ficha exacta. Si el usuario dijo cliente o proveedor,\r\n" +
            "pasá `rol` y no te mezcla al homónimo del otro lado. Tolera tildes, siglas sin\r\n" +
            "puntos, otro sufijo (SA, SRL), una letra cambiada y cómo suena: lo que no es tal\r\n" +
            "cual vuelve como candidata «parecido», nunca como la ficha.\r\n\r\n" +
            "Si da varias y el encargo ya dice cuál, es ésa: volvé a llamar con `numint`. Si no,\r\n" +
            "devolvé las candidatas para que Selrovik pregunte. Para escribir no hace falta llamarla\r\n" +
            "si ya tenés el número interno: grabar_cuenta y acceso_portal_cuenta traen la ficha.\r\n\r\n" +
            "Para listar un conjunto (\"todos los clientes sin correo\") usá buscar_cuentas.",
        ParametersSchema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject
            {
                ["pista"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "string",
                    ["description"]
                        = "Nombre, razón social, CUIT, correo o número de la cuenta.",
                },
                ["numint"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Número interno exacto (el #N de las fichas). Con esto la pista no hace falta.",
                },
                ["rol"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "deudor (cliente) | acreedor (proveedor) | cualquiera. Default cualquiera.",
                },
            },
        },
        Category = ToolCategory.Datos,
        RequiredCapability = "agent.cuentas",
        // Desde la ficha tiene que resolver qué empresa es la de esa ficha: la información de
        // la cuenta pertenece a ésa.
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 60),
    };

    /// <summary>
    /// The label uses the hint when there is one. For example, pista "abc" gives "Buscando la
    /// cuenta «abc»", and a missing hint falls back to the generic label.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var pista = ToolArguments.GetString(arguments, "pista");
        return string.IsNullOrWhiteSpace(pista) ? "Buscando una cuenta" : $"Buscando la cuenta «{pista}»";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var pista = ToolArguments.GetString(arguments, "pista");
        var numInt = ToolArguments.GetInt(arguments, "numint");
        // A numint of zero or below counts as missing. A blank hint with numint 0 is rejected
        // here, so the service is never called.
        if (string.IsNullOrWhiteSpace(pista) && !(numInt is > 0))
            return ToolResult.Error("Falta la pista: un nombre, un CUIT, un correo, un número o `numint`.");

        // The role is trimmed and lowercased before matching. " Cliente " maps to true,
        // "proveedores" maps to false, and a missing role, "cualquiera" or any other word maps to
        // null.
        bool? esDeudor = (ToolArguments.GetString(arguments, "rol") ?? "").Trim().ToLowerInvariant() switch
        {
            "deudor" or "cliente" or "clientes" => true,
            "acreedor" or "proveedor" or "proveedores" => false,
            _ => null,
        };

        // The hint is passed even when it is blank, because a positive numint alone already passed
        // the check above.
        var (ficha, error, candidatas) = await _maestros.RadiografiaCuentaAsync(
            context.Principal.AliasDatos, pista, numInt, esDeudor, cancellationToken, context.Principal.EsRoot).ConfigureAwait(false);

        // A null sheet is the not-found path, whatever the error holds.
        if (ficha is null)
        {
            var falta = error ?? "No la encontré.";
            // The candidates are added as bullets, so two candidates A and B give "Candidatas:\n-
            // A\n- B". The result is still an error even when candidates are present.
            if (candidatas.Count > 0)
                falta += "\n\nCandidatas:\n- " + string.Join("\n- ", candidatas);
            return ToolResult.Error(falta);
        }

        // The metadata repeats the number, type, portal flag and voucher count from the sheet
        // shown in the text.
        return ToolResult.Ok(CuentasTexto.Ficha(ficha), new Dictionary<string, object>
        {
            ["numint"] = ficha.NumInt,
            ["tipo"] = ficha.Tipo,
            ["entraAlPortal"] = ficha.EntraAlPortal,
            ["movimientos"] = ficha.Movimientos,
        });
    }
}
