/*
 * Builds the text an agent reads for one CRM ticket. ExecuteAsync first lets CrmAgentContexto
 * reject the caller, then takes the ticket number from the arguments or the screen selection, and
 * falls back to ListarRecientesAsync when there is none. With a ticket, it loads the detail, the
 * merged conversation from CrmConversacionTicket, and the state and reason catalogs for the
 * ticket's relation type. It then renders a header, the conversation and both catalogs into one
 * markdown-style string. RenderConversacion trims long threads and counts audios that still lack a
 * transcription, which TranscripcionDe looks for in the message text or in media storage.
 */
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using SabioAPI.RalbeTia.Tools;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Lee un ticket: cabecera, conversación interna+externa en orden y catálogo de
/// estados y motivos válidos.</summary>
public sealed class CrmTicketTool : IAgentTool
{
    /// <summary>
    /// This is the name that the `crm_transcribir_audio` description sends the agent back to when
    /// it speaks of `crm_ticket`.
    /// </summary>
    public const string ToolName = "crm_ticket";

    /// <summary>
    /// The description tells the agent to ask for a number rather than guess, and to send
    /// untranscribed audio to the other tool. The schema's only property is optional. Results are
    /// capped at 14,000 characters and 45 seconds, and the trimming in RenderConversacion helps
    /// stay under that cap.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Lee un ticket de CRM: cabecera, conversación en orden (quién, cuándo, notas"
            + "\r\ninternas marcadas, media descripta) y el catálogo de estados y motivos válidos"
            + "\r\npara ese tipo de relación.\r\n\r\nSi no pasás `ticket`, usa la selección de la pantalla (CrmChat)."
            + " Si tampoco hay"
            + "\r\nselección, lista los tickets recientes y pedí el número: no adivines.\r\n\r\nUn audio"
            + " sin texto no se transcribe acá: aparece como \"audio sin transcribir\r\n(mensaje N)\"."
            + " Para leerlo llamá a `crm_transcribir_audio`.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["ticket"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Número del ticket. Si no lo pasás, se toma de la selección de la pantalla."
                }
            }
        },
        Category = ToolCategory.ReadOnly,
        RequiredCapability = "agent.crm.soporte",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 14_000, TimeoutSeconds: 45)
    };

    /// <summary>
    /// _media is only read here, for stored transcriptions. _bandeja is only passed on to
    /// CrmConversacionTicket, and _configuration only to the channel check.
    /// </summary>
    private readonly ICRMTicketsService _tickets;
    private readonly ICrmMediaStorageService _media;
    private readonly IConfiguration _configuration;
    private readonly IBandejaWhatsAppService _bandeja;

    public CrmTicketTool(
        ICRMTicketsService tickets,
        ICrmMediaStorageService media,
        IConfiguration configuration,
        IBandejaWhatsAppService bandeja)
    {
        _tickets = tickets;
        _media = media;
        _configuration = configuration;
        _bandeja = bandeja;
    }

    public string DescribeCall(JsonElement arguments)
    {
        // A missing, zero or negative ticket gets the generic label, because the pattern `is > 0`
        // is false for null.
        int? n = ToolArguments.GetInt(arguments, "ticket");
        return n is > 0 ? $"Leyendo el ticket {n}" : "Leyendo el ticket abierto";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A rejection from the channel check is returned unchanged, before any ticket data is
        // read.
        ToolResult? rechazo = CrmAgentContexto.RechazarSiNoEsCanal(_configuration, context.Principal);
        if (rechazo is not null) return rechazo;

        // Zero and negative numbers are treated like a missing ticket, so the agent gets a list of
        // recent tickets instead of a guessed one.
        int? ticketNumero = CrmAgentContexto.TicketDe(arguments, context.Screen);
        if (ticketNumero is null or <= 0)
        {
            return await ListarRecientesAsync(cancellationToken);
        }

        TicketDetalleDTO? detalle = await _tickets.ObtenerDetalleTicketAsync(ticketNumero.Value);
        if (detalle is null) return ToolResult.Error($"No existe el ticket {ticketNumero.Value}.");

        List<MensajeChatDTO> mensajes = await CrmConversacionTicket.LeerAsync(
            _tickets, _bandeja, context.Principal.Alias, detalle, cancellationToken);
        // States and reasons are both looked up by the ticket's relation type, so the catalogs
        // listed at the end fit this ticket only.
        List<CrmOpcionDTO> estados = await _tickets.ObtenerEstadosAsync(context.Principal.Alias, detalle.Tiporelacion);
        List<CrmOpcionDTO> motivos = await _tickets.ObtenerMotivosAsync(context.Principal.Alias, detalle.Tiporelacion);

        // The same alias is passed to RenderConversacion, which uses it to key stored
        // transcriptions in media storage.
        string alias = context.Principal.Alias;
        (string conversacion, int omitidos, int audiosPendientes) = RenderConversacion(mensajes, alias);

        // Cabecera: lo mínimo para no crear el ticket equivocado y para hablar con el cliente.
        StringBuilder texto = new();
        texto.Append("## Ticket ").Append(detalle.Numero).Append('\n');
        texto.Append("- Título: ").Append(Vacio(detalle.Titulo)).Append('\n');
        // Names go through Vacio, so a blank name prints "(sin dato)", while the number in
        // parentheses is printed as it is.
        texto.Append("- Estado: ").Append(Vacio(detalle.EstadoNombre)).Append(" (").Append(detalle.EstadoNumero).Append(")\n");
        texto.Append("- Motivo: ").Append(Vacio(detalle.MotivoNombre)).Append(" (").Append(detalle.MotivoNumero).Append(")\n");
        texto.Append("- Tipo: ").Append(Vacio(detalle.TiporelacionNombre)).Append(" (").Append(detalle.Tiporelacion).Append(")\n");
        texto.Append("- Contacto: ").Append(Vacio(detalle.CuentaNombre)).Append(" (cuenta ").Append(detalle.CuentaNumint).Append(")\n");
        // Phone, company, owner and last agent lines appear only when they have a value. The
        // company line also needs EmpresaNumint above zero, which is false when it is null.
        if (!string.IsNullOrWhiteSpace(detalle.CuentaTelefono)) texto.Append("- Teléfono: ").Append(detalle.CuentaTelefono.Trim()).Append('\n');
        if (detalle.EmpresaNumint is > 0)
        {
            texto.Append("- Empresa: ").Append(Vacio(detalle.EmpresaNombre)).Append(" (").Append(detalle.EmpresaNumint).Append(")\n");
        }
        texto.Append("- Contacto agendado: ").Append(detalle.ContactoAgendado ? "sí" : "no").Append('\n');
        if (!string.IsNullOrWhiteSpace(detalle.AgenteNombre))
            texto.Append("- Dueño: ").Append(detalle.AgenteNombre).Append('\n');
        if (!string.IsNullOrWhiteSpace(detalle.UltimoAgenteNombre))
            texto.Append("- Último agente: ").Append(detalle.UltimoAgenteNombre).Append('\n');
        if (!string.IsNullOrWhiteSpace(detalle.Descripcion))
        {
            // Free text from the ticket goes through DatosNoConfiables.Envolver with a label that
            // names the ticket and the section, the same way the conversation does below.
            texto.Append("\n## Descripción\n")
                .Append(DatosNoConfiables.Envolver($"ticket {detalle.Numero}, descripción", detalle.Descripcion.Trim()));
        }

        texto.Append("\n## Conversación\n");
        texto.Append(DatosNoConfiables.Envolver($"ticket {detalle.Numero}, conversación", conversacion));
        // The note tells the agent that the gap is in the middle of the thread. The same count
        // sets `truncated` on the result.
        if (omitidos > 0) texto.Append("\n(").Append(omitidos).Append(" mensajes intermedios omitidos; el primero y los últimos están.)\n");
        // The count comes from RenderConversacion and includes only audios that have a detail
        // number and no transcription.
        if (audiosPendientes > 0)
        {
            texto.Append("\nHay ").Append(audiosPendientes)
                .Append(" audio(s) sin transcribir. Llamá a `crm_transcribir_audio` antes de diagnosticar.\n");
        }

        texto.Append("\n## Estados válidos\n");
        // Each catalog entry prints as "- number: name", which gives the agent the exact numbers
        // to use.
        foreach (CrmOpcionDTO e in estados) texto.Append("- ").Append(e.Numero).Append(": ").Append(e.Nombre).Append('\n');
        texto.Append("\n## Motivos válidos\n");
        foreach (CrmOpcionDTO m in motivos) texto.Append("- ").Append(m.Numero).Append(": ").Append(m.Nombre).Append('\n');

        // "mensajes" is the full count before trimming, so it minus "omitidos" gives the number of
        // messages shown.
        return ToolResult.Ok(texto.ToString(), new Dictionary<string, object?>
        {
            ["ticket"] = detalle.Numero,
            ["cuenta"] = detalle.CuentaNumint,
            ["mensajes"] = mensajes.Count,
            ["omitidos"] = omitidos,
            ["audiosPendientes"] = audiosPendientes
        }, truncated: omitidos > 0);
    }

    /// <summary>Sin ticket abierto: lista los recientes para que el agente pida el número
    /// en vez de adivinar.</summary>
    private async Task<ToolResult> ListarRecientesAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once, up front, because the service call below takes no token.
        cancellationToken.ThrowIfCancellationRequested();
        List<TicketResumenDTO> pagina = await _tickets.ObtenerTodosAsync(null, 30, null);
        // Tickets with no last-movement date sort as DateTime.MinValue, which puts them after
        // every dated ticket. Only the first 15 of the fetched page are kept.
        List<TicketResumenDTO> recientes = pagina
            .OrderByDescending(t => t.FechaUltimoMov ?? DateTime.MinValue)
            .Take(15)
            .ToList();
        // An empty page is returned as an error that still tells the agent to ask the user for the
        // number.
        if (recientes.Count == 0)
        {
            return ToolResult.Error("No hay tickets. Pedile el número al usuario; no adivines.");
        }

        var sb = new StringBuilder();
        sb.Append("No hay un ticket seleccionado. Estos son los más recientes; pedí el número:\n");
        foreach (TicketResumenDTO t in recientes)
        {
            sb.Append("- #").Append(t.Numero).Append(" · ").Append(Vacio(t.CuentaNombre))
                .Append(" · ").Append(Vacio(t.EstadoNombre)).Append(" · ").Append(Vacio(t.Titulo));
            // The date uses Argentine Spanish formatting as day/month hour:minute, and it is left
            // out when the ticket has no date.
            if (t.FechaUltimoMov.HasValue) sb.Append(" · ").Append(t.FechaUltimoMov.Value.ToString("dd/MM HH:mm", CultureInfo.GetCultureInfo("es-AR")));
            sb.Append('\n');
        }

        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?> { ["tickets"] = recientes.Count });
    }

    /// <summary>El primer mensaje (el pedido original) y los últimos 30: los del medio casi
    /// siempre son cola de séquito ("gracias", "dale") y comen el presupuesto sin aportar.
    /// Los audios sin texto no se transcriben acá: un par de notas de voz revientan el techo y el
    /// agente pierde la conversación entera. Se señalan y se manda a
    /// <c>crm_transcribir_audio</c>, que sí cobra y deja la transcripción guardada.</summary>
    private (string conversacion, int omitidos, int audiosPendientes) RenderConversacion(List<MensajeChatDTO> mensajes, string alias)
    {
        // An empty thread still yields a visible placeholder, with both counters at zero.
        if (mensajes.Count == 0) return ("(sin mensajes)\n", 0, 0);
        // Worked example: with 50 messages, maximo is 31 and omitidos is 19. With 20 messages,
        // maximo is 20 and nothing is omitted.
        int maximo = Math.Min(mensajes.Count, 31);
        int omitidos = Math.Max(0, mensajes.Count - maximo);

        var incluidos = new List<MensajeChatDTO>(maximo);
        incluidos.Add(mensajes[0]);
        if (mensajes.Count > 1)
        {
            // desde is never below 1, so the first message is not added twice. With 50 messages,
            // desde is 20, and indexes 20 to 49 join index 0.
            int desde = Math.Max(1, mensajes.Count - 30);
            for (int i = desde; i < mensajes.Count; i++)
            {
                if (i != 0) incluidos.Add(mensajes[i]);
            }
        }

        var sb = new StringBuilder();
        int audiosPendientes = 0;
        // The loop walks the full list and skips messages that were not kept, so the printed order
        // follows the order of mensajes.
        foreach (MensajeChatDTO m in mensajes)
        {
            if (!ReferenceEquals(m, mensajes[0]) && !incluidos.Contains(m)) continue;

            // The internal-note flag takes precedence over the origin, so an internal note written
            // by an agent is still labeled "nota interna".
            string rol = m.EsNotaInterna ? "nota interna"
                : m.OrigenTipo == "cliente" ? "cliente"
                : "agente";
            // The client name falls back to "Cliente" only when it is null. The agent name falls
            // back to "Agente" when it is blank.
            string quien = m.OrigenTipo == "cliente"
                ? m.ClienteNombre ?? "Cliente"
                : string.IsNullOrWhiteSpace(m.AgenteNombre) ? "Agente" : m.AgenteNombre!;

            // Sin fecha no es "no sé desde cuándo": es noticia. Con la fecha cero el agente
            // hablaba de ventanas de 24h y de hilos que llevaban días sin respuesta.
            string fecha = m.FechaHora?.ToString("dd/MM HH:mm", CultureInfo.GetCultureInfo("es-AR")) ?? "?";
            // Only a positive Numero is printed as "mensaje N", which is the detail number that
            // crm_transcribir_audio accepts. Any other value is marked as a channel message.
            sb.Append("- [").Append(fecha).Append("] ").Append(rol).Append(" (").Append(quien)
                .Append(") · ").Append(m.Numero > 0 ? $"mensaje {m.Numero}" : "del canal, no está en el ticket")
                .Append(": ");

            string tipo = (m.TipomediaNombre ?? "texto").Trim();
            // Channel audio has no detail number, so it is not counted as pending. The
            // transcription tool could not be pointed at it.
            if (CrmAgentContexto.EsAudio(tipo) && m.Numero <= 0)
            {
                sb.Append("audio (del canal: se transcribe cuando llegue al ticket)");
            }
            else if (CrmAgentContexto.EsAudio(tipo))
            {
                // A non-blank result from TranscripcionDe means the audio is already transcribed,
                // so it is printed inline. Otherwise the audio is flagged and counted.
                string? transcripcion = TranscripcionDe(m, alias);
                if (string.IsNullOrWhiteSpace(transcripcion))
                {
                    sb.Append("audio sin transcribir (mensaje ").Append(m.Numero).Append(')');
                    if (!CrmAgentContexto.EsPlaceholderDeArchivo(m.Texto) && !string.IsNullOrWhiteSpace(m.Texto))
                        sb.Append(" · caption: ").Append(m.Texto.Trim());
                    audiosPendientes++;
                }
                else
                {
                    sb.Append("audio: ").Append(transcripcion);
                }
            }
            else if (!string.Equals(tipo, "texto", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(tipo))
            {
                sb.Append(tipo);
                if (!CrmAgentContexto.EsPlaceholderDeArchivo(m.Texto) && !string.IsNullOrWhiteSpace(m.Texto))
                    sb.Append(" · ").Append(m.Texto.Trim());
            }
            else
            {
                // Plain text, or a missing type that defaulted to "texto", prints its trimmed text
                // or "(sin texto)".
                sb.Append(string.IsNullOrWhiteSpace(m.Texto) ? "(sin texto)" : m.Texto.Trim());
            }
            sb.Append('\n');
        }

        return (sb.ToString(), omitidos, audiosPendientes);
    }

    /// <summary>La transcripción vive en el propio mensaje: es el producto final de la
    /// herramienta, no trabajo de sobra. Si está, se usa y no se paga de nuevo; si no está y el
    /// archivo existe, lo que falta es llamar a <see cref="CrmTranscribirAudioTool"/>.</summary>
    private string? TranscripcionDe(MensajeChatDTO m, string alias)
    {
        // Text that is not a file placeholder is taken as the transcription itself, and null text
        // yields null here.
        if (!CrmAgentContexto.EsPlaceholderDeArchivo(m.Texto)) return m.Texto?.Trim();
        // For a placeholder, the transcription is read from media storage by alias and detail
        // number. A blank stored value counts as none.
        string? guardada = _media.LeerTranscripcion(alias, m.Numero);
        return string.IsNullOrWhiteSpace(guardada) ? null : guardada.Trim();
    }

    /// <summary>
    /// Returns the trimmed value, or "(sin dato)" for null or whitespace, so every header line
    /// shows something.
    /// </summary>
    private static string Vacio(string? valor) => string.IsNullOrWhiteSpace(valor) ? "(sin dato)" : valor.Trim();
}
