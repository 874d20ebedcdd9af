/*
 * Stores a draft reply for a CRM ticket that a human sends later from the portal, together with
 * suggested internal actions. ExecuteAsync checks channel ownership, requires non-empty text,
 * resolves the ticket from arguments or the screen, reads actions either as a JSON array or as
 * pipe-separated lines, and fills the account from the ticket detail when the ticket is found. The
 * draft goes into the proposal store, its id is emitted to the portal as a tool-call fact, and the
 * model gets a markdown summary plus the proposal id and ticket number.
 */
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces.CRM;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// crm_borrador_respuesta — el agente le deja a un humano la carta lista: el texto exacto que
    /// le sirve al cliente y las acciones internas que le podemos justificar. Quién la usa es el
    /// portal, que mete el texto en el input de CrmChat. Nadie lo envía solo — el humano tiene que
    /// apretar enviar. (ADR-049, ADR-050)
    /// </summary>
    public sealed class CrmBorradorRespuestaTool : IAgentTool
    {
        public const string ToolName = "crm_borrador_respuesta";

        private readonly RalbeTiaPropuestaStore _propuestas;
        private readonly ICRMTicketsService _tickets;
        private readonly IConfiguration _configuration;

        public CrmBorradorRespuestaTool(
            RalbeTiaPropuestaStore propuestas,
            ICRMTicketsService tickets,
            IConfiguration configuration)
        {
            _propuestas = propuestas;
            _tickets = tickets;
            _configuration = configuration;

            // The schema is what the model sees; its action enum must match EsTipoConocido,
            // because actions with any other tipo are dropped when parsed.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Guarda el texto literal que le conviene mandar al cliente y las acciones internas\r\n" +
                    "sugeridas (estado, motivo, asignación, escalar). El portal lo carga en el input\r\n" +
                    "de CrmChat como borrador editable. Nadie lo envía: un humano tiene que apretar\r\n" +
                    "enviar. Es tu último paso, cuando ya tenés el texto.\r\n\r\n" +
                    "No la uses para pensar. La usás para dejar el mensaje listo.",
                Category = ToolCategory.Read,
                RequiredCapability = "agent.crm.soporte",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(MaxResultChars: 4000, TimeoutSeconds: 20),
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["texto"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Texto literal para el cliente, en su idioma y registro. Sin jerga interna."
                        },
                        ["ticket"] = new JsonObject { ["type"] = "integer", ["description"] = "Ticket al que anclar el borrador. Si no lo pasás, se toma de la pantalla." },
                        ["acciones"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["description"] = "Acciones internas sugeridas. El agente las aplica con un toque, así que el valor tiene que ser exacto: el nombre del estado, del motivo o del agente tal como figura, o la prioridad de 1 (urgente) a 4 (baja).",
                            ["items"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JsonObject
                                {
                                    ["tipo"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("estado", "motivo", "prioridad", "asignacion", "escalar") },
                                    ["valor"] = new JsonObject { ["type"] = "string", ["description"] = "Estado, motivo, prioridad (1-4) o agente." },
                                    ["porque"] = new JsonObject { ["type"] = "string", ["description"] = "Por qué, en una frase." }
                                },
                                ["required"] = new JsonArray("tipo")
                            }
                        }
                    },
                    ["required"] = new JsonArray("texto")
                }
            };
        }

        public ToolDescriptor Descriptor { get; }

        /// <summary>
        /// Fixed status text shown while the call runs; the arguments are not read.
        /// </summary>
        public string DescribeCall(JsonElement arguments) =>
            "Dejando el borrador de la respuesta";

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // The channel check comes first, so a tenant that does not own the channel gets no
            // store write and no event.
            var rechazo = CrmAgentContexto.RechazarSiNoEsCanal(_configuration, context.Principal);
            if (rechazo is not null) return rechazo;

            var texto = ToolArguments.GetString(arguments, "texto")?.Trim();
            if (string.IsNullOrWhiteSpace(texto))
                return ToolResult.Error("Falta `texto`: el borrador no puede estar vacío.");

            // With no positive ticket in the arguments or on screen the draft is anchored to
            // ticket 0 and the detail lookup below is skipped.
            var ticket = CrmAgentContexto.TicketDe(arguments, context.Screen) ?? 0;
            // A real JSON array is preferred; anything else, including a missing property, is read
            // as a string and parsed line by line, which yields an empty list when absent.
            var acciones = arguments.TryGetProperty("acciones", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? LeerAcciones(arr)
                : ParsearAcciones(ToolArguments.GetString(arguments, "acciones"));

            var propuesta = new CrmRespuestaPropuestaDTO { TicketNumero = ticket, Texto = texto, Acciones = acciones };
            if (ticket > 0)
            {
                var detalle = await _tickets.ObtenerDetalleTicketAsync(ticket).ConfigureAwait(false);
                // If the ticket is not found the account fields keep their defaults and the draft
                // is still saved.
                if (detalle is not null)
                {
                    propuesta.CuentaNumint = detalle.CuentaNumint;
                    // The company name is preferred over the account name whenever it is not
                    // blank.
                    propuesta.CuentaNombre = string.IsNullOrWhiteSpace(detalle.EmpresaNombre) ? detalle.CuentaNombre : detalle.EmpresaNombre;
                }
            }

            // The store keys the draft by tenant alias and user under the kind "crm_respuesta";
            // the returned id is what both the portal event and the tool result carry.
            var propuestaId = _propuestas.Guardar(context.Principal.Alias, context.Principal.Usuario, "crm_respuesta", propuesta);

            // The event goes only to the portal audience, and the actions travel as a JSON string
            // rather than as a nested object.
            await context.Emitter.EmitFactAsync(AgentEventType.ToolCallCompleted, new Dictionary<string, object?>
            {
                ["tipo"] = "crm_respuesta",
                ["propuesta"] = propuestaId,
                ["cuenta"] = propuesta.CuentaNumint,
                ["cuentaDescripcion"] = propuesta.CuentaNombre,
                ["ticket"] = propuesta.TicketNumero,
                ["texto"] = propuesta.Texto,
                ["acciones"] = System.Text.Json.JsonSerializer.Serialize(acciones)
            }, cancellationToken, AgentEventAudience.PortalOnly).ConfigureAwait(false);

            // The returned markdown repeats the text and actions for the model and tells it to
            // copy the same text into its suggested-reply section.
            var sb = new StringBuilder();
            sb.Append("## Borrador listo\n\n");
            sb.Append("El portal muestra el texto en la tarjeta y lo carga en CrmChat. ");
            sb.Append("Nadie lo envía al cliente. Incluí este mismo texto en ## Respuesta sugerida.\n\n");
            sb.Append(texto);
            if (acciones.Count > 0)
            {
                sb.Append("\n\nAcciones sugeridas:\n");
                foreach (var a in acciones)
                {
                    sb.Append("- ").Append(a.Tipo);
                    if (!string.IsNullOrWhiteSpace(a.Valor)) sb.Append(": ").Append(a.Valor);
                    // Example: an action with tipo "prioridad", valor "1" and porque "sin
                    // servicio" prints as "- prioridad: 1 — sin servicio".
                    if (!string.IsNullOrWhiteSpace(a.Motivo)) sb.Append(" — ").Append(a.Motivo);
                    sb.Append('\n');
                }
            }

            var extra = new Dictionary<string, object?> { ["propuesta"] = propuestaId, ["ticket"] = propuesta.TicketNumero };
            return ToolResult.Ok(sb.ToString(), extra);
        }

        private static bool EsTipoConocido(string tipo) =>
            tipo is "estado" or "motivo" or "prioridad" or "asignacion" or "escalar";

        private static List<CrmRespuestaAccionDTO> LeerAcciones(JsonElement arreglo)
        {
            var acciones = new List<CrmRespuestaAccionDTO>();
            foreach (var item in arreglo.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // The tipo is trimmed and lowercased before the check, so "Estado " is accepted as
                // "estado"; objects with no known tipo are skipped without an error.
                var tipo = (Texto(item, "tipo") ?? string.Empty).Trim().ToLowerInvariant();
                if (!EsTipoConocido(tipo)) continue;
                // A blank valor is stored as null, while a missing porque becomes an empty Motivo.
                var valor = Texto(item, "valor")?.Trim();
                acciones.Add(new CrmRespuestaAccionDTO
                {
                    Tipo = tipo,
                    Valor = string.IsNullOrWhiteSpace(valor) ? null : valor,
                    Motivo = Texto(item, "porque")?.Trim() ?? string.Empty
                });
            }
            return acciones;
        }

        private static string? Texto(JsonElement objeto, string nombre)
        {
            if (!objeto.TryGetProperty(nombre, out var valor)) return null;
            // Numbers come back as their raw JSON text, so a priority sent as 2 becomes "2";
            // booleans, objects and nulls read as missing.
            return valor.ValueKind switch
            {
                JsonValueKind.String => valor.GetString(),
                JsonValueKind.Number => valor.GetRawText(),
                _ => null
            };
        }

        // Compatibilidad: el agente también puede pasar acciones como texto "tipo | valor | porque"
        // por línea.
        private static List<CrmRespuestaAccionDTO> ParsearAcciones(string? raw)
        {
            var acciones = new List<CrmRespuestaAccionDTO>();
            if (string.IsNullOrWhiteSpace(raw)) return acciones;
            // TrimEntries also strips a trailing carriage return, so CRLF input splits the same
            // way as LF.
            foreach (var linea in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // At most three parts: in "prioridad | 1 | sin servicio | urgente" the reason
                // keeps "sin servicio | urgente", and a bare "escalar" gives a null Valor and an
                // empty Motivo.
                var p = linea.Split('|', 3, StringSplitOptions.TrimEntries);
                var tipo = p[0].ToLowerInvariant();
                if (!EsTipoConocido(tipo)) continue;
                acciones.Add(new CrmRespuestaAccionDTO
                {
                    Tipo = tipo,
                    Valor = p.Length > 1 && !string.IsNullOrWhiteSpace(p[1]) ? p[1] : null,
                    Motivo = p.Length > 2 ? p[2] : string.Empty
                });
            }
            return acciones;
        }
    }
}
