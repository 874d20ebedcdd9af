/*
 * Builds an email (new, reply, reply-all or forward) from the agent's arguments and leaves it for
 * the user to send; nothing here sends mail. ExecuteAsync checks the mode, the message link,
 * recipients, text and attachments, then picks the mailbox. It builds one MailEnviarRequestDTO
 * with Borrador = true and checks it with MailReglas.ValidarEnvio. When nobody can approve it
 * (WhatsApp, an "mcp:" session or a background job), it goes through mail.EnviarAsync into the
 * account's Drafts. Otherwise it is saved as a chat card with tarjetas.Guardar and announced with
 * a "mail" fact event, after CompletarRespuestaAsync fills the subject and people from the
 * original. Problems come back as ToolResult errors worded for the model, so it can ask the user
 * instead of guessing.
 */
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Mail;
using SabioAPI.RalbeTia.WhatsApp;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// <c>mail_borrador</c>: arma un mail (nuevo, respuesta o reenvío) para que el usuario lo revise y
/// lo mande él; el agente nunca lo manda.
///
/// en el chat del portal queda en una tarjeta que el usuario retoca y manda con Enviar. cuando no
/// hay quién apruebe — el chat de WhatsApp, una llamada <c>mcp:</c> o un agente corriendo de fondo
/// (<see cref="TrabajoDeFondoTool"/>) — queda directo en Borradores de su cuenta.
///
/// un nombre en «para» o «cc» se busca entre las sugerencias de contactos del correo; con más de
/// uno encontrado el agente le pregunta cuál.
/// </summary>
public sealed class MailBorradorTool(IAgendaMailService mail, AgendaSelrovikService selrovik,
    SelrovikCanalTurno canal, SelrovikMailService tarjetas, ArchivosSelrovikStore archivos) : IAgentTool
{
    public const string ToolName = "mail_borrador";
    /// <summary>
    /// The description is the text the model reads when deciding how to call the tool. The schema
    /// lists no required properties, so each "mandatory" field is enforced by hand in ExecuteAsync.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Prepara un mail (nuevo, respuesta o reenvío) para que el usuario lo mande. En el chat del portal le aparece\r\n" +
            "en una tarjeta que puede retocar (para, cc, asunto, texto, firma, adjuntos) y lo manda ÉL con Enviar, o lo\r\n" +
            "deja en Borradores: vos no mandás mails. Nunca digas \"lo mandé\" ni \"enviado\": decí que lo tiene listo para\r\n" +
            "revisar y mandar. Por WhatsApp (o fuera del portal) queda directo en la carpeta Borradores de su cuenta.\r\n" +
            "Para \"mandale a Juan que…\", \"respondele que sí, pero el jueves\", \"reenviáselo a contaduría\", \"armame un\r\n" +
            "mail para… diciendo…\", \"mandale el Excel a Ana\". `modo`: nuevo | responder (al remitente) |\r\n" +
            "responder_todos | reenviar. Para responder o reenviar, `mail` es el link del mensaje (de mail_buscar o\r\n" +
            "mail_leer, tal cual); leelo antes con mail_leer si no sabés qué dice. Al responder, el mensaje anterior va\r\n" +
            "citado abajo solo y los destinatarios y el asunto salen del original: no los mandes salvo que pida\r\n" +
            "cambiarlos.\r\n" +
            "`texto`: el cuerpo, en texto plano (sin HTML ni Markdown), con saludo sólo si lo suele usar o lo pidió (la\r\n" +
            "firma de su cuenta la pone la tarjeta), en su tono, corto y claro. Escribí lo que el usuario dijo, no\r\n" +
            "inventes datos, montos, fechas ni compromisos. `para`/`cc`: direcciones o nombres; un nombre se busca entre\r\n" +
            "la gente con la que se escribió, el equipo y los clientes, y si coincide con varios te devuelve las\r\n" +
            "opciones para preguntarle. `adjuntar`: archivos de esta charla por nombre: los que mandó el usuario en\r\n" +
            "este mensaje (\"todos\" = todos ésos) o los que generaste con generar_archivo o generar_documento. `desde`: con qué cuenta sale\r\n" +
            "un mail nuevo, si tiene varias.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["modo"] = AgendaToolComun.Campo("string",
                    "nuevo | responder | responder_todos | reenviar. Default: responder si viene `mail`, nuevo si no."),
                ["mail"] = AgendaToolComun.Campo("string",
                    "Responder o reenviar: el link del mensaje, tal cual lo devolvió mail_buscar o mail_leer."),
                ["texto"] = AgendaToolComun.Campo("string",
                    "El cuerpo, en texto plano, con saltos de línea. Al responder, va arriba de lo citado."),
                ["asunto"] = AgendaToolComun.Campo("string",
                    "Asunto. Obligatorio en uno nuevo; al responder o reenviar, sólo si pide cambiarlo."),
                ["para"] = AgendaToolComun.Textos(
                    "Destinatarios: direcciones (\"juan@empresa.com\", \"Juan Pérez <juan@empresa.com>\") o nombres " +
                    "(\"Juan Pérez\", \"Ferretería López\"). Obligatorio en uno nuevo y al reenviar."),
                ["cc"] = AgendaToolComun.Textos("Con copia: direcciones o nombres."),
                ["adjuntar"] = AgendaToolComun.Textos(
                    "Archivos de esta charla, por nombre: los que mandó el usuario en este mensaje (\"todos\") " +
                    "o los que generaste."),
                ["desde"] = AgendaToolComun.Campo("string",
                    "Mail nuevo: la dirección de la cuenta desde la que sale, si tiene varias. Sin esto, " +
                    "su cuenta principal."),
            },
        },
        Category = ToolCategory.App,
        RequiredCapability = "agent.agenda",
        Grupo = GruposDeTools.Mail,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(3000, 60),
    };

    /// <summary>
    /// Every call gets the same label; the arguments are not looked at.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Preparando el mail";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // When Cortar hands back a result, the tool stops and returns that result as it is, before
        // reading any argument.
        var cortado = AgendaToolComun.Cortar(selrovik, context, graba: true);
        if (cortado is not null)
        {
            return cortado;
        }

        // el link del mensaje que se está respondiendo o reenviando: de ahí salen el buzón y el id
        // del mensaje.
        var referencia = MailToolComun.DelLink(ToolArguments.GetString(arguments, "mail"));

        // Maps the free-text mode and its accepted synonyms to MailModo. With no mode, the
        // presence of a link decides: a link gives Responder, no link gives Nuevo. Any other word
        // maps to null and is rejected just below.
        var modo = AgendaToolComun.Normal(ToolArguments.GetString(arguments, "modo")) switch
        {
            "nuevo" => QuataTia.DTOs.Agenda.MailModo.Nuevo,
            "responder" or "respuesta" => QuataTia.DTOs.Agenda.MailModo.Responder,
            "responder_todos" or "responder todos" or "responder a todos" => QuataTia.DTOs.Agenda.MailModo.ResponderTodos,
            "reenviar" or "reenvio" => QuataTia.DTOs.Agenda.MailModo.Reenviar,
            null or "" => referencia.HasValue ? QuataTia.DTOs.Agenda.MailModo.Responder : QuataTia.DTOs.Agenda.MailModo.Nuevo,
            _ => (QuataTia.DTOs.Agenda.MailModo?)null,
        };
        if (modo is null)
        {
            return ToolResult.Error("`modo` tiene que ser nuevo, responder, responder_todos o reenviar.");
        }
        // An explicit "nuevo" with a link is allowed. The link then still picks the mailbox and
        // fills MensajeId further down.
        if (modo != QuataTia.DTOs.Agenda.MailModo.Nuevo && referencia is null)
        {
            return ToolResult.Error(
                "Para responder o reenviar hace falta `mail`: el link del mensaje que devolvió mail_buscar o mail_leer, tal cual.");
        }

        // Missing text or subject become empty strings, so the length checks and the DTO never see
        // null.
        var texto = ToolArguments.GetString(arguments, "texto")?.Trim() ?? string.Empty;
        var asunto = ToolArguments.GetString(arguments, "asunto")?.Trim() ?? string.Empty;

        // "para" is resolved before "cc". The first name that can't be pinned to a single address
        // stops the whole call, and cc is not looked up at all.
        var (destinatarios, errorPara) = await DireccionesAsync(
            MailToolComun.Direcciones(arguments, "para"), cancellationToken);
        if (errorPara is not null)
        {
            return ToolResult.Error(errorPara);
        }
        var (copia, errorCc) = await DireccionesAsync(
            MailToolComun.Direcciones(arguments, "cc"), cancellationToken);
        if (errorCc is not null)
        {
            return ToolResult.Error(errorCc);
        }

        // Required fields by mode: a new mail needs a subject and at least one recipient, and a
        // forward needs a recipient. Every mode except forward needs a body. A reply may arrive
        // with no "para"; only the card path fills it from the original.
        if (modo == QuataTia.DTOs.Agenda.MailModo.Nuevo && (string.IsNullOrEmpty(asunto) || destinatarios.Count == 0))
        {
            return ToolResult.Error("Un mail nuevo necesita `asunto` y al menos un destinatario en `para`. Si no sabés a quién, preguntáselo.");
        }
        if (modo == QuataTia.DTOs.Agenda.MailModo.Reenviar && destinatarios.Count == 0)
        {
            return ToolResult.Error("Para reenviar hace falta a quién: al menos un destinatario en `para`.");
        }
        if (modo != QuataTia.DTOs.Agenda.MailModo.Reenviar && texto.Length == 0)
        {
            return ToolResult.Error("Falta `texto`: qué dice el mail.");
        }

        // A null list means failure, and errorAdjuntos then carries the message.
        var (adjuntos, errorAdjuntos) = Adjuntos(arguments, context);
        if (adjuntos is null)
        {
            return ToolResult.Error(errorAdjuntos!);
        }

        // The mailbox lookup reports its own ready-made ToolResult on failure, which is returned
        // unchanged. The middle tuple value is not used here.
        var (buzones, _, errorBuzones) = await MailToolComun.BuzonesAsync(mail);
        if (errorBuzones is not null)
        {
            return errorBuzones;
        }

        QuataTia.DTOs.Agenda.MailBuzonDTO? elegido;
        // A reply or forward must go out from the mailbox that holds the original. The link's
        // mailbox id has to match one of the connected mailboxes.
        if (referencia is { } r)
        {
            elegido = buzones.FirstOrDefault(b => b.Id == r.Buzon);
            if (elegido is null)
            {
                return ToolResult.Error(
                    "Ese mail es de una cuenta que el usuario ya no tiene conectada (o perdió el permiso): hay que reconectarla desde la Agenda → solapa Mail.");
            }
        }
        else
        {
            var desde = ToolArguments.GetString(arguments, "desde");
            // Without "desde", the first mailbox flagged Propio wins, otherwise the first in the
            // list. With "desde", Elegir returns either a mailbox or an error text.
            elegido = string.IsNullOrEmpty(desde)
                ? buzones.FirstOrDefault(b => b.Propio) ?? buzones[0]
                : MailToolComun.Elegir(buzones, desde!) switch
                {
                    (null, var error) => (QuataTia.DTOs.Agenda.MailBuzonDTO?)null,
                    (var b, _) => b,
                };
            if (elegido is null)
            {
                // The error text comes from a second call to Elegir with the same list and
                // "desde".
                var (_, error) = MailToolComun.Elegir(buzones, desde!);
                return ToolResult.Error(error!);
            }
        }

        // The plain text becomes HTML through TextoAHtml. The attachments are copied without their
        // local Id and Bytes, which only the card keeps.
        var pedido = new QuataTia.DTOs.Agenda.MailEnviarRequestDTO
        {
            Buzon = elegido.Id,
            Modo = modo.Value,
            MensajeId = referencia?.Mensaje,
            Para = destinatarios,
            Cc = copia,
            Asunto = asunto,
            Html = MailToolComun.TextoAHtml(texto),
            Adjuntos = adjuntos.Select(a => new QuataTia.DTOs.Agenda.MailAdjuntoNuevoDTO
            {
                Nombre = a.Nombre,
                Tipo = a.Tipo,
                Base64 = a.Base64,
            }).ToList(),
            Borrador = true,
        };
        // ValidarEnvio returns null when the request is acceptable, otherwise a message that is
        // passed to the model as the error.
        var problema = QuataTia.DTOs.Agenda.MailReglas.ValidarEnvio(pedido);
        if (problema is not null)
        {
            return ToolResult.Error(problema);
        }

        // sin quién apruebe —la charla de WhatsApp, una llamada mcp: o un agente corriendo de
        // fondo— la tarjeta no sirve: va a los borradores de su cuenta, para que lo abran,
        // revisen y manden.
        var sinMesa = canal.WhatsApp || context.Emitter.SessionId.StartsWith("mcp:", StringComparison.Ordinal)
                      || TrabajoDeFondoTool.EsDeFondo(context);
        // The card path also gets the attachment list with sizes and all mailboxes, which it needs
        // to complete a reply. The drafts path sends only the request.
        return sinMesa
            ? await EnBorradoresAsync(pedido, elegido, referencia, cancellationToken)
            : await EnTarjetaAsync(pedido, elegido, referencia, adjuntos, buzones, context, cancellationToken);
    }

    /// <summary>
    /// en el portal el mail no se manda: queda en una tarjeta del chat que el usuario retoca y
    /// manda con su botón «Enviar», o deja en Borradores. la tarjeta se guarda en
    /// <see cref="SelrovikMailService"/> y se avisa con un evento de tipo «mail».
    /// </summary>
    private async Task<ToolResult> EnTarjetaAsync(
        QuataTia.DTOs.Agenda.MailEnviarRequestDTO pedido, QuataTia.DTOs.Agenda.MailBuzonDTO buzon,
        (string buzon, string mensaje)? referencia, List<SelrovikMailArchivo> adjuntos,
        List<QuataTia.DTOs.Agenda.MailBuzonDTO> buzones, ToolExecutionContext context, CancellationToken ct)
    {
        // The card record copies the request plus the mailbox address and the SelrovikMailArchivo
        // list, so the card can show and edit the attachments.
        var registro = new SelrovikMailRegistro
        {
            Buzon = buzon.Id,
            DireccionBuzon = buzon.Direccion,
            Modo = pedido.Modo,
            MensajeId = pedido.MensajeId,
            Para = pedido.Para,
            Cc = pedido.Cc,
            Asunto = pedido.Asunto,
            Html = pedido.Html,
            Archivos = adjuntos,
        };
        // al responder o reenviar, el asunto y las personas que falten salen del mensaje original.
        if (referencia is { } r && pedido.Modo != QuataTia.DTOs.Agenda.MailModo.Nuevo)
        {
            // Mode Nuevo with a link skips this, so its subject and recipients stay exactly as
            // given.
            await CompletarRespuestaAsync(registro, r, buzones, ct);
        }

        // A null id is treated as a failure, and no event is emitted for it.
        var id = tarjetas.Guardar(registro);
        if (id is null)
        {
            return ToolResult.Error("No se pudo identificar la sesión para preparar el mail.");
        }
        // The fact tells the chat to show the card. "propuesta" carries the saved id, and
        // "cuentaDescripcion" is the subject or "Mail" when the subject is blank.
        await context.Emitter.EmitFactAsync(
            AgentEventType.Fact,
            new Dictionary<string, object?>
            {
                ["tipo"] = "mail",
                ["preparado"] = true,
                ["propuesta"] = id,
                ["cuentaDescripcion"] = string.IsNullOrWhiteSpace(registro.Asunto) ? "Mail" : registro.Asunto,
                ["cantidad"] = 1,
            },
            ct);

        // This text is for the model, not the user. It repeats that nothing was sent and lists
        // recipients, which may have come from CompletarRespuestaAsync: two people give " Para: X,
        // Y.".
        var lineas = "Listo: el mail quedó en una tarjeta en el chat, para que el usuario lo revise y lo mande él con Enviar (o lo deje en Borradores). NO se mandó.";
        if (registro.Para.Count > 0)
        {
            lineas += " Para: " + string.Join(", ", registro.Para.Select(MailToolComun.Quien)) + ".";
        }
        if (adjuntos.Count > 0)
        {
            lineas += " Adjuntos: " + string.Join(", ", adjuntos.Select(a => a.Nombre)) + ".";
        }
        lineas += "\nTu respuesta: una línea que diga que lo tiene abajo para revisar y mandar. No copies el texto del mail: está en la tarjeta.";

        // The card id also goes back as data under "tarjeta".
        return ToolResult.Ok(lineas, new Dictionary<string, object?> { ["tarjeta"] = id });
    }

    /// <summary>Los borradores de la cuenta: chat de WhatsApp, llamadas mcp: o agentes de fondo.</summary>
    private async Task<ToolResult> EnBorradoresAsync(
        QuataTia.DTOs.Agenda.MailEnviarRequestDTO pedido, QuataTia.DTOs.Agenda.MailBuzonDTO buzon,
        (string buzon, string mensaje)? referencia, CancellationToken ct)
    {
        // The request already has Borrador = true, so this call stores a draft. A failure without
        // detail falls back to a generic message.
        var envio = await mail.EnviarAsync(pedido, ct);
        if (!envio.Success)
        {
            return ToolResult.Error(envio.Error?.Detail ?? "No se pudo guardar el borrador.");
        }

        // Link priority: the new draft's id when one came back, then the original message, then
        // the mailbox's mail view with its id URL-escaped.
        var link = envio.Id is { Length: > 0 } idBorrador
            ? MailToolComun.Link(buzon.Id, idBorrador)
            : referencia is { } r ? MailToolComun.Link(r.buzon, r.mensaje) : "/agenda?vista=mail&b=" + Uri.EscapeDataString(buzon.Id);
        // Sets how the draft is named in the reply. A new mail is named by its quoted subject, for
        // example «Presupuesto» for subject Presupuesto.
        var donde = pedido.Modo switch
        {
            QuataTia.DTOs.Agenda.MailModo.Responder => "la respuesta",
            QuataTia.DTOs.Agenda.MailModo.ResponderTodos => "la respuesta a todos",
            QuataTia.DTOs.Agenda.MailModo.Reenviar => "el reenvío",
            _ => "el mail «" + pedido.Asunto + "»",
        };
        var lineas = $"Quedó {donde} en Borradores de {buzon.Direccion}. NO se mandó: lo manda el usuario cuando lo revise.";
        if (pedido.Para.Count > 0)
        {
            lineas += " Para: " + string.Join(", ", pedido.Para.Select(MailToolComun.Quien)) + ".";
        }
        // WhatsApp gets no link and is told to quote the draft text. Other callers get a markdown
        // link; the extra "\n" leaves a blank line before the instruction.
        lineas += "\n" + (canal.WhatsApp
            ? "\nPor WhatsApp no hay link: mostrale el texto del borrador tal cual y decile que quedó en Borradores, para mandarlo desde Outlook o desde el portal (Agenda → Mail)."
            : "\nTu respuesta: una oración en negrita que diga que quedó en Borradores (no que se mandó), el texto del borrador citado, y el link para revisarlo y mandarlo como link markdown: [Abrir en el mail](" + link + ").");

        // The data marks that a draft was stored, and no card id is returned.
        return ToolResult.Ok(lineas, new Dictionary<string, object?> { ["borrador"] = true });
    }

    /// <summary>
    /// trae el mensaje al que se responde o que se reenvía, anota a quién responde y le pone el
    /// asunto con su «RE:» o «RV:» si el modelo no lo puso. al responder sin destinatarios, los
    /// arma con los del original, sin las cuentas propias.
    /// </summary>
    private async Task CompletarRespuestaAsync(
        SelrovikMailRegistro registro, (string buzon, string mensaje) referencia,
        List<QuataTia.DTOs.Agenda.MailBuzonDTO> buzones, CancellationToken ct)
    {
        // When the thread can't be read, or the message is not in it, the record is left exactly
        // as the model built it.
        var hilo = await mail.HiloAsync(referencia.buzon, referencia.mensaje, ct, false, false, false);
        var original = hilo.Success ? hilo.Mensajes.FirstOrDefault(m => m.Id == referencia.mensaje) : null;
        if (original is null)
        {
            return;
        }
        // RespondeA is built as «subject» of sender, from the original message.
        registro.RespondeA = "«" + original.Asunto + "» de " + MailToolComun.Quien(original.De);
        if (string.IsNullOrWhiteSpace(registro.Asunto))
        {
            // The prefix is added only when the model gave no subject, and a case-insensitive
            // match avoids doubling it. Replying to "Re: Precios" keeps it as is, while forwarding
            // it gives "RV: Re: Precios".
            var prefijo = registro.Modo == QuataTia.DTOs.Agenda.MailModo.Reenviar ? "RV: " : "RE: ";
            registro.Asunto = original.Asunto.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)
                ? original.Asunto
                : prefijo + original.Asunto;
        }
        // Forwards, and replies where the model named recipients, keep their "para". In that case
        // reply-all also keeps whatever cc it was given, because the cc fill-in below is never
        // reached.
        if (registro.Modo == QuataTia.DTOs.Agenda.MailModo.Reenviar || registro.Para.Count > 0)
        {
            return;
        }

        // Own addresses are compared case-insensitively so the user never ends up replying to
        // themselves.
        var propias = buzones.Select(b => b.Direccion).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Reply-To addresses come first, keeping only valid ones that are not the user's own.
        var recibidos = original.ResponderA.Where(d => QuataTia.DTOs.Agenda.MailReglas.DireccionValida(d.Direccion) && !propias.Contains(d.Direccion)).ToList();
        // With no usable Reply-To, the sender is used unless it is one of the user's own
        // mailboxes.
        if (recibidos.Count == 0 && original.De is not null && !propias.Contains(original.De.Direccion))
        {
            recibidos.Add(original.De);
        }
        // Reply-all adds the original To list. So does a plain reply with nobody left; replying to
        // your own sent mail, with sender = you and no Reply-To, targets its original recipients.
        if (registro.Modo == QuataTia.DTOs.Agenda.MailModo.ResponderTodos || recibidos.Count == 0)
        {
            recibidos.AddRange(original.Para.Where(d => !propias.Contains(d.Direccion)));
        }
        // Duplicates are removed ignoring case, and the first occurrence is kept.
        registro.Para = recibidos
            .DistinctBy(d => d.Direccion.ToLowerInvariant())
            .ToList();
        // Cc for reply-all is filled only when none was given. It drops own addresses and anyone
        // already in "para".
        if (registro.Modo == QuataTia.DTOs.Agenda.MailModo.ResponderTodos && registro.Cc.Count == 0)
        {
            registro.Cc = original.Cc
                .Where(d => !propias.Contains(d.Direccion) && registro.Para.All(p => !string.Equals(p.Direccion, d.Direccion, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
    }

    /// <summary>
    /// cada pedido de «para»/«cc» a un destinatario: la dirección tal cual si trae una arroba; si
    /// no, el nombre se busca entre las sugerencias de contactos del correo. una sola encontrada:
    /// ésa. más de una: el error con las opciones para que el modelo pregunte cuál. ninguna: el
    /// error para que pida la dirección.
    /// </summary>
    private async Task<(List<QuataTia.DTOs.Agenda.MailDireccionDTO> direcciones, string? error)> DireccionesAsync(
        List<QuataTia.DTOs.Agenda.MailDireccionDTO> pedidas, CancellationToken ct)
    {
        var resultado = new List<QuataTia.DTOs.Agenda.MailDireccionDTO>();
        foreach (var pedida in pedidas)
        {
            // Anything with an "@" is taken as an address as written. Its format is checked later
            // by ValidarEnvio, not here.
            if (pedida.Direccion.Contains('@'))
            {
                resultado.Add(pedida);
                continue;
            }
            // A failed suggestion lookup counts as no matches, which leads to the "ask for the
            // address" error rather than a hard failure.
            var sugeridos = await mail.SugerenciasAsync(pedida.Direccion, false, ct);
            var opciones = (sugeridos.Success ? sugeridos.Opciones : new List<QuataTia.DTOs.Agenda.MailDireccionDTO>())
                .DistinctBy(o => o.Direccion.ToLowerInvariant()).ToList();
            var buscado = AgendaToolComun.Normal(pedida.Direccion) ?? string.Empty;
            // con varias opciones, si una sola tiene exactamente ese nombre, es ésa.
            if (opciones.Count > 1)
            {
                // For example, "Ana" with suggestions Ana and Ana María: only Ana matches the
                // whole normalized name, so it is chosen without asking.
                var exacto = opciones.Where(o => AgendaToolComun.Normal(o.Nombre) == buscado).ToList();
                if (exacto is { Count: 1 })
                {
                    opciones = exacto;
                }
            }
            if (opciones.Count == 1)
            {
                resultado.Add(opciones[0]);
                continue;
            }
            // Any ambiguous or unknown name fails the whole list, which comes back empty. At most
            // six options are shown for the model to ask about.
            return (new List<QuataTia.DTOs.Agenda.MailDireccionDTO>(), opciones.Count > 0
                ? $"«{pedida.Direccion}» puede ser: {string.Join(", ", opciones.Take(6).Select(MailToolComun.Quien))}. Preguntale cuál (o usá la dirección)."
                : "No encontré la dirección de «" + pedida.Direccion + "» entre sus contactos ni sus clientes: preguntásela (o buscala con mail_buscar).");
        }
        return (resultado, null);
    }

    /// <summary>
    /// Los adjuntos pedidos: los archivos que mandó el usuario en este mensaje (sin las imágenes)
    /// o los que se generaron en la charla. entre todos no pueden pasar los 25 MB.
    /// </summary>
    private (List<SelrovikMailArchivo>? lista, string? error) Adjuntos(JsonElement arguments, ToolExecutionContext context)
    {
        // When no attachments are asked for, no files are looked up at all.
        var pedidos = AgendaToolComun.Lista(arguments, "adjuntar");
        var lista = new List<SelrovikMailArchivo>();
        if (pedidos.Count == 0)
        {
            return (lista, null);
        }
        // Images sent with the message are never offered as attachments.
        var mensaje = context.Attachments.Where(x => x.Kind != AgentAttachmentKind.Image).ToList();
        // Files generated in the chat are looked up by the caller's alias and user.
        var generados = archivos.DeLaPersona(context.Principal.Alias, context.Principal.Usuario);
        foreach (var pedido in pedidos)
        {
            var buscado = AgendaToolComun.Normal(pedido) ?? string.Empty;
            // The catch-all words take every non-image file of the current message. This is an
            // error when there are none, instead of silently attaching nothing.
            if (buscado is "todos" or "todo" or "los adjuntos")
            {
                if (mensaje.Count == 0)
                {
                    return (null, "El usuario no mandó archivos en este mensaje: decime cuál adjuntar por nombre.");
                }
                foreach (var a in mensaje)
                {
                    Sumar(a.FileName, a.MimeType, null, a.Base64Content, lista);
                }
                continue;
            }
            // A name matches a message file by substring of its normalized file name, and only the
            // first match is used.
            var deAca = mensaje.FirstOrDefault(a => (AgendaToolComun.Normal(a.FileName) ?? string.Empty).Contains(buscado, StringComparison.Ordinal));
            if (deAca is not null)
            {
                Sumar(deAca.FileName, deAca.MimeType, null, deAca.Base64Content, lista);
                continue;
            }
            // Generated files match by exact id, trimmed but not normalized, or by name substring.
            var generado = generados.FirstOrDefault(g => g.Id == pedido.Trim()
                || (AgendaToolComun.Normal(g.Archivo.Nombre) ?? string.Empty).Contains(buscado, StringComparison.Ordinal)).Archivo;
            if (generado is not null)
            {
                Sumar(generado.Nombre, generado.ContentType, generado.Datos, null, lista);
                continue;
            }
            // An unknown name aborts with up to ten of the available file names, so the model can
            // retry with one of them.
            var sugeridos = mensaje.Select(a => a.FileName).Concat(generados.Select(g => g.Archivo.Nombre)).ToList();
            return (null, "No encontré «" + pedido + "» entre los archivos de esta charla" +
                (sugeridos.Count > 0 ? ": " + string.Join(", ", sugeridos.Take(10)) + "." : " (los que mandó el usuario en este mensaje o los que generaste).")
                );
        }
        // The limit is 25 × 1024 × 1024 = 26,214,400 bytes for all files together, inclusive.
        var total = lista.Sum(a => a.Bytes);
        var tope = 25L * 1024 * 1024;
        return total <= tope
            ? (lista, null)
            : (null, "Los adjuntos pasan los " + (tope / (1024 * 1024)) + " MB que entran en un mail: mandá menos o compartilos con un link.");
    }

    private static void Sumar(string nombre, string? tipo, byte[]? datos, string? base64, List<SelrovikMailArchivo> lista)
    {
        if (lista.Any(b => b.Nombre == nombre))
        {
            return;
        }
        // Callers pass either raw bytes or base64. The base64 form is always kept, and raw bytes
        // are encoded here.
        base64 ??= Convert.ToBase64String(datos!);
        // The Id is the first 8 hex characters of a new Guid. Bytes is exact for raw data,
        // otherwise estimated from the base64 length: 1,000 characters count as 750 bytes, with
        // padding ignored.
        lista.Add(new SelrovikMailArchivo
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Nombre = nombre,
            Tipo = tipo,
            Base64 = base64,
            Bytes = datos?.Length ?? (base64.Length / 4L * 3L),
        });
    }
}
