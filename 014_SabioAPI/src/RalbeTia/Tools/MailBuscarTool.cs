using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Mail;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El mail del usuario: la cuenta de Microsoft 365 y/o la de Gmail, conectadas en la Agenda. Lista o busca
/// mensajes y devuelve, por cada uno, de quién, asunto, cuándo, si está leído, si
/// trae adjuntos y un principio del texto, cada uno con su <em>link</em> — porque un link sirve para todo:
/// pasárselo a <c>mail_leer</c> (el hilo completo) o a <c>mail_borrador</c> (responder o reenviar) sin perder el
/// hilo. Es la tool de «¿tengo algo en el mail?», «¿qué me mandó el contador?», «¿me contestó Juan?», «buscame
/// el mail de la factura de…», «¿qué mails sin leer tengo?».
/// </summary>
/// <remarks>
/// Sólo lee. Para responder, reenviar o escribir algo que el usuario mande, es <c>mail_borrador</c> (queda en
/// Borradores y se abre para revisarlo y mandarlo; nada sale solo).
/// </remarks>
public sealed class MailBuscarTool(IAgendaMailService mail, AgendaSelrovikService selrovik) : IAgentTool
{
    public const string ToolName = "mail_buscar";

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            El mail del usuario: las cuentas de Microsoft 365 / Outlook y de Gmail que conectó en la Agenda (y los buzones
            compartidos que sumó). Lista o busca mensajes, del más nuevo al más viejo, y devuelve por cada uno:
            de quién, asunto, cuándo, si está leído, si trae adjuntos, el buzón (si tiene varios), el principio
            del texto y su link.

            Para "¿tengo algo en el mail?", "¿qué me mandó el contador?", "¿me contestó Juan?", "buscame el mail
            de la factura de…", "¿qué mails sin leer tengo?". Sin `buzon` mira TODOS sus buzones juntos. `texto`
            busca en remitente, asunto y cuerpo (como el buscador de Outlook: palabras, un nombre o una dirección).
            `carpeta`: entrada (default) | enviados | borradores | archivo | eliminados | no deseado | todas (todo el
            buzón y también el no deseado: para "buscalo donde sea", o cuando algo que tenía que llegar no aparece en la
            entrada) | el nombre de una carpeta del usuario ("Facturas", "Proveedores").
            "¿Me contestaron?" / "¿le mandé…?" se ve en enviados y en entrada.
            `desde`: sólo lo que llegó desde esa fecha (para "lo de hoy", "lo que llegó desde la corrida anterior").
            `con_adjuntos`: sólo los que traen archivos (facturas, remitos, listas de precios).

            El link de cada mensaje sirve para tres cosas: pasalo TAL CUAL como `mail` a mail_leer (el hilo
            completo), a mail_adjuntos (leer lo que dicen sus archivos: una factura, un Excel) o a mail_borrador
            (responder o reenviar), y ponelo como link markdown si el usuario lo quiere abrir. No lo acortes ni lo
            reescribas. Esto sólo lee: no marca nada (para eso, mail_ordenar).

