/*
 * Asks an auxiliary language model for two short results about CRM conversations: a three-line
 * closing summary of a ticket, and a triage of unanswered social-channel messages into reason,
 * sale flag, priority, short summary and annoyance flag. Both public operations check Disponible,
 * build a prompt, send it through PedirAsync under a 25-second cap, and post-process the reply.
 * Nearly every failure yields null. ResumirAsync feeds on TranscripcionAsync, which joins ticket
 * movements with their details, swaps in stored audio transcriptions and labels each line by
 * speaker. Every database read opens its own context for the given company alias.
 */
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Providers;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Selrovik trabajando sobre la conversación de un ticket. Dos pedidos cortos al modelo de mantenimiento:
/// clasificar lo que llegó por bandeja y resumir el ticket cuando se cierra. Nacieron para las
/// aristas sociales, pero no atan el resumen a un canal: la moneda común son los mensajes del ticket.
///
/// Si algo falla (sin API key, el modelo no responde, la respuesta no se entiende) devuelven nulo y el
/// CRM sigue sin esa pieza: la IA sobra, la plataforma no. Nunca tumban el procesador.
/// </summary>
public sealed class CrmCopiloto(
    IModelClient modelos,
    IAgentOptionsResolver opciones,
    ISabioDbContextFactory dbFactory,
    ICrmMediaStorageService media,
    IConfiguration configuration) : ICrmCopiloto
{
    /// <summary>
    /// True only when the options are enabled, an auxiliary model is named, and a key exists for
    /// that model. It is re-read from opciones.Current on every access.
    /// </summary>
    public bool Disponible
    {
        get
        {
            RalbeTiaOptions config = opciones.Current;
            return config.Enabled
                && !string.IsNullOrWhiteSpace(config.Modelos.Auxiliar)
                && config.TieneClavePara(config.Modelos.Auxiliar);
        }
    }

    /// <summary>
    /// Sends the newest 80 detail rows of the ticket. It returns null when the copilot is
    /// unavailable, the transcript is empty, the model gives no reply, or fewer than two labelled
    /// lines come back.
    /// </summary>
    public async Task<string?> ResumirAsync(string alias, int ticketNumero, CancellationToken ct = default)
    {
        if (!Disponible) return null;

        var transcripcion = await TranscripcionAsync(alias, ticketNumero, tope: 80, ct);
        // TranscripcionAsync returns an empty string when the ticket has no rows or every row was
        // skipped for lacking text.
        if (string.IsNullOrWhiteSpace(transcripcion)) return null;

        var respuesta = await PedirAsync(
            sistema:
            "Sos Selrovik, el asistente de la mesa de ayuda de un software de gestión (ERP). Te paso la conversación\r\n" +
            "de un ticket de soporte que se acaba de cerrar. Escribí un resumen para que otro agente lo entienda\r\n" +
            "en 10 segundos dentro de unos meses, en castellano rioplatense y sin adornos.\r\n\r\n" +
            "Reglas:\r\n" +
            "- Usá sólo lo que dice la conversación. Si algo no está claro, escribí \"no consta\".\r\n" +
            "- No copies datos sensibles (claves, CUIT completos, tarjetas).\r\n" +
            "- Devolvé exactamente tres renglones, sin nada más:\r\n" +
            "Problema: ...\r\nCausa: ...\r\nSolución: ...",
            pedido: transcripcion,
            alias,
            ct);

        if (respuesta is null) return null;

        // Las tres líneas y un techo: el resumen entra en la tarjeta de un vistazo, no en una página.
        var renglones = respuesta
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(r => r.StartsWith("Problema:", StringComparison.OrdinalIgnoreCase)
                     || r.StartsWith("Causa:", StringComparison.OrdinalIgnoreCase)
                     || r.StartsWith("Solución:", StringComparison.OrdinalIgnoreCase)
                     || r.StartsWith("Solucion:", StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Length > 400 ? r[..400] + "…" : r)
            .ToList();

        // Only lines that start with the three labels survive, and "Solucion:" is accepted without
        // the accent. Two labels are enough. For example, a reply of "Claro:\nProblema: x\nCausa:
        // y\nSolución: z" drops the preamble and returns three lines, while a reply with only
        // "Problema: x" returns null.
        return renglones.Count >= 2 ? string.Join("\n", renglones) : null;
    }

    // ------------------------------------------------------------------
    // Clasificación de lo que entró por una arista social.
    // ------------------------------------------------------------------

    // Red de seguridad para que un pedido al modelo nunca cuelgue.
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Returns null when unavailable or when no messages are given. Exceptions from the catalog
    /// query below are not caught in this method.
    /// </summary>
    public async Task<CrmTriageDTO?> ClasificarAsync(string alias, IReadOnlyList<string> mensajes, CancellationToken ct = default)
    {
        if (!Disponible || mensajes.Count == 0) return null;

        // El catálogo de motivos se lee en este alias. Consulta chica: una conexión liviana por
        // conversación clasificada.
        List<(int Numero, string Nombre, string? Tipo)> motivos;
        // The block disposes the context before the model call, so no connection stays open during
        // the wait of up to 25 seconds.
        await using (SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias))
        {
            // GroupJoin followed by SelectMany with DefaultIfEmpty acts as a left join. Motives
            // without a matching relation type are kept, with Tipo null.
            var lista = await db.Crm_Motivos.AsNoTracking()
                .GroupJoin(db.Crm_Tipo_Relaciones.AsNoTracking(),
                           m => m.Tiporelacion, t => t.Numero,
                           (m, tipos) => new { m, tipos })
                .SelectMany(x => x.tipos.DefaultIfEmpty(),
                            (x, t) => new { x.m.Numero, x.m.Nombre, Tipo = t != null ? t.Nombre : null })
                .ToListAsync(ct);

            // Drops blank names and the "Sin asignar" placeholder and trims names and types. A
            // blank type becomes null. A number the model returns for a dropped motive will later
            // find no match.
            motivos = lista
                .Where(m => !string.IsNullOrWhiteSpace(m.Nombre) && !m.Nombre.Trim().Equals("Sin asignar", StringComparison.OrdinalIgnoreCase))
                .Select(m => (m.Numero, m.Nombre.Trim(), string.IsNullOrWhiteSpace(m.Tipo) ? (string?)null : m.Tipo.Trim()))
                .ToList();
        }

        // Más allá de 60 la lista estorba: el clasificador debería devolver igual el resumen y la
        // prioridad aunque dejara el motivo en nulo.
        var opciones = new System.Text.StringBuilder("Motivos posibles (número: nombre (tipo)):\n");
        // Takes the first 60 motives in the order the query returned them. Each one becomes a line
        // such as "7: Facturación (Soporte)".
        foreach (var (numero, nombre, tipo) in motivos.Take(60))
        {
            opciones.Append(numero).Append(": ").Append(nombre);
            if (tipo is not null) opciones.Append(" (").Append(tipo).Append(')');
            opciones.Append('\n');
        }

        opciones.Append("\nLo que escribió el contacto (del más viejo al más nuevo):\n");
        // TakeLast(12) keeps the newest twelve and preserves their order, which assumes the caller
        // passes messages oldest first.
        foreach (var m in mensajes.TakeLast(12))
        {
            // Each message is cut to 600 characters plus an ellipsis.
            opciones.Append("- ").Append(m.Length > 600 ? m[..600] + "…" : m).Append('\n');
        }

        var respuesta = await PedirAsync(
            sistema:
            "Sos Selrovik, el asistente del CRM de una empresa. Un contacto escribió (por WhatsApp, Instagram o\r\n" +
            "Facebook) y todavía nadie lo atendió. Clasificalo para que el agente sepa de qué se trata antes de\r\n" +
            "abrirlo. No le respondas al contacto.\r\n\r\n" +
            "\"venta\" es true si quiere comprar o averigua para comprar (precio, presupuesto, stock, una demo, cómo\r\n" +
            "pagar, un pedido); false si tiene un problema, una consulta de uso o un reclamo.\r\n" +
            "Prioridad: 1 = urgente (no puede facturar, vender o trabajar; caída general), 2 = alta (algo\r\n" +
            "importante no anda pero tiene cómo seguir, o una venta por cerrarse: pregunta cómo pagar o confirma),\r\n" +
            "3 = normal (consulta, pedido de precio o problema puntual), 4 = baja (sugerencia, saludo, algo que\r\n" +
            "puede esperar). Ante la duda, 3.\r\n" +
            "\"molesto\" es true sólo si el contacto está enojado, se queja de la atención o dice que es un\r\n" +
            "reclamo repetido.\r\n\r\n" +
            "Devolvé SÓLO un JSON, sin nada más:\r\n" +
            "{\"motivo\": <número de la lista o null>, \"venta\": <true|false>, \"prioridad\": <1 a 4>, " +
            "\"resumen\": \"<de qué se trata, hasta 90 caracteres>\", \"molesto\": <true|false>}",
            pedido: opciones.ToString(),
            alias,
            ct);

        if (respuesta is null) return null;

        try
        {
            // Algún modelo le pone texto antes del JSON aunque se le pida que no.
            int inicio = respuesta.IndexOf('{');
            // The slice runs from the first '{' to the last '}'. For example, "Listo: {\"motivo\":
            // 7} ¡Suerte!" yields just the object.
            int fin = respuesta.LastIndexOf('}');
            // The reply is rejected when either brace is missing or the closing brace comes before
            // the opening one.
            if (inicio < 0 || fin <= inicio) return null;

            // Matching is case-insensitive, so the prompt's lowercase keys bind to the PascalCase
            // properties.
            var leido = JsonSerializer.Deserialize<TriageModelo>(respuesta[inicio..(fin + 1)], Json);
            // A triage with no summary is discarded entirely, even if the other fields parsed.
            if (leido is null || string.IsNullOrWhiteSpace(leido.Resumen)) return null;

            // When nothing matches, FirstOrDefault gives a default tuple with Numero 0. The > 0
            // tests below therefore turn an unknown or null motive into null.
            var coincidencia = motivos.FirstOrDefault(m => m.Numero == leido.Motivo);
            var resumen = leido.Resumen.Trim();

            // A priority that is missing or outside 1–4 falls back to 3, so 7 becomes 3. The
            // summary is cut to 120 characters plus an ellipsis. Fecha is the server's local time.
            return new CrmTriageDTO
            {
                MotivoNumero = coincidencia.Numero > 0 ? coincidencia.Numero : null,
                MotivoNombre = coincidencia.Numero > 0 ? coincidencia.Nombre : null,
                EsVenta = leido.Venta,
                Prioridad = leido.Prioridad is >= 1 and <= 4 ? leido.Prioridad.Value : 3,
                Resumen = resumen.Length > 120 ? resumen[..120] + "…" : resumen,
                Molesto = leido.Molesto,
                Fecha = DateTime.Now,
            };
        }
        catch (JsonException)
        {
            // Any other exception is left to propagate.
            return null;
        }
    }

    /// <summary>
    /// Mirrors the JSON requested in the prompt. Venta stays null when absent. Molesto is a plain
    /// bool, so a missing key reads as false, and a JSON null makes deserialization throw, which
    /// ends in the JsonException branch.
    /// </summary>
    private sealed class TriageModelo
    {
        public int? Motivo { get; set; }
        public bool? Venta { get; set; }
        public int? Prioridad { get; set; }
        public string? Resumen { get; set; }
        public bool Molesto { get; set; }
    }

    // ------------------------------------------------------------------
    // La conversación de un ticket tal como Selrovik la lee.
    // ------------------------------------------------------------------

    // La conversación del ticket tal como la ve el agente, del más viejo al más nuevo. Audio → su letra.
    // Devuelve vacío si el ticket no tiene mensajes.
    public async Task<string?> TranscripcionAsync(string alias, int ticketNumero, int tope = 60, CancellationToken ct = default)
    {
        // Reads the configured id that marks client-side messages. It falls back to 1111 when the
        // setting is missing or not an integer.
        int agenteIA = int.TryParse(configuration["Settings:SabioIA:WhatsApp:AgenteIAId"], out int n) ? n : 1111;
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

        // Inner-joins movements with their details for the ticket and sorts newest first. That way
        // Take(tope) keeps the latest rows. Each detail row uses one slot, so a movement with
        // three details takes three.
        var filas = await db.Crm_Mov_Relaciones.AsNoTracking()
            .Join(db.Crm_Det_Mov_Relaciones.AsNoTracking(),
                  mov => mov.Numero, det => det.Movrelacion,
                  (mov, det) => new { mov, det })
            .Where(x => x.mov.Relacion == ticketNumero)
            .OrderByDescending(x => x.mov.Fechahora).ThenByDescending(x => x.mov.Numero)
            .Select(x => new
            {
                x.det.Numero,
                x.mov.Fechahora,
                x.mov.Agente,
                x.mov.Interno,
                x.det.Texto,
                x.det.Tipomedia,
            })
            .Take(tope)
            .ToListAsync(ct);

        // Returns an empty string rather than null, so callers test for blank.
        if (filas.Count == 0) return string.Empty;

        // Loads every agent's name once for labelling. A null name becomes an empty string.
        var agentes = await db.Crm_Agentes.AsNoTracking()
            .Select(a => new { a.Numero, a.Nombre })
            .ToDictionaryAsync(a => a.Numero, a => (a.Nombre ?? string.Empty).Trim(), ct);

        var conversacion = new System.Text.StringBuilder();
        // Re-sorts the trimmed set oldest first for reading, breaking ties by detail number.
        foreach (var f in filas.OrderBy(f => f.Fechahora).ThenBy(f => f.Numero))
        {
            var texto = f.Texto?.Trim();

            // Si el mensaje tiene una transcripción guardada, ésa es su letra.
            var letra = media.LeerTranscripcion(alias, f.Numero);
            // A stored transcription replaces the row's text and is prefixed "(audio) ".
            if (!string.IsNullOrWhiteSpace(letra))
                texto = "(audio) " + letra.Trim();

            // Rows with neither text nor transcription are skipped, so they leave no line.
            if (string.IsNullOrWhiteSpace(texto)) continue;

            // The internal flag takes precedence over the sender. The configured id is labelled
            // "Cliente", and anyone else becomes "Agente" plus a name. For an agent missing from
            // the dictionary, the trailing space is trimmed, leaving just "Agente".
            var quien = f.Interno is > 0 ? "Nota interna"
                      : f.Agente == agenteIA ? "Cliente"
                      : $"Agente {agentes.GetValueOrDefault(f.Agente, string.Empty)}".Trim();

            // Each message is capped at 800 characters plus an ellipsis.
            if (texto.Length > 800) texto = texto[..800] + "…";
            // A null Fechahora produces "[] " because appending a null string adds nothing.
            conversacion.Append('[').Append(f.Fechahora?.ToString("dd/MM HH:mm")).Append("] ")
                        .Append(quien).Append(": ").Append(texto).Append('\n');
        }

        return conversacion.ToString();
    }

    // ------------------------------------------------------------------
    // El pedido y la respuesta.
    // ------------------------------------------------------------------

    private async Task<string?> PedirAsync(string sistema, string pedido, string alias, CancellationToken ct)
    {
        try
        {
            // The linked source cancels when either the caller's token fires or Espera elapses,
            // whichever comes first.
            using var tope = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tope.CancelAfter(Espera);

            // Uses the auxiliary model with one user message, a 1500-token output ceiling and low
            // thinking effort.
            ModelOneShotResult r = await ModelOneShot.CompleteAsync(modelos, new ModelRequest
            {
                Model = opciones.Current.Modelos.Auxiliar,
                System = sistema,
                Messages = [ModelMessage.UserText(pedido)],
                MaxOutputTokens = 1500,
                ThinkingEffort = "low",
            }, tope.Token);

            // A blank reply counts as no answer.
            return string.IsNullOrWhiteSpace(r.Text) ? null : r.Text.Trim();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired. If the caller cancelled, the exception
            // propagates instead.
            MyLogger.logger.Warning("CRM · Selrovik tardó más de {Segundos} s (empresa {Alias})", Espera.TotalSeconds, alias);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure is logged with its exception. Cancellation is excluded so that the
            // caller's cancellation is not swallowed.
            MyLogger.logger.Warning(ex, "CRM · Selrovik no pudo responder (empresa {Alias})", alias);
            return null;
        }
    }

    /// <summary>
    /// Shared by every deserialization in ClasificarAsync.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
