/*
 * Turns the agent's arguments into a user-change request, sends it to the user service's
 * PrepararWebAsync, and formats the result as text plus a small data dictionary. It refuses first
 * when the context looks at another company. Before the service call, it sends blank email and
 * password and a zero depot as null and parses an optional Activo date. After a successful call,
 * it emits the draft when the service reports one, then builds the reply. The reply text goes
 * through ConEstadoDelBorrador before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Interfaces;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Prepara los cambios de un usuario interno (clave, habilitación, mail, depósito,
/// fecha de Activo, MFA) por <see cref="IUsuariosIAService"/>.
///
/// El login sale de la pista que se pasa. Este Tool no graba: arma la previa y,
/// si queda borrador, lo emite; para grabar está <c>aplicar_usuarios</c>.
/// </summary>
public sealed class PrepararUsuarioWebTool : IAgentTool
{
    public const string ToolName = "preparar_usuario_web";

    /// <summary>
    /// The formats are tried against the whole string with the invariant culture. The unpadded
    /// d/M/yyyy form accepts single-digit day and month, which dd/MM/yyyy rejects.
    /// </summary>
    private static readonly string[] FormatosFecha = { "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy" };

    private readonly IUsuariosIAService _usuarios;

    public PrepararUsuarioWebTool(IUsuariosIAService usuarios)
    {
        Descriptor = new ToolDescriptor
        {
            Name        = ToolName,
            Description =
                "Clave, habilitar, mail, depósito, actividad o MFA de un interno.\r\n" +
                "\"Perdió el celular\" / \"cambió de teléfono\" = reiniciar_mfa.\r\n" +
                "quien/login: cualquier pista (nombre, mail, el de tesorería).\r\n" +
                "El pipeline resuelve el login. No pidas el login.\r\n" +
                "Si pidió clave, pasá clave_plano tal cual. Una fecha de Activo\r\n" +
                "(vigencia de la clave, también futura) va en activo, sin tocar\r\n" +
                "la clave. No graba: entra a la previa. Para grabar:\r\n" +
                "aplicar_usuarios. No toca supervisor.",
            ParametersSchema = new JsonObject
            {
                ["type"]       = "object",
                ["properties"] = new JsonObject
                {
                    ["quien"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Cualquier pista: nombre, mail, apellido, login." },
                    ["login"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Igual que quien." },
                    ["numero"] = new JsonObject { ["type"] = "integer",
                        ["description"] = "Número si no hay login." },
                    ["email"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Mail a grabar si lo pidió o si el actual no sirve." },
                    ["clave_plano"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Clave nueva, tal cual la dijo." },
                    ["deposi"] = new JsonObject { ["type"] = "integer",
                        ["description"] = "Depósito solo si lo pidió o falta uno." },
                    ["habili_libre"] = new JsonObject { ["type"] = "boolean",
                        ["description"] = "true solo si pidió habilitarla / dejarla entrar." },
                    ["refrescar_activo"] = new JsonObject { ["type"] = "boolean",
                        ["description"] = "Clave vencida SIN clave nueva: vuelve a contar 90 días desde hoy. No hace falta con clave_plano: la clave ya deja el acceso en 01/01/2100." },
                    ["activo"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Fecha de Activo que pidió (AAAA-MM-DD o DD/MM/AAAA), también futura: la clave vence 90 días después. No toca la clave. Para varios, una llamada por persona." },
                    ["reiniciar_mfa"] = new JsonObject { ["type"] = "boolean",
                        ["description"] = "Perdió el celular / cambió de teléfono: vuelve a escanear el QR." },
                    ["exento_mfa"] = new JsonObject { ["type"] = "boolean",
                        ["description"] = "Solo si pidió eximirlo (o dejar de eximirlo) del segundo factor." }
                }
            },
            Category               = ToolCategory.Command,
            RequiredCapability     = "agent.usuarios",
            RequiereAlcanceEmpresa = true,
            Limits                 = new ToolLimits(MaxResultChars: 8_000, TimeoutSeconds: 30)
        };
        _usuarios = usuarios;
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
    {
        // Falls back to the generic word "usuario" when the hint arguments give no text.
        string pista = UsuarioToolJson.Pista(arguments, "quien", "login");
        return "Armando el cambio de " + (pista.Length > 0 ? pista : "usuario");
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Runs before the request is built, so nothing reaches the service when the call targets
        // another company.
        ToolResult? otraEmpresa = UsuarioToolJson.SiMiraOtraEmpresa(context);
        if (otraEmpresa is not null) return otraEmpresa;

        // Login carries the raw hint from `quien` or `login`, not a confirmed login. ExentoMfa is
        // the only flag left null when the argument is absent or JSON null, so "not asked" stays
        // distinct from an explicit false.
        var request = new UsuarioPrepararWebRequestDTO
        {
            Login    = UsuarioToolJson.Pista(arguments, "quien", "login"),
            Numero   = UsuarioToolJson.Entero16(arguments, "numero"),
            Email    = UsuarioToolJson.Texto(arguments, "email"),
            ClavePlano = UsuarioToolJson.Texto(arguments, "clave_plano"),
            Deposi     = UsuarioToolJson.Entero16(arguments, "deposi"),
            HabiliLibre     = UsuarioToolJson.Flag(arguments, "habili_libre"),
            RefrescarActivo = UsuarioToolJson.Flag(arguments, "refrescar_activo"),
            ReiniciarMfa    = UsuarioToolJson.Flag(arguments, "reiniciar_mfa"),
            ExentoMfa       = arguments.TryGetProperty("exento_mfa", out JsonElement exento)
                              && exento.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
                                  ? UsuarioToolJson.Flag(arguments, "exento_mfa")
                                  : null
        };
        // Blank email and password and a depot of 0 are sent as null instead of as values. As a
        // consequence, depot 0 cannot be requested through this tool.
        if (string.IsNullOrWhiteSpace(request.Email))      request.Email      = null;
        if (string.IsNullOrWhiteSpace(request.ClavePlano)) request.ClavePlano = null;
        if (request.Deposi == 0)                           request.Deposi     = null;

        string activo = UsuarioToolJson.Texto(arguments, "activo");
        // An empty `activo` leaves request.Activo untouched. A non-empty value that fits none of
        // the formats stops the call before the service is reached.
        if (activo.Length > 0)
        {
            if (!DateTime.TryParseExact(activo, FormatosFecha, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime fecha))
                return ToolResult.Error("La fecha de Activo no se entiende: pasala como AAAA-MM-DD o DD/MM/AAAA.");
            // Only the date part is kept, so the time component is always midnight.
            request.Activo = fecha.Date;
        }

        // The service receives the principal's data alias and the session built from the context,
        // along with the request.
        UsuarioPrepararWebResultDTO dto = await _usuarios.PrepararWebAsync(
            context.Principal.AliasDatos, request, UsuarioToolJson.Sesion(context), cancellationToken).ConfigureAwait(false);

        // On failure, the service's message, or a generic one when it gives none, is passed
        // through RechazoConEstado before being returned as an error.
        if (!dto.Success)
            return ToolResult.Error(UsuarioToolJson.RechazoConEstado(_usuarios, context,
                dto.Mensaje ?? "No se pudo preparar el usuario."));

        // The draft is emitted before the reply text is built, so the draft's state is current
        // when ConEstadoDelBorrador reads it below.
        if (dto.HayBorrador)
            await UsuarioToolJson.EmitirDraftAsync(_usuarios, context, cancellationToken).ConfigureAwait(false);

        var sb = new StringBuilder();
        // The prefix depends only on dto.Aplicado. The list of changes follows the service's
        // message, one line per change.
        sb.Append(dto.Aplicado ? "Listo. " : "Previa. ");
        sb.Append(dto.Mensaje).Append('\n');
        foreach (string cambio in dto.Cambios)
            sb.Append("- ").Append(cambio).Append('\n');
        // The "not saved" note appears only when changes exist and none were applied. A preview
        // with no changes gets no note.
        if (!dto.Aplicado && dto.Cambios.Count > 0)
            sb.Append("No se grabó. Quedó en el borrador de la tarjeta.\n");

        // The data dictionary reports how many changes there were, not their text, next to the
        // applied flag and the resolved number and login.
        return ToolResult.Ok(
            UsuarioToolJson.ConEstadoDelBorrador(_usuarios, context, sb.ToString()),
            new Dictionary<string, object?>
            {
                ["aplicado"] = dto.Aplicado,
                ["numero"]   = dto.Numero,
                ["login"]    = dto.Login,
                ["cambios"]  = dto.Cambios.Count,
            });
    }
}