            Contestá corto: lo que importa primero (lo sin leer, lo de personas, no los avisos automáticos), con
            una lista breve si hace falta. Si no tiene cuentas conectadas, la tool lo dice: repetíselo.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["texto"] = AgendaToolComun.Campo("string",
                    "Qué buscar: palabras del asunto o del cuerpo, un nombre o una dirección. Vacío = los últimos."),
                ["solo_no_leidos"] = AgendaToolComun.Campo("boolean", "true = sólo los que no leyó."),
                ["con_adjuntos"] = AgendaToolComun.Campo("boolean", "true = sólo los que traen archivos."),
                ["desde"] = AgendaToolComun.Campo("string",
                    "Sólo lo que llegó desde: yyyy-MM-dd, yyyy-MM-dd HH:mm, hoy, ayer o \"hace N días\"."),
                ["carpeta"] = AgendaToolComun.Campo("string",
                    "entrada | enviados | borradores | archivo | eliminados | no deseado | todas | el nombre de una carpeta del usuario. Default entrada."),
                ["buzon"] = AgendaToolComun.Campo("string",
                    "Sólo si el usuario nombra una cuenta (\"en el de soporte\", \"en mi Outlook personal\"): su dirección o parte. Sin esto, todos."),
                ["cantidad"] = AgendaToolComun.Campo("integer", $"Cuántos traer (1 a {40}). Default 15."),
            },
        },
        Category = ToolCategory.Groundwork,
        RequiredCapability = "agent.agenda",
        Grupo = GruposDeTools.Mail,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(10000, 45),
    };

    public string DescribeCall(JsonElement arguments)
    {
        string? texto = ToolArguments.GetString(arguments, "texto");
        return string.IsNullOrEmpty(texto) ? "Mirando tu mail" : $"Buscando «{texto.Trim()}» en tu mail";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        if (AgendaToolComun.Cortar(selrovik, context, false) is { } fueraDeServicio) { return fueraDeServicio; }

        (List<MailBuzonDTO>? buzones, string? aviso, ToolResult? perdido) = await MailToolComun.BuzonesAsync(mail);
        if (perdido is not null) { return perdido; }

        // El buzón: uno si manda (uno de «Mis buzones» — el propio, uno compartido o el de una cuenta conectada a parte).
        string buzon = "*";
        // The value "*" counts the same as leaving `buzon` empty: search every mailbox. Any other
        // value must match one mailbox, or the tool returns the error from Elegir.
        if (ToolArguments.GetString(arguments, "buzon") is { Length: > 0 } cual && cual.Trim() != "*")
        {
            (MailBuzonDTO? elegido, string mensaje) = MailToolComun.Elegir(buzones!, cual);
            if (elegido is null) { return ToolResult.Error(mensaje); }
            buzon = elegido.Id;
        }

        // La carpeta: una de las de siempre, o `null` si nombra una carpeta propia del usuario, que se busca
        // en cada buzón donde se lista.
        string? carpetaTexto = ToolArguments.GetString(arguments, "carpeta")?.Trim();
        string? carpeta = MailToolComun.Carpeta(carpetaTexto);
        List<(string Buzon, string Id, string Nombre)> propias = [];
        if (carpeta is null)
        {
            (List<(string Buzon, string Id, string Nombre)> suyas, string? fallo) = await MailToolComun.CarpetaPropiaAsync(
                mail, buzon == "*" ? buzones! : buzones!.Where(b => b.Id == buzon), carpetaTexto, cancellationToken);
            if (fallo is not null) { return ToolResult.Error(fallo); }
            propias = suyas;
        }

        string? desdeTexto = ToolArguments.GetString(arguments, "desde");
        DateTime? desde = MailToolComun.Desde(desdeTexto);
        // `desde` is rejected only if text was given and could not be parsed. If it is empty,
        // there is simply no date limit.
        if (!string.IsNullOrWhiteSpace(desdeTexto) && desde is null)
        {
            return ToolResult.Error("`desde` va como yyyy-MM-dd (o yyyy-MM-dd HH:mm), hoy, ayer o \"hace N días\".");
        }

        string? texto = ToolArguments.GetString(arguments, "texto")?.Trim();
        bool soloNoLeidos = ToolArguments.GetBool(arguments, "solo_no_leidos") ?? false;
        bool conAdjuntos = ToolArguments.GetBool(arguments, "con_adjuntos") ?? false;

        // For example, 0 becomes 1, 100 becomes 40, and a missing value becomes 15.
        int cantidad = Math.Clamp(ToolArguments.GetInt(arguments, "cantidad") ?? 15, 1, 40);

        string? buscar = string.IsNullOrEmpty(texto) ? null : texto;
        MailFiltro filtro = soloNoLeidos ? MailFiltro.NoLeidos : MailFiltro.Todos;

        // Las lecturas: todo el buzón más el no deseado («todas»), una carpeta, o las carpetas propias encontradas.
        List<MailListaDTO> lecturas = [];
        // Junk folder ids are collected so each of those messages can be labelled "en no deseado"
        // in the list. The match is by id only, without the mailbox.
        HashSet<string> enNoDeseado = new(StringComparer.Ordinal);
        bool hayMas;
        if (carpeta == "*todas")
        {
            // The KQL search covers the whole mailbox, but the junk folder is read on its own with
            // the same filters. Both reads start together and are awaited as a pair.
            Task<MailListaDTO> enTodo = mail.BuscarKqlAsync(buzon, Kql(texto, conAdjuntos, desde, soloNoLeidos), cancellationToken);
            Task<MailListaDTO> enSpam = mail.MensajesAsync(buzon, "junkemail", null, buscar, filtro, null, cancellationToken);
            await Task.WhenAll(enTodo, enSpam);
            lecturas.Add(enTodo.Result);
            lecturas.Add(enSpam.Result);
            foreach (MailResumenDTO nd in enSpam.Result.Mensajes)
            {
                _ = enNoDeseado.Add(nd.Id);
            }

            // Hay más si la búsqueda llegó a su tope o el no deseado tiene otra página.
            hayMas = enTodo.Result.Mensajes.Count >= 50 || enSpam.Result.Siguiente is not null;
        }
        else if (carpeta is not null)
        {
            MailListaDTO lectura = await mail.MensajesAsync(buzon, carpeta, null, buscar, filtro, null, cancellationToken);
            lecturas.Add(lectura);
            hayMas = lectura.Siguiente is not null;
        }
        else
        {
            MailListaDTO[] enPropias = await Task.WhenAll(propias.Select(p =>
                mail.MensajesAsync(p.Buzon, p.Id, null, buscar, filtro, null, cancellationToken)));
            lecturas.AddRange(enPropias);
            hayMas = enPropias.Any(r => r.Siguiente is not null);
        }

        // Si fallaron todas, contarlo; si alguna respondió, juntar lo que sirvió.
        if (lecturas.All(r => !r.Success))
        {
            // This is reached only when every read failed, and only the first error is reported.
            // If no own folder was found and `lecturas` is empty, All() is true, so this line
            // relies on CarpetaPropiaAsync having already returned a failure in that case.
            return ToolResult.Error(lecturas[0].Error?.Detail ?? "No se pudieron leer los mails.");
        }

        var mensajes = lecturas.Where(r => r.Success).SelectMany(r => r.Mensajes).ToList();

        // Del más nuevo al más viejo, sin repetidos y acotado a lo pedido. Hay más si quedaron fuera del tope,
        // o si alguna lectura tenía otra página y lo leído todavía no pasa de `desde`.
        var ordenados = mensajes
            .Where(m => (!soloNoLeidos || !m.Leido)
                        && (!conAdjuntos || m.Adjuntos)
                        && (desde is null || m.Fecha >= desde))
            .GroupBy(m => (m.Buzon, m.Id))
            .Select(g => g.First())
            .OrderByDescending(m => m.Fecha)
            .ToList();
        var resumenes = ordenados.Take(cantidad).ToList();
        // hayMas only counts when the oldest message actually read is still on or after `desde`.
        // Once a page reaches back past `desde`, any further page is older still and would be
        // filtered out, so "hay más" would be false. With no messages read, the next page is still
        // worth asking for.
        bool hayMasReal = ordenados.Count > resumenes.Count || hayMas && (desde is null || mensajes.Count == 0 || mensajes.Min(m => m.Fecha) >= desde);

        // A quién corresponde cada link, para que abra en el que está: cuando hay varios buzones, el de cada
        // mensaje; si no, el que se eligió (o, con uno solo, el único).
        IReadOnlyDictionary<string, string> direcciones = buzones!.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First().Direccion);
        bool variosBuzones = buzon == "*" && buzones!.Count > 1;

        var sb = new System.Text.StringBuilder();
        sb.Append("Ahora: ").Append(AgendaToolComun.AhoraTexto()).Append(". ");
        sb.Append("Buscado en ")
            .Append(buzon == "*"
                ? (buzones!.Count > 1 ? $"todos los buzones ({string.Join(", ", buzones.Select(b => b.Direccion))})" : buzones[0].Direccion)
                : direcciones.GetValueOrDefault(buzon, buzon))
            .Append(carpeta is not null ? $", carpeta {MailToolComun.NombreCarpeta(carpeta)}" : $", carpeta «{propias[0].Nombre}»")
            .Append(string.IsNullOrEmpty(texto) ? string.Empty : $", con «{texto}»")
            .Append(desde is null ? string.Empty : $", desde {(desde.Value.TimeOfDay == TimeSpan.Zero ? desde.Value.ToString("dd/MM/yyyy", AgendaToolComun.Ar) : desde.Value.ToString("dd/MM/yyyy HH:mm", AgendaToolComun.Ar))}")
            .Append(conAdjuntos ? ", sólo con adjuntos" : string.Empty)
            .Append(soloNoLeidos ? ", sólo sin leer" : string.Empty)
            .Append(".\n");
        if (aviso is not null)
        {
            sb.Append(aviso).Append('\n');
        }

        string[] fallidas = lecturas.Where(r => !r.Success).Select(r => r.Error?.Detail).OfType<string>().Where(e => !string.IsNullOrWhiteSpace(e)).Distinct().ToArray();
        if (fallidas.Length > 0)
        {
            sb.Append("No se pudo leer todo: ").Append(string.Join(" ", fallidas)).Append('\n');
        }

        if (resumenes.Count == 0)
        {
            sb.Append("No hay mensajes.");
            if (carpeta != "*todas")
            {
                sb.Append(" Si algo tenía que llegar, buscalo con carpeta «todas» (todo el buzón y el no deseado).");
            }

            // The count in the metadata is 0 here. The hint to try «todas» is left out when
            // «todas» was already searched.
            return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?> { ["mails"] = 0 });
        }

        // En enviados y borradores importa a quién va, no de quién viene.
        bool haciaDestinatarios = carpeta is "sentitems" or "drafts";

        foreach (MailResumenDTO m in resumenes)
        {
            // A message without a mailbox falls back to the chosen one. With "*" this would
            // produce a link to "*".
            string de = string.IsNullOrEmpty(m.Buzon) ? buzon : m.Buzon;
            sb.Append("- ")
                .Append(m.Leido ? string.Empty : "SIN LEER · ")
                .Append(haciaDestinatarios
                    ? "para " + (m.Para.Count == 0 ? "(nadie)" : string.Join(", ", m.Para.Take(3).Select(MailToolComun.Quien)))
                    : "de " + MailToolComun.Quien(m.De))
                .Append(" · «").Append(m.Asunto).Append("» · ").Append(MailToolComun.Cuando(m.Fecha));
            if (m.Adjuntos) { sb.Append(" · con adjuntos"); }
            if (m.Importante) { sb.Append(" · importante"); }
            if (m.Marcado) { sb.Append(" · marcado"); }
            if (enNoDeseado.Contains(m.Id)) { sb.Append(" · en no deseado"); }
            if (variosBuzones) { sb.Append(" · buzón ").Append(direcciones.GetValueOrDefault(de, de)); }
            string principio = m.Vista.Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (principio.Length > 0)
            {
                // The preview is cut at 110 characters, and trailing spaces are trimmed before the
                // ellipsis.
                sb.Append(" · «").Append(principio.Length <= 110 ? principio : principio[..110].TrimEnd() + "…").Append('»');
            }

            sb.Append("\n  link: ").Append(MailToolComun.Link(de, m.Id)).Append('\n');
        }

        if (hayMasReal)
        {
            sb.Append("(Hay más: acotá con `texto` o `desde`, o pedí más con `cantidad`.)\n");
        }

        sb.Append("\nPara leer uno entero o responderlo, pasá su link como `mail`; para lo que dicen sus archivos, a mail_adjuntos. Si los mostrás, lista corta, sin los links salvo que pida abrirlos.");
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?> { ["mails"] = resumenes.Count });
    }

    /// <summary>
    /// <c>KQL</c> de la búsqueda en todo el buzón (igual que el buscador de Outlook): el texto, si trae adjuntos,
    /// si está sin leer y desde qué día; acotado a 300 caracteres.
    /// </summary>
    private static string? Kql(string? texto, bool conAdjuntos, DateTime? desde, bool soloNoLeidos)
    {
        var kql = new List<string>();
        if (!string.IsNullOrWhiteSpace(texto))
        {
            kql.Add(texto.Trim());
        }

        if (conAdjuntos)
        {
            kql.Add("hasattachments:true");
        }

        if (soloNoLeidos)
        {
            kql.Add("isread:false");
        }

        // Sin `desde` ni otro criterio, el último mes, para no traer todo el buzón. Se busca por día entero.
        DateTime? hasta = desde?.Date ?? (kql.Count == 0 ? AgendaToolComun.Ahora().Date.AddMonths(-1) : (DateTime?)null);
        if (hasta is not null)
        {
            kql.Add("received>=" + hasta.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }

        string q = string.Join(" ", kql);
        // The query is cut at 300 characters. This can split a word or drop the `received` clause,
        // since it is added last.
        return q.Length <= 300 ? q : q[..300];
    }
}
