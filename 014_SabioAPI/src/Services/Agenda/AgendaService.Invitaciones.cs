/*
 * Handles the agenda work that runs for the current company and user: event lookups, per-user
 * instruction lists, the colleagues a user can delegate to, invitation and cancellation mails with
 * calendar attachments, and attaching an event to a client, project or record. Contexto() supplies
 * the company alias and the user. Each method opens its own DbContext from dbFactory with that
 * alias. The mail path goes like this: InvitacionesAsync reads the event payload and works out who
 * was added and who was removed, then sends through mailer. After a successful invitation,
 * MarcarInvitadoAsync sets the Iv flag in a separate context. Failures are logged and turned into
 * messages or empty results instead of being thrown.
 */
using System.Text;
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda;

public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    // =========================================================================
    // Ocupados (multi-usuario)
    // =========================================================================

    public async Task<(List<AgendaOcupado> Ocupados, string AliasEmpresa)> OcupadoAsync(
        IReadOnlyCollection<int> usuarios, DateTime desde, DateTime hasta)
    {
        if (Contexto() is ({ } alias, var usuario))
        {
            using var db = dbFactory.CreateDbContext(alias);
            // Returns the busy list together with the alias the caller asked about.
            return ((await OcupadosAsync(usuarios, desde, hasta)).ocupados, alias);
        }
        // Without a company and user, the result is an empty list and a null alias.
        return ([], null);
    }

    // =========================================================================
    // Consultas y acciones
    // =========================================================================

    public async Task<AgendaItemDTO> EventoAsync(int numero)
    {
        if (Contexto() is ({ } alias, var usuario))
        {
            using var db = dbFactory.CreateDbContext(alias);
            var fila = await db.Alertas.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == numero);
            // The row is shown only when the current user matches its Usuari or its Propie. Any
            // other row gives null, the same as a row that does not exist.
            return fila is not null && (fila.Usuari == usuario || fila.Propie == usuario) ? Mapear(fila, usuario, alias) : null;
        }
        return null;
    }

    /// <summary>Instrucciones para Selrovik que el usuario guardó en el parámetro de la empresa;
    /// si no hay o no se pueden leer, devuelve una lista vacía.</summary>
    public async Task<List<string>> InstruccionesAsync(string alias, int usuario)
    {
        try
        {
            using var db = dbFactory.CreateDbContext(alias);
            // The key is the prefix plus the user number padded to five digits, so user 42 reads
            // prefix + "00042". GuardarInstruccionesAsync builds the same key, and both must stay
            // in step.
            var codigo = $"{PrefijoInstrucciones}{usuario:00000}";
            var json = await db.Parametros.AsNoTracking().Where(p => p.Codigo == codigo).Select(p => p.Memo1).FirstOrDefaultAsync();
            // A blank memo or a JSON null gives an empty list. Malformed JSON throws and is
            // handled by the catch below.
            return !string.IsNullOrWhiteSpace(json) ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? [] : [];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is left out of the filter, so it still reaches the caller instead of
            // becoming an empty list.
            Registrar(ex, "leer las instrucciones de la agenda");
            return [];
        }
    }

    /// <summary>Los compañeros de la empresa a los que el usuario les puede DELEGAR recordatorios:
    /// usuarios de la base de la empresa (numero positivo), activos (no dados de baja) y con nombre,
    /// sin él mismo, sin duplicados, ordenados, y SOLO si la empresa tiene la clave de delegar
    /// (PuedeDelegarAsync): sin eso devuelve vacío y la interfaz no ofrece nada.</summary>
    public async Task<List<string>> CompanerosAsync()
    {
        // The permission check runs before any context is opened. With no context or no
        // permission, the result is empty.
        if (Contexto() is not ({ } alias, var usuario) || !await PuedeDelegarAsync(alias)) return [];
        using var db = dbFactory.CreateDbContext(alias);
        // `Habili != true` also keeps rows where Habili is null. Numbers of zero or below and the
        // user's own number are left out.
        var nombres = await db.Usuarios.AsNoTracking()
            .Where(x => x.Habili != true && x.Numero > 0 && x.Numero != usuario)
            .Select(x => x.Nombre).ToListAsync();
        // Trimming, de-duplication and ordering happen in memory after the query. For example, "
        // Ana", "ana" and a blank name give just "Ana", because Distinct keeps the first one seen.
        return nombres.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Las instrucciones del propio usuario (la página Instrucciones para Selrovik),
    /// guardadas en un parámetro de la empresa.</summary>
    public async Task<List<string>> MisInstruccionesAsync()
        => Contexto() is ({ } alias, var usuario) ? await InstruccionesAsync(alias, usuario) : [];

    /// <summary>
    /// Returns null on success; otherwise it returns a message to show the user.
    /// </summary>
    public async Task<string> GuardarInstruccionesAsync(IReadOnlyList<string> instrucciones)
    {
        try
        {
            if (Contexto() is not ({ } alias, var usuario))
                return "No se pudo identificar la empresa o el usuario.";
            // Limpieza: sin repetidas ni vacías, acotado en cantidad.
            var lista = instrucciones.Select(i => i.Trim()).Where(i => i.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The limit of 20 is checked after trimming and removing case-insensitive repeats, so
            // 22 entries containing two duplicates still pass.
            if (lista.Count > 20)
                return $"Pueden ser hasta {20}: sacá alguna antes de sumar otra.";
            // The message quotes the start of the first entry that is longer than MaxInstruccion.
            if (lista.FirstOrDefault(i => i.Length > MaxInstruccion) is { } larga)
                return $"Cada una puede tener hasta {MaxInstruccion} caracteres («{larga[..40]}…» se pasa).";
            using var db = dbFactory.CreateDbContext(alias);
            var codigo = $"{PrefijoInstrucciones}{usuario:00000}";
            // This query is tracked, so the Memo1 assigned below is written by SaveChangesAsync.
            var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo);
            if (fila is null)
            {
                // A new row takes its company number from the first Empresas row, or 1 when that
                // table is empty.
                var empresa = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync() is short n ? n : (short)1;
                fila = new ParametrosModel { Empres = empresa, Codigo = codigo, Descri = "Agenda: instrucciones para Selrovik" };
                db.Parametros.Add(fila);
            }
            // The list is stored as a JSON array, after passing through
            // FirebirdIso88591Text.Sanear.
            fila.Memo1 = FirebirdIso88591Text.Sanear(System.Text.Json.JsonSerializer.Serialize(lista));
            await db.SaveChangesAsync();
            return null;
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, is logged and turned into the generic message.
            Registrar(ex, "guardar las instrucciones de la agenda");
            return "No se pudieron guardar. Si vuelve a pasar, avisale al administrador.";
        }
    }

    // =========================================================================
    // Correos de invitación (ICS + mail)
    // =========================================================================

    private static List<string> Invitados(Payload p, string organizador)
        => p.Pm is true
            ? (p.M ?? []).Where(m => !string.Equals(m, organizador, StringComparison.OrdinalIgnoreCase))
                         .Distinct(StringComparer.OrdinalIgnoreCase).ToList() : [];

    /// <summary>
    /// Passing null as the organizer keeps every address. The result is true when there are
    /// invitees and the event changed, had no earlier payload, or gained an address. Before [a] and
    /// now [a,b] gives true; now [a] with no change gives false.
    /// </summary>
    private static bool SaleInvitacion(Payload p, Payload antes, bool cambio)
        => Invitados(p, null).Count > 0 && (cambio || antes is null
           || Invitados(p, null).Except(Invitados(antes, null), StringComparer.OrdinalIgnoreCase).Any());

    /// <summary>
    /// Returns (null, null) when the user is missing, non-positive or disabled, or when the lookup
    /// throws.
    /// </summary>
    private async Task<(string Nombre, string Mail)> CreadorAsync(string alias, short usuario)
    {
        try
        {
            using var db = dbFactory.CreateDbContext(alias);
            var fila = await db.Usuarios.AsNoTracking().FirstOrDefaultAsync(u => u.Numero == usuario && u.Numero > 0 && u.Habili != true);
            return (fila?.Nombre, fila?.Email);
        }
        catch (Exception) { return (null, null); }
    }

    /// Manda las invitaciones (y las cancelaciones a los que se sacaron) de un evento de la agenda;
    /// si el envío falla, queda una advertencia en el log.
    private async Task InvitacionesAsync(string alias, AlertasModel fila, Payload antes, bool cambio,
        bool cancelar = true)
    {
        try
        {
            // Solo eventos de la agenda; dentro de un lote, solo la fila que lo encabeza.
            if (fila.Priori != Marca || LeerPayload(fila.Detall) is not { } p || p.Lo > 0 && fila.Numero != p.Lo) return;
            // The earlier payload counts only if it was already marked invited (Iv). Only then can
            // removed addresses get a cancellation, since they had received an invitation before.
            var salio = antes is { Iv: true } ? antes : null;
            // Nothing to do when there is nobody invited now and nobody was invited before.
            if (Invitados(p, null).Count == 0 && salio is null) return;
            var (nombreOrg, mailOrg) = await CreadorAsync(alias, fila.Propie);
            // The organizer is the row's Propie user; without that user's mail, nothing is sent.
            if (mailOrg is null) return;
            var evento = Mapear(fila, fila.Propie, alias);
                if (evento is null) return;
                // The organizer's own address is removed from the recipients.
                var invitados = Invitados(p, mailOrg);
                var anteriores = antes is null ? [] : Invitados(antes, mailOrg);
                var sacadosColaba = salio is null ? new List<string>() : anteriores;
                // On a change, every current invitee is mailed again; otherwise only the added
                // ones. For example, before [a,b] and now [b,c] gives nuevos [c], and sacados [a]
                // when the earlier payload had Iv and cancelar is true.
                var nuevos = cambio ? invitados : invitados.Except(anteriores, StringComparer.OrdinalIgnoreCase).ToList();
                var sacados = cancelar ? sacadosColaba.Except(invitados, StringComparer.OrdinalIgnoreCase).ToList() : [];
                var titulo = evento.Titulo.Length > 0 ? evento.Titulo : "Evento";

                // Invitación a los nuevos, si el evento se repite o todavía no pasó.
                if (nuevos.Count > 0 && p.Pi == 0 && (p.R != AgendaRepeticion.Nunca || evento.FechaHora > Ahora()))
                {
                    // The attachment lists all current invitees even though it goes only to the
                    // new ones.
                    var ics = AgendaIcs.Invitacion(evento, mailOrg, nombreOrg, invitados);
                    var adjunto = new AgendaAdjunto("invitacion.ics", Encoding.UTF8.GetBytes(ics),
                        "text/calendar; method=REQUEST; charset=UTF-8");
                    // The subject says "Cambió" only when the event changed and an earlier invited
                    // list existed.
                    var actualiza = cambio && sacadosColaba.Count > 0;
                    // CancellationToken.None keeps the send going regardless of any request token.
                    var envio = await mailer.EnviarDeAsync(alias, fila.Propie, nuevos, mailOrg,
                        (actualiza ? "Cambió" : "Invitación") + ": " + titulo,
                        CuerpoInvitacion(titulo, evento.FechaHora, p, nombreOrg, actualiza), [adjunto], CancellationToken.None);
                    if (envio.Error is not null)
                        MyLogger.logger.Warning("Agenda · no salió la invitación del evento {Numero} (empresa {Alias}): {Motivo}",
                            fila.Numero, alias, envio.Error);
                    else if (!p.Iv)
                    {
                        // The Iv flag is written only after a successful send and only if it was
                        // not set yet, through its own context.
                        await MarcarInvitadoAsync(alias, fila.Numero);
                    }
                }
                if (sacados.Count > 0)
                {
                    var adjunto = new AgendaAdjunto("cancelado.ics",
                        Encoding.UTF8.GetBytes(AgendaIcs.Cancelacion(evento, mailOrg)),
                        "text/calendar; method=CANCEL; charset=UTF-8");
                    // Removed addresses get a cancellation attachment instead of an invitation.
                    var envio = await mailer.EnviarDeAsync(alias, fila.Propie, sacados, mailOrg,
                        "Cancelado: " + titulo, CuerpoCancelado(titulo, evento.FechaHora, nombreOrg, true), [adjunto], CancellationToken.None);
                    if (envio.Error is not null)
                        MyLogger.logger.Warning("Agenda · no salió la cancelación a los mails que se sacaron del evento {Numero} (empresa {Alias}): {Motivo}",
                            fila.Numero, alias, envio.Error);
                }
        }
        catch (Exception ex)
        {
            // Any failure here, including one from MarcarInvitadoAsync, is only logged, so the
            // caller's save is not affected.
            MyLogger.logger.Warning(ex, "Agenda · no salieron las invitaciones del evento {Numero} (empresa {Alias})", fila.Numero, alias);
        }
    }

    /// <summary>
    /// Reloads the row in a fresh context, sets Iv in its payload and saves it. A missing row, a
    /// non-agenda row or an unreadable payload leaves it untouched.
    /// </summary>
    private async Task MarcarInvitadoAsync(string alias, int numero)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        var fila = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == numero);
        // The null-conditional comparison also handles a row that no longer exists.
        if (fila?.Priori != Marca) return;

        var p = LeerPayload(fila.Detall);
        if (p is null) return;
        p.Iv = true;
        fila.Detall = Serializar(p);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Builds the HTML body. Dates use the Ar culture, and user text is escaped with HtmlDeTexto.
    /// </summary>
    private static string CuerpoInvitacion(string titulo, DateTime cuando, Payload p, string organizador, bool actualiza)
    {
        var dia = cuando.ToString("dddd d 'de' MMMM", Ar);
        // A duration of zero or less defaults to 30 minutes, so 10:00 with Du 0 shows as 10:00 to
        // 10:30.
        var hasta = cuando.AddMinutes(p.Du > 0 ? p.Du : 30);
        var repite = p.R == AgendaRepeticion.Nunca ? null : AgendaReglas.Descripcion(p.R, p.D, p.A);
        // The button appears only for a link that LinkValido accepts. Reunion(link) supplies a
        // meeting name for the label; otherwise the label is "Abrir el link".
        var link = AgendaReglas.LinkValido(p.W) ? p.W.Trim() : null;
        var tipo = AgendaReglas.Reunion(link);
        var enlace = link is null ? "" :
            $"<p style=\"margin:14px 0;\"><a href=\"{HtmlDeTexto(link)}\" style=\"display:inline-block;padding:10px 18px;background:#4f46e5;color:#fff;text-decoration:none;border-radius:8px;font-weight:600;\">{(tipo is null ? "Abrir el link" : "Unirse a " + HtmlDeTexto(tipo))}</a><br/><span style=\"font-size:12px;color:#6b7280;\">{HtmlDeTexto(link)}</span></p>";
        return $"""
            <div style="font-family:Segoe UI,Roboto,Helvetica,Arial,sans-serif;font-size:14px;color:#1f2937;max-width:560px;">
              <p style="margin:0 0 4px;color:#6b7280;font-size:12px;text-transform:uppercase;letter-spacing:.04em;">{(actualiza ? "Cambió la invitación" : "Invitación")}</p>
              <h2 style="margin:0 0 10px;font-size:20px;">{HtmlDeTexto(titulo)}</h2>
              <p style="margin:0 0 6px;"><strong>{HtmlDeTexto(char.ToUpper(dia[0]) + dia[1..])}</strong> de <strong>{cuando:HH:mm}</strong> a <strong>{hasta:HH:mm}</strong> (hora de Argentina)</p>
              {(repite is null ? "" : $"<p style=\"margin:0 0 6px;color:#6b7280;\">Se repite: {HtmlDeTexto(repite.ToLower(Ar))}.</p>")}
              {(string.IsNullOrWhiteSpace(p.N) ? "" : $"<div style=\"margin:12px 0;padding:10px 12px;background:#f3f4f6;border-radius:8px;line-height:1.5;\">{AgendaNotas.Html(p.N)}</div>")}
              {enlace}
              <p style="margin:12px 0 0;">Te invita <strong>{HtmlDeTexto(organizador)}</strong>. Aceptala o rechazala desde tu calendario (el archivo invitacion.ics adjunto); si respondés este mail, le llega a esa persona.</p>
              <p style="margin:18px 0 0;color:#9ca3af;font-size:12px;">Lo mandó la Agenda de MelvaZa.</p>
            </div>
            """;
    }

    // =========================================================================
    // Gestión de vínculos (atar un evento / sacarlo al ver la cosa)
    // =========================================================================

    /// Atajo: los eventos que tienen a este cliente en su lista de vínculos.
    public Task<AgendaContactoDTO> EventosDeClienteAsync(int cliente, CancellationToken ct)
        => EventosDeVinculoAsync(AgendaVinculo.Cliente, cliente, ct);

    /// <summary>Ata el evento (y las demás filas de su lote) a un cliente, proyecto o acta.</summary>
    public async Task<AgendaRespuestaDTO> VincularAsync(int numero, AgendaVinculoItemDTO vinculo, CancellationToken ct)
    {
        var dto = new AgendaRespuestaDTO();
        try
        {
            if (Contexto() is not ({ } alias, var usuario))
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
            // Rejects a missing type or an id of zero or below before touching the database.
            if (vinculo.Tipo == AgendaVinculo.Ninguno || vinculo.Id <= 0)
                return Fallar(dto, CreateParameterError("Elegí a qué atar el evento."));
            using var db = dbFactory.CreateDbContext(alias);
            var (fila, error) = await EventoPropioAsync(db, numero, usuario, ct);
            if (fila is null) return Fallar(dto, error);
            // The single link is checked by the same validator used when saving, wrapped in a
            // request that holds only this link.
            var invalido = await VinculoInvalidoAsync(db, alias, new AgendaGuardarRequestDTO { Vinculos = [vinculo] }, []);
            if (invalido is not null) return Fallar(dto, CreateParameterError(invalido));
            var nuevo = VinculosJson([vinculo])[0];
            foreach (var del in await FilasDelLoteAsync(db, fila))
            {
                var p = LeerPayload(del.Detall);
                if (p is null) continue;
                // Each type keeps a single link, so an existing link of the same type is replaced.
                // With Cliente 7 and Proyecto 3, attaching Cliente 9 leaves Proyecto 3 and Cliente
                // 9.
                var otros = LeerVinculos(p).Where(v => v.Tipo != vinculo.Tipo).ToList();
                // With five others already present the link is refused, which caps the total at
                // five. An early return here saves none of the batch's rows.
                if (otros.Count >= 5)
                    return Fallar(dto, CreateParameterError("El evento ya está atado a 5 cosas: sacale una antes."));
                p.V = VinculosJson(otros) ?? new List<VinculoJson>();
                p.V.Add(nuevo);
                p.Lk = 0;
                var detall = Serializar(p);
                // The serialized detail is capped at 1024 characters per row.
                if (detall.Length > 1024)
                    return Fallar(dto, CreateParameterError("El evento tiene demasiados datos para sumarle otro vínculo: acortá las notas."));
                del.Detall = detall;
            }
            // All rows of the batch are saved together, after every row has passed the checks.
            await db.SaveChangesAsync(ct);
            // The batch is read again after saving so the published rows carry the new detail.
            Publicar(alias, await FilasDelLoteAsync(db, fila), usuario);
            dto.Item = Mapear(fila, usuario, alias);
            dto.Mensaje = "Evento atado a " + AgendaReglas.NombreVinculo(vinculo.Tipo).ToLowerInvariant() + ".";
            return dto;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation of this request's token gets this message; any other
            // cancellation falls to the generic error below.
            return Fallar(dto, CreateParameterError("Se cortó el pedido."));
        }
        catch (Exception ex)
        {
            Registrar(ex, $"atar el recordatorio N° {numero}");
            return Fallar(dto, CreateGenericError("No se pudo atar el evento. Si vuelve a pasar, avisale al administrador.", ex, 500));
        }
    }
}
