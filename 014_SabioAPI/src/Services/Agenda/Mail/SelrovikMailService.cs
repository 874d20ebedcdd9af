/*
 * Keeps the mail cards that Selrovik proposes in the proposal store, keyed by the session's alias
 * and user, the kind "mail" and a short id, and lets the chat show, send or discard them. Guardar
 * stores a new card. Tarjeta, EnviarAsync and Descartar each reload the card through Recuperar
 * and, after changing it, write it back with Regrabar. Sending goes through the agenda mail
 * service, and the card records the final recipients, subject, attachments and outcome. Errors are
 * returned inside the DTO rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail;
// SELROVIK MAIL) La tarjeta que Selrovik deja en el chat para terminar un mail.
public sealed class SelrovikMailService : ServiceErrorBase
{
    private readonly RalbeTiaPropuestaStore _propuestas;
    private readonly IAgendaMailService _mail;
    private readonly IHttpContextAccessor _http;
    // Ids whose send is in progress in this process.
    private static readonly ConcurrentDictionary<string, byte> EnCurso = new(StringComparer.Ordinal);
    public SelrovikMailService(RalbeTiaPropuestaStore propuestas, IAgendaMailService mail, IHttpContextAccessor http)
    { _propuestas = propuestas; _mail = mail; _http = http; }

    // SELROVIK MAIL) Selrovik arma la tarjeta y la deja guardada hasta que alguien la mande.
    public string? Guardar(SelrovikMailRegistro registro)
    {
        // Without a session alias and a "User" claim, nothing is stored and null is returned.
        var quien = Clave();
        if (quien is null) return null;
        // The "N" format gives 32 hex digits with no hyphens, and the id keeps the first 12.
        registro.Id = Guid.NewGuid().ToString("N")[..12];
        _propuestas.Guardar(quien.Value.alias, quien.Value.user, "mail", registro, registro.Id);
        return registro.Id;
    }

    // SELROVIK MAIL) La tarjeta que se muestra en el chat, con el estado con el que quedó.
    public SelrovikMailDTO Tarjeta(string id)
    { var dto = new SelrovikMailDTO(); var r = Recuperar(id, dto); return r is null ? dto : Vista(r, dto); }

    // SELROVIK MAIL) Arma el mail y lo manda (o lo deja en Borradores). Hecho, queda anotado en la tarjeta.
    public async Task<SelrovikMailDTO> EnviarAsync(string id, MailEnviarRequestDTO pedido, CancellationToken ct)
    {
        var dto = new SelrovikMailDTO();
        // A null id becomes the empty string so it can be used as a dictionary key. TryAdd fails
        // while another call with the same id is still running.
        var clave = id ?? string.Empty;
        if (!EnCurso.TryAdd(clave, 0))
            return Fallar(dto, CreateParameterError("Este mail ya se está mandando."));
        try
        {
        var r = Recuperar(id, dto);
        if (r is null) return dto;
        // Only a pending card can go out, and each other state gets its own message.
        if (r.Estado != SelrovikMailEstado.Pendiente)
            return Fallar(dto, CreateParameterError(r.Estado switch
            {
                SelrovikMailEstado.Enviado => "Este mail ya salió.",
                SelrovikMailEstado.EnBorradores => "Este mail quedó en Borradores: seguilo desde la Agenda → Mail.",
                _ => "Este mail se descartó: pedile a Selrovik que lo vuelva a armar.",
            }));
        // These are the ids of stored attachments that the user removed, matched ordinally.
        var quitar = (pedido.QuitarAdjuntos ?? []).ToHashSet(StringComparer.Ordinal);
        var envio = new MailEnviarRequestDTO
        {
            Buzon = r.Modo == MailModo.Nuevo && !string.IsNullOrWhiteSpace(pedido.Buzon) ? pedido.Buzon : r.Buzon,
            Modo = r.Modo, MensajeId = r.MensajeId,
            Para = pedido.Para ?? [], Cc = pedido.Cc ?? [], Cco = pedido.Cco ?? [],
            Asunto = pedido.Asunto ?? string.Empty, Html = pedido.Html ?? string.Empty,
            Adjuntos =
            [
                .. r.Archivos.Where(a => !quitar.Contains(a.Id) && a.Base64.Length > 0)
                    .Select(a => new MailAdjuntoNuevoDTO { Nombre = a.Nombre, Tipo = a.Tipo, Base64 = a.Base64 }),
                .. pedido.Adjuntos ?? [],
            ],
            Borrador = pedido.Borrador,
        };
        // The card is changed only after a successful send, so a failed send leaves it pending and
        // it can be sent again.
        var envioRes = await _mail.EnviarAsync(envio, ct);
        if (!envioRes.Success)
            return Fallar(dto, envioRes.Error ?? CreateGenericError("No se pudo mandar el mail.", null, 500));
        r.Buzon = envio.Buzon; r.Para = envio.Para; r.Cc = envio.Cc; r.Asunto = envio.Asunto; r.Html = envio.Html;
        r.Archivos =
        [
            .. r.Archivos.Where(a => !quitar.Contains(a.Id)),
            .. pedido.Adjuntos?.Select(a => new SelrovikMailArchivo { Nombre = a.Nombre, Bytes = MailReglas.Bytes(a) }) ?? [],
        ];
        foreach (var a in r.Archivos) a.Base64 = string.Empty;   //SELROVIK MAIL) Los archivos ya quedaron en el archivo: acá pesan de más.
        r.Estado = pedido.Borrador ? SelrovikMailEstado.EnBorradores : SelrovikMailEstado.Enviado;
        r.Cuando = DateTime.UtcNow;
        // The draft id is kept only for drafts, so that Vista can link to the draft.
        r.BorradorId = pedido.Borrador ? envioRes.Id : null;
        // Each recipient shows its name, or its address when the name is blank. For example, one
        // named recipient plus one with only an address gives "Name, address".
        var destino = string.Join(", ", envio.Para.Concat(envio.Cc).Select(d => string.IsNullOrWhiteSpace(d.Nombre) ? d.Direccion : d.Nombre));
        r.Detalle = pedido.Borrador
            ? "Quedó en Borradores: lo mandás desde la Agenda → Mail o desde Outlook."
            : "Mandado" + (destino.Length > 0 ? " a " + destino : string.Empty) + ".";
        Regrabar(r);
        return Vista(r, dto);
        }
        finally
        {
            EnCurso.TryRemove(clave, out _);
        }
    }

    // SELROVIK MAIL) Lo cancelan: no sale nada y queda anotado.
    public SelrovikMailDTO Descartar(string id)
    {
        var dto = new SelrovikMailDTO();
        var r = Recuperar(id, dto);
        if (r is null) return dto;
        // A card that is no longer pending is left unchanged and simply shown as it is.
        if (r.Estado != SelrovikMailEstado.Pendiente) return Vista(r, dto);
        r.Estado = SelrovikMailEstado.Descartado;
        r.Cuando = DateTime.UtcNow;
        r.Detalle = "Descartado: no salió.";
        foreach (var a in r.Archivos) a.Base64 = string.Empty;
        Regrabar(r);
        return Vista(r, dto);
    }

    private SelrovikMailRegistro? Recuperar(string id, SelrovikMailDTO dto)
    {
        var quien = Clave();
        // Fallar fills the DTO, so callers just return that DTO when they get null.
        if (quien is null) { Fallar(dto, CreateUnauthorizedError("No se pudo identificar la sesión. Volvé a iniciar sesión.")); return null; }
        var r = _propuestas.Recuperar<SelrovikMailRegistro>(quien.Value.alias, quien.Value.user, "mail", id);
        if (r is null) Fallar(dto, CreateNotFoundError("Ese mail ya no está (pasaron más de 14 días): pedile a Selrovik que lo vuelva a armar."));
        return r;
    }

    private void Regrabar(SelrovikMailRegistro r)
    { var quien = Clave(); if (quien is not null) _propuestas.Guardar(quien.Value.alias, quien.Value.user, "mail", r, r.Id); }

    private static SelrovikMailDTO Vista(SelrovikMailRegistro r, SelrovikMailDTO dto)
    {
        dto.Id = r.Id; dto.Buzon = r.Buzon; dto.Modo = r.Modo; dto.RespondeA = r.RespondeA;
        dto.Para = r.Para; dto.Cc = r.Cc; dto.Asunto = r.Asunto; dto.Html = r.Html;
        dto.Adjuntos = r.Archivos.Select(a => new SelrovikMailAdjuntoDTO { Id = a.Id, Nombre = a.Nombre, Bytes = a.Bytes }).ToList();
        dto.Estado = r.Estado; dto.Cuando = r.Cuando; dto.Detalle = r.Detalle;
        // The link prefers the draft id and falls back to the original message id. For example,
        // mailbox "a b" and id "x/1" give "/agenda?vista=mail&b=a%20b&m=x%2F1".
        dto.Link = r.BorradorId is { Length: > 0 } b ? Link(r.Buzon, b)
            : r.MensajeId is { Length: > 0 } m ? Link(r.Buzon, m) : null;
        return dto;
    }

    private static string Link(string buzon, string mensaje)
        => "/agenda?vista=mail&b=" + Uri.EscapeDataString(buzon) + "&m=" + Uri.EscapeDataString(mensaje);

    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    { dto.Success = false; dto.Error = error; return dto; }

    private (string alias, string user)? Clave()
    {
        var principal = _http.HttpContext?.User;
        var alias = principal?.GetAlias();
        var user = principal?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
        // Both the alias and the "User" claim must be non-blank, or the session counts as
        // unidentified.
        return !string.IsNullOrWhiteSpace(alias) && !string.IsNullOrWhiteSpace(user) ? (alias, user) : null;
    }
}
