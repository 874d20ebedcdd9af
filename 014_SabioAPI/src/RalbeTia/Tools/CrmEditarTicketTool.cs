/*
 * Edits one CRM ticket and touches only the fields that appear in the arguments. ExecuteAsync
 * first rejects callers outside the channel, then finds the ticket from the arguments or the
 * screen and loads its detail once. It applies changes in a fixed order: title, description and
 * reason in one call, then state, priority, delegation, contact linking and an internal note. Each
 * step either adds to `cambios` or records a reason in `problemas`, so one bad field does not stop
 * the others. Both lists are merged into a single reply line. The reply is Ok only when at least
 * one change went through.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services;
using QuataTia.DTOs.CRM;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// el agente cambia lo que le digan del ticket, y nada de lo que no le digan: un
/// estado no se reabre solo, un motivo no se inventa.
/// </summary>
public sealed class CrmEditarTicketTool(
    ICRMTicketsService tickets,
    ISabioDbContextFactory dbFactory,
    IHttpContextAccessor http,
    IConfiguration configuration) : IAgentTool
{
    public const string ToolName = "crm_editar_ticket";

    private ICRMTicketsService _tickets = tickets;
    private ISabioDbContextFactory _dbFactory = dbFactory;
    private IHttpContextAccessor _http = http;
    private IConfiguration _configuration = configuration;

    /// <summary>
    /// The schema has no required list, so every argument is optional and ExecuteAsync decides what
    /// is missing or invalid.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Cambia un ticket del CRM, SÓLO lo que el usuario pide: \"cambiale el título\", \"sumá a la descripción que…\",\r\n\"pasalo a En curso\", \"ponelo urgente\", \"asignáselo a Patricia\", \"dejá una nota interna\", \"agendá a Juan en la\r\nempresa\". Sin `ticket`, usa el abierto en el chat del CRM. Los estados y motivos válidos los da `crm_ticket`.\r\n- titulo: el título nuevo.\r\n- descripcion: la descripción nueva, entera (reemplaza la que hay). Para sumar sin borrar: agregar_descripcion.\r\n- motivo: nombre del motivo (\"Mejora\").\r\n- estado: nombre del estado (\"En curso\", \"Finalizado\"). Reabrir uno cerrado pide motivo_estado.\r\n- prioridad: urgente, alta, normal o baja.\r\n- asignar_a: el agente que lo pasa a atender (queda la huella de que se lo pasaste).\r\n- nota: una nota interna para el equipo (el cliente no la ve).\r\n- contacto: la persona del cliente que lo reporta, con nombre y teléfono: queda agendada en la empresa.\r\nContestá en una línea qué cambió.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["ticket"] = new JsonObject { ["type"] = "integer", ["description"] = "Número del ticket (sin él, el abierto en el CRM)." },
                ["titulo"] = new JsonObject { ["type"] = "string", ["description"] = "Título nuevo." },
                ["descripcion"] = new JsonObject { ["type"] = "string", ["description"] = "Descripción nueva, entera." },
                ["agregar_descripcion"] = new JsonObject { ["type"] = "string", ["description"] = "Texto que se suma al final de la descripción." },
                ["motivo"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre del motivo." },
                ["estado"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre del estado." },
                ["motivo_estado"] = new JsonObject { ["type"] = "string", ["description"] = "Por qué se reabre, si se reabre un ticket cerrado." },
                ["prioridad"] = new JsonObject { ["type"] = "string", ["description"] = "urgente, alta, normal o baja." },
                ["asignar_a"] = new JsonObject { ["type"] = "string", ["description"] = "Agente que lo pasa a atender." },
                ["nota"] = new JsonObject { ["type"] = "string", ["description"] = "Nota interna para el equipo." },
                ["contacto"] = new JsonObject { ["type"] = "string", ["description"] = "Persona que lo reporta: nombre y teléfono." }
            }
        },
        Category = ToolCategory.Write,
        RequiredCapability = "agent.crm.soporte",
        Grupo = GruposDeTools.Diagnostico,
        RequiereAlcanceEmpresa = true,
        Transversal = true,
        Limits = new ToolLimits(2000, 45),
    };

    public string DescribeCall(JsonElement arguments)
    {
        // A missing, zero or negative ticket gives the generic label, e.g. 0 gives "Cambiando el
        // ticket abierto", even though ExecuteAsync may still find one from the screen.
        int? ticket = ToolArguments.GetInt(arguments, "ticket");
        return ticket is > 0 ? $"Cambiando el ticket {ticket}" : "Cambiando el ticket abierto";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A non-null result means the caller is rejected; it is returned as is, before any ticket
        // lookup.
        ToolResult? sinCanal = CrmAgentContexto.RechazarSiNoEsCanal(_configuration, context.Principal);
        if (sinCanal != null)
        {
            return sinCanal;
        }

        string alias = context.Principal.Alias;
        // A null from TicketDe becomes 0, so "no ticket" and a non-positive number end in the same
        // error.
        int ticket = CrmAgentContexto.TicketDe(arguments, context.Screen) ?? 0;
        if (ticket <= 0)
        {
            return ToolResult.Error("¿Qué ticket? Pedile el número (o que lo abra en el chat del CRM).");
        }

        // This snapshot is the base for the description append and for the "already in that state"
        // and "already attends it" checks; it is not reloaded after earlier steps in this call.
        TicketDetalleDTO? detalle = await _tickets.ObtenerDetalleTicketAsync(ticket);
        if (detalle == null)
        {
            return ToolResult.Error($"No existe el ticket {ticket}.");
        }

        List<string> cambios = new();
        List<string> problemas = new();
        // One context is created per call for the caller's alias and disposed in the finally
        // block, even when a service call throws; only the agent lookups use it.
        SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        try
        {
            (int miAgente, string miNombre) = await CrmTicketComun.AgenteDeQuienPideAsync(db, _http.HttpContext, cancellationToken);
            // Notes are signed by the requesting agent when one is resolved (id > 0); otherwise by
            // the configured id, or 1111 when the setting is absent.
            int autor = miAgente > 0
                ? miAgente
                : _configuration.GetValue<int>("Settings:SabioIA:WhatsApp:AgenteIAId", 1111);

            string? titulo = Argumento("titulo");
            string? descripcion = Argumento("descripcion");
            string? agregarDesc = Argumento("agregar_descripcion");
            // The base for appending is the new `descripcion` if given in the same call, otherwise
            // the current one. Example: current "Falla login  " plus "También en móvil" gives
            // "Falla login\n\nTambién en móvil". A blank base yields only the appended text.
            // Either way `descripcion` becomes non-null, which triggers the update below.
            if (agregarDesc != null)
            {
                descripcion = string.IsNullOrWhiteSpace(descripcion ?? detalle.Descripcion)
                    ? agregarDesc
                    : (descripcion ?? detalle.Descripcion)!.TrimEnd() + "\n\n" + agregarDesc;
            }

            // Read here but applied only after state, priority and delegation.
            string? contacto = Argumento("contacto");

            int? motivo = null;
            string? nombreMotivo = Argumento("motivo");
            if (nombreMotivo != null)
            {
                // Reasons are fetched for the ticket's Tiporelacion. An unmatched name leaves
                // `motivo` null and reports the available names instead.
                List<CrmOpcionDTO> motivos = await _tickets.ObtenerMotivosAsync(alias, detalle.Tiporelacion);
                CrmOpcionDTO? elegido = Elegir(motivos, nombreMotivo);
                if (elegido != null)
                {
                    motivo = elegido.Numero;
                }
                else
                {
                    problemas.Add($"no encontré el motivo «{nombreMotivo}» (hay: {string.Join(", ", motivos.Select((CrmOpcionDTO x) => x.Nombre))})");
                }
            }

            // One combined update. Title and reason go as null when not given, while the
            // description always goes as either the new text or the current one.
            if (titulo != null || descripcion != null || motivo != null)
            {
                string? nueva = descripcion ?? detalle.Descripcion;
                // A null description is not cut. Above 1024 characters it is stored as the first
                // 1023 plus "…", 1024 in total; e.g. 1500 characters becomes 1023 + "…". The full
                // text is then posted as a message by `autor`.
                bool cortada = nueva?.Length > 1024;
                await _tickets.ActualizarTicketInfoAsync(
                    alias, ticket, titulo, cortada ? nueva![..1023] + "…" : nueva, motivo);
                if (cortada)
                {
                    await _tickets.EnviarMensajeAgenteAsync(ticket, "Descripción completa:\n\n" + nueva, autor, true);
                }

                if (titulo != null)
                {
                    cambios.Add("título «" + titulo + "»");
                }
                if (descripcion != null)
                {
                    cambios.Add(cortada ? "descripción (la entera quedó como nota interna)" : "descripción");
                }
                if (motivo != null)
                {
                    // Echoes the name as the user wrote it, not the matched option's name.
                    cambios.Add("motivo " + Argumento("motivo"));
                }
            }

            string? nombreEstado = Argumento("estado");
            if (nombreEstado != null)
            {
                // States are fetched for the ticket's Tiporelacion. Choosing the current state
                // changes nothing and reports nothing.
                List<CrmOpcionDTO> estados = await _tickets.ObtenerEstadosAsync(alias, detalle.Tiporelacion);
                CrmOpcionDTO? estado = Elegir(estados, nombreEstado);
                if (estado == null)
                {
                    problemas.Add($"no encontré el estado «{nombreEstado}» (hay: {string.Join(", ", estados.Select((CrmOpcionDTO x) => x.Nombre))})");
                }
                else if (estado.Numero != detalle.EstadoNumero)
                {
                    try
                    {
                        // An InvalidOperationException from the service becomes a reported problem
                        // and the remaining edits still run. Other exceptions propagate, after the
                        // finally block disposes the context.
                        await _tickets.CambiarEstadoTicketAsync(ticket, estado.Numero, Argumento("motivo_estado"));
                        cambios.Add("estado " + estado.Nombre);
                    }
                    catch (InvalidOperationException ex)
                    {
                        problemas.Add("el estado no cambió: " + ex.Message);
                    }
                }
            }

            string? prioridad = Argumento("prioridad");
            if (prioridad != null)
            {
                // Matching is done on the normalized text, giving codes 1 to 4. Anything else is
                // reported, and the reply echoes the input in lower case.
                int? codigo = CrmTicketComun.Normalizar(prioridad) switch
                {
                    "urgente" => 1,
                    "alta" => 2,
                    "normal" => 3,
                    "baja" => 4,
                    _ => null,
                };
                if (codigo == null)
                {
                    problemas.Add($"la prioridad «{prioridad}» no existe (urgente, alta, normal o baja)");
                }
                else
                {
                    await _tickets.CambiarPrioridadAsync(ticket, codigo);
                    cambios.Add("prioridad " + prioridad.ToLowerInvariant());
                }
            }

            string? asignacion = Argumento("asignar_a");
            if (asignacion != null)
            {
                (int agente, string nombreDelAgente, string? error) = await CrmTicketComun.AgentePorNombreAsync(db, asignacion, cancellationToken);
                if (error != null)
                {
                    problemas.Add(error);
                }
                else if (agente != detalle.AgenteNumero)
                {
                    await _tickets.DelegarTicketAsync(ticket, agente);
                    cambios.Add("lo atiende " + nombreDelAgente);
                }
            }

            if (contacto != null)
            {
                // The contact is linked to the ticket's company when its number is positive,
                // otherwise to the ticket's account.
                int empresa = detalle.EmpresaNumint is > 0 ? detalle.EmpresaNumint!.Value : detalle.CuentaNumint;
                (string nombreContacto, string? telefono) = CrmTicketComun.ParsearContacto(contacto);
                // Without a phone, nothing is linked.
                if (telefono == null)
                {
                    problemas.Add("para agendar al contacto hace falta su teléfono");
                }
                else
                {
                    try
                    {
                        await _tickets.VincularContactoAEmpresaAsync(0, empresa, telefono, nombreContacto);
                        cambios.Add(nombreContacto + " agendado en " + (detalle.EmpresaNombre ?? detalle.CuentaNombre));
                    }
                    catch (InvalidOperationException ex)
                    {
                        problemas.Add($"no se pudo agendar a {nombreContacto}: {ex.Message}");
                    }
                }
            }
            string? nota = Argumento("nota");
            if (nota != null)
            {
                // Posted with the same flag as the full-description copy and attributed to
                // `autor`.
                await _tickets.EnviarMensajeAgenteAsync(ticket, nota, autor, true);
                cambios.Add("nota interna");
            }

            // Reached only when no recognized argument was given at all; if only problems exist,
            // the reply below is still built and returned as an error.
            if (cambios.Count == 0 && problemas.Count == 0)
            {
                return ToolResult.Error("No me dijiste qué cambiar del ticket.");
            }

            // Example reply: "Ticket #12: cambié título «X», prioridad alta. Ojo: no encontré el
            // estado «Y» (hay: …)."
            StringBuilder sb = new($"Ticket #{ticket}");
            sb.Append(cambios.Count > 0 ? ": cambié " + string.Join(", ", cambios) + "." : ": no cambié nada.");
            if (problemas.Count > 0)
            {
                sb.Append(" Ojo: ").Append(string.Join("; ", problemas)).Append('.');
            }
            return cambios.Count > 0 ? ToolResult.Ok(sb.ToString()) : ToolResult.Error(sb.ToString());
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync();
            }
        }

        string? Argumento(string clave)
        {
            // Values are trimmed and empty or whitespace becomes null, so a blank argument counts
            // as absent everywhere above.
            string? valor = ToolArguments.GetString(arguments, clave)?.Trim();
            return valor is { Length: > 0 } ? valor : null;
        }
    }

    /// <summary>
    /// El valor exacto o, si la frase es una parte sin ambigüedad, ése. «Mejora»
    /// por «Mejora de Producto».
    /// </summary>
    private static CrmOpcionDTO? Elegir(List<CrmOpcionDTO> opciones, string nombre)
    {
        // Both sides go through the same normalization before comparing, so the exact match is on
        // normalized names.
        string buscado = CrmTicketComun.Normalizar(nombre);
        CrmOpcionDTO? exacto = opciones.FirstOrDefault((CrmOpcionDTO o) => CrmTicketComun.Normalizar(o.Nombre) == buscado);
        if (exacto != null)
        {
            return exacto;
        }
        // A partial match counts only when exactly one option contains the text. With "Mejora"
        // against "Mejora de Producto" and "Mejora de Proceso" there are two hits, so null is
        // returned and the caller lists the options.
        List<CrmOpcionDTO> parciales = opciones.Where((CrmOpcionDTO o) => CrmTicketComun.Normalizar(o.Nombre).Contains(buscado)).ToList();
        return parciales.Count == 1 ? parciales[0] : null;
    }
}
