/*
 * Handles the Gmail side of agenda mail through the Gmail REST API: finding a sender's latest
 * message and its unsubscribe data, sending an unsubscribe mail, archiving a sender's inbox mail,
 * and keeping push notifications for inbox changes. AsegurarGmailAsync registers or renews a watch
 * per Google mailbox, stores it on the account and indexes it. DetenerGmailAsync stops watches and
 * drops them from the Vigilados index. When a notification arrives, AvisosGmailAsync reads the
 * history since the last processed id and turns it into mail events. The last processed history id
 * per alias, user and mailbox is shared in HistorialesGmail between watch renewal and notification
 * handling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.Hosting;
using MimeKit;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using RalbeTia.Sdk;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
    {
        private async Task<(string Id, Desuscripcion Baja)> UltimoDeGmailAsync(Abierto b, string direccion, CancellationToken ct)
        {
            // Asks for at most one id, so only the newest matching message is inspected; with no
            // match the result has a null id and an empty unsubscribe record.
            var (ids, _) = await IdsGmailAsync(b, $"from:{direccion}", 1, ct, null);
            if (ids.Count == 0) return (null, new Desuscripcion(null, null, false));
            var m = (await MetadatosGmailAsync(b, ids, ct, EncabezadosLimpieza)).FirstOrDefault();
            return m == null ? (null, new Desuscripcion(null, null, false))
                : (ids[0], BajaDe(nombre => Encabezado(m["payload"], nombre) ?? string.Empty));
        }

        private async Task<Respuesta> MailDeBajaGmailAsync(Abierto b, string para, string asunto, CancellationToken ct)
        {
            // The unsubscribe request is a plain-text message with body "unsubscribe", sent from
            // the open mailbox's own address to the parsed target address.
            var mensaje = new MimeMessage { Subject = asunto };
            mensaje.From.Add(new MailboxAddress(b.Nombre ?? string.Empty, b.Direccion));
            mensaje.To.Add(MailboxAddress.Parse(para));
            mensaje.Body = new TextPart("plain") { Text = "unsubscribe" };
            // The multipart upload carries empty JSON metadata plus the raw MIME bytes, which
            // Gmail sends as they are.
            var p = await GmailAsync(
                b,
                HttpMethod.Post,
                "https://gmail.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=multipart",
                Multiparte(new JsonObject(), Bytes(mensaje)),
                ct);
            return p;
        }

        private async Task<(int Movidos, ErrorModelDTO Error)> ArchivarRemitenteGmailAsync(Abierto b, string direccion, CancellationToken ct)
        {
            // A non-null second value means the id listing failed, so nothing is archived.
            var (ids, falta) = await IdsGmailAsync(b, $"in:inbox from:{direccion}", 500, ct, null);
            if (falta != null) return (0, ErrorGmail(falta, "leer los mails del remitente"));
            var movidos = 0;
            // Ids are deduplicated and sent in batches of at most 1000, the batchModify limit.
            // Removing the INBOX label archives the messages without deleting them.
            foreach (var tanda in ids.Distinct().Chunk(1000))
            {
                var p = await GmailAsync(
                    b,
                    HttpMethod.Post,
                    "messages/batchModify",
                    Json(new JsonObject
                    {
                        ["ids"] = new JsonArray(tanda.Select(id => (JsonNode)id).ToArray()),
                        ["removeLabelIds"] = new JsonArray((JsonNode)"INBOX"),
                    }),
                    ct);
                if (!p.Ok)
                {
                    // A failed batch stops the loop. If earlier batches already succeeded, the
                    // partial count is returned with no error, e.g. 1500 ids where the second
                    // batch fails gives (1000, null).
                    return (movidos, movidos == 0 ? ErrorGmail(p, "archivar los mails del remitente") : null);
                }
                movidos += tanda.Length;
            }
            return (movidos, null);
        }

        private string TemaGmail => oauth.Valor("Google:TemaGmail", TemaGmailDeSabio);

        /// <summary>
        /// Push notifications are only set up when Google is configured and the API URL passes
        /// oauth.EsEstaApi against oauth.Central of that same URL.
        /// </summary>
        private bool RecibeAvisosGmail(string urlApi) =>
            oauth.GoogleConfigurada
            && urlApi != null
            && oauth.EsEstaApi(oauth.Central(urlApi), urlApi);

        /// <summary>
        /// Returns how many Gmail mailboxes have a live watch after the call, counting both renewed
        /// and still-valid ones.
        /// </summary>
        private async Task<int> AsegurarGmailAsync(string alias, int usuario, Guardado g, string urlApi, CancellationToken ct)
        {
            if (urlApi != null)
            {
                // The last non-null API URL is remembered so later calls without one can still
                // decide. The check falls back from urlApi to the public API URL to that
                // remembered value.
                _urlApiVista = urlApi;
            }
            if (!RecibeAvisosGmail(urlApi ?? oauth.UrlPublicaApi ?? _urlApiVista))
            {
                return 0;
            }
            var vivos = 0;
            var nuevas = new List<(string Id, string Buzon, VigiaGmail Vigia)>();
            // Only Google accounts with a refresh token are considered.
            foreach (var c in g.Cuentas.Where(c => c.Google && !string.IsNullOrEmpty(c.Tokens?.Renovar)))
            {
                foreach (var (buzon, direccion, actual) in BuzonesGmail(c).ToList())
                {
                    // A watch that outlives now plus RenovarGmailAntes is kept as is and only
                    // re-indexed.
                    if (actual != null && actual.VenceUtc > DateTime.UtcNow.Add(RenovarGmailAntes))
                    {
                        IndexarGmail(alias, usuario, c);
                        vivos++;
                        continue;
                    }
                    var (b, error) = await AbrirAsync(alias, usuario, buzon, ct, admiteGoogle: true);
                    if (b == null) continue;
                    var pedido = new JsonObject
                    {
                        ["topicName"] = TemaGmail,
                        ["labelIds"] = new JsonArray((JsonNode)"INBOX"),
                        ["labelFilterBehavior"] = "include",
                    };
                    var p = await GmailAsync(b, HttpMethod.Post, "watch", Json(pedido), ct);
                    var historial = p.Ok ? p.Json?["historyId"]?.ToString() : null;
                    // Without a historyId the watch is treated as failed. The warning key includes
                    // the HTTP code, so each distinct failure is reported once.
                    if (historial == null || historial.Length == 0)
                    {
                        AvisarUnaVez($"{alias}|{buzon}|gmail|{(int)p.Codigo}", $"Agenda · mail: Gmail no aceptó el aviso al instante de {direccion} ({alias}): {MensajeGmail(p)}");
                        continue;
                    }
                    // Gmail gives expiration in Unix milliseconds. If it is absent, seven days
                    // from now is assumed.
                    var vence = long.TryParse(p.Json["expiration"]?.ToString(), out var ms)
                        ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime : DateTime.UtcNow.AddDays(7);
                    var clave = $"{alias}|{usuario}|{buzon}";
                    // The starting point prefers the in-memory processed id, then the stored
                    // watch's id, and only then the fresh one. This way changes between the old
                    // and new watch are still read by AvisosGmailAsync.
                    var desde = HistorialesGmail.TryGetValue(clave, out var ya) ? ya.ToString(CultureInfo.InvariantCulture)
                        : actual?.Historial ?? historial;
                    var nuevo = new VigiaGmail { Historial = desde, VenceUtc = vence };
                    PonerVigia(c, buzon, nuevo);
                    IndexarGmail(alias, usuario, c);
                    nuevas.Add((c.Id, buzon, nuevo));
                    vivos++;
                }
            }
            if (nuevas.Count > 0)
            {
                // The new watches are applied again to a freshly loaded row by account id and
                // saved. The save uses no cancellation so watches already created on Gmail are not
                // left unrecorded.
                await ConFilaAsync(alias, usuario, f =>
                {
                    foreach (var (cuenta, buzon, vigia) in nuevas)
                    {
                        var quien = f.Cuentas.FirstOrDefault(x => x.Id == cuenta);
                        if (quien != null) PonerVigia(quien, buzon, vigia);
                    }
                    return Task.FromResult((true, true));
                }, false, CancellationToken.None);
            }
            return vivos;
        }
        private async Task DetenerGmailAsync(string alias, int usuario, string cuenta, string compartido)
        {
            var g = await LeerAsync(alias, usuario, false);
            var c = g.Cuentas.FirstOrDefault(c => c.Id == cuenta && c.Google);
            if (c == null) return;
            foreach (var (buzon, direccion, vigilado) in BuzonesGmail(c))
            {
                // Only mailboxes with a watch are stopped. When compartido is given, only the
                // mailbox whose address matches it case-insensitively is stopped.
                if (vigilado == null || (compartido != null && !string.Equals(direccion, compartido, StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    var (b, _) = await AbrirAsync(alias, usuario, buzon, CancellationToken.None, admiteGoogle: true);
                    if (b != null) await GmailAsync(b, HttpMethod.Post, "stop", null, CancellationToken.None);
                }
                catch (Exception miErr) when (miErr is HttpRequestException || miErr is TaskCanceledException) { }
                if (Vigilados.TryGetValue(direccion.Trim(), out var d)) d.TryRemove($"{alias}|{usuario}|{buzon}", out _);
            }
        }

        /// <summary>
        /// The mailbox key starts with the account id before the first '|'. When conOyentes is
        /// false, only mailboxes in BuzonesConAuto are handled and only "created" changes are
        /// reported.
        /// </summary>
        public async Task<List<MailEventoDTO>> AvisosGmailAsync(string alias, int usuario, string buzon, ulong historial, CancellationToken ct, bool conOyentes = true)
        {
            var eventos = new List<MailEventoDTO>();
            var g = await LeerAsync(alias, usuario, false);
            var cuenta = g.Cuentas.FirstOrDefault(x => x.Id == buzon.Split('|', 2)[0] && x.Google);
            var este = cuenta == null ? default : BuzonesGmail(cuenta).FirstOrDefault(x => x.Item1 == buzon);
            if (cuenta == null || este.Item1 == null) return eventos;
            if (!conOyentes && !BuzonesConAuto(cuenta).Contains(buzon)) return eventos;
            var (b, _) = await AbrirAsync(alias, usuario, buzon, ct, admiteGoogle: true);
            if (b == null) return eventos;
            var clave = $"{alias}|{usuario}|{buzon}";
            // Last processed id: in-memory first, then the stored watch's id if it parses as plain
            // digits, otherwise 0.
            var desde = HistorialesGmail.TryGetValue(clave, out var ya) ? ya
                : ulong.TryParse(este.Item3?.Historial, NumberStyles.None, CultureInfo.InvariantCulture, out var guardado) ? guardado : (ulong)0;
            // Notifications at or below the last processed id are duplicates or out of order and
            // yield no events.
            if (desde >= historial) return eventos;
            // The id is advanced before reading the history, so a repeated notification for the
            // same id is dropped even if this one fails; a failure instead ends in a Resincronizar
            // event.
            HistorialesGmail[clave] = historial;
            // With no known starting point, the history cannot be diffed, so a full resync is
            // requested.
            if (desde == 0)
            {
                eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Resincronizar, Buzon = buzon });
                return eventos;
            }
            try
            {
                var cambios = new Dictionary<string, string>(StringComparer.Ordinal);
                string tokenHs = null;
                var paginas = 0;
                // Reads at most three pages of 100 history records. The first page is read
                // unconditionally, then `++paginas < 3` allows two more.
                do
                {
                    var p = await GmailAsync(b, HttpMethod.Get,
                        $"history?startHistoryId={desde}&labelId=INBOX&maxResults=100" + (tokenHs == null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(tokenHs)), null, ct);
                    // Gmail answers 404 when the start history id is too old, which also forces a
                    // resync.
                    if (p.Codigo == HttpStatusCode.NotFound)
                    {
                        eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Resincronizar, Buzon = buzon });
                        return eventos;
                    }
                    if (!p.Ok) throw new HttpRequestException($"Gmail respondió {(int)p.Codigo} al leer el historial.");
                    foreach (var h in p.Json?["history"]?.AsArray() ?? new JsonArray())
                    {
                        // A later record for the same message overwrites an earlier one, so each
                        // id keeps only its last classification.
                        void anotar(string id, string como) { if (id != null) cambios[id] = como; }
                        foreach (var mas in h?["messagesAdded"]?.AsArray() ?? new JsonArray())
                            anotar(mas?["message"]?["id"]?.GetValue<string>(), EtiquetasDe(mas["message"]).Contains("INBOX") ? "created" : "updated");
                        foreach (var poner in h?["labelsAdded"]?.AsArray() ?? new JsonArray())
                            anotar(poner?["message"]?["id"]?.GetValue<string>(), (poner?["labelIds"]?.AsArray() ?? new JsonArray()).Any(e => e?.GetValue<string>() == "INBOX") ? "created" : "updated");
                        foreach (var quitar in h?["labelsRemoved"]?.AsArray() ?? new JsonArray())
                            anotar(quitar?["message"]?["id"]?.GetValue<string>(), (quitar?["labelIds"]?.AsArray() ?? new JsonArray()).Any(e => e?.GetValue<string>() == "INBOX") ? "deleted" : "updated");
                        foreach (var borrar in h?["messagesDeleted"]?.AsArray() ?? new JsonArray())
                            anotar(borrar?["message"]?["id"]?.GetValue<string>(), "deleted");
                    }
                    tokenHs = p.Json?["nextPageToken"]?.GetValue<string>();
                }
                while (tokenHs != null && ++paginas < 3);
                var lista = cambios.Where(x => conOyentes || x.Value == "created").ToList();
                // Above MaxPorAviso changes a resync is requested, but the first MaxPorAviso are
                // still reported.
                if (lista.Count > MaxPorAviso) eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Resincronizar, Buzon = buzon });
                var nombres = await EtiquetasGmailAsync(b, ct, false);
                // Metadata is fetched only for ids not already classified as deleted.
                var ids = lista.Take(MaxPorAviso).Where(x => x.Value != "deleted").Select(x => x.Key).ToList();
                var meta = (await MetadatosGmailAsync(b, ids, ct, null)).ToDictionary(m => m["id"].GetValue<string>(), StringComparer.Ordinal);
                foreach (var (id, como) in lista.Take(MaxPorAviso))
                {
                    // A message with no metadata or no longer in INBOX is reported as deleted, and
                    // only when listeners are present.
                    if (como == "deleted" || !meta.TryGetValue(id, out var m) || !EtiquetasDe(m).Contains("INBOX"))
                    {
                        if (conOyentes) eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Borrado, Buzon = buzon, Id = id });
                        continue;
                    }
                    eventos.Add(new MailEventoDTO
                    {
                        Tipo = como == "created" ? MailEventoTipo.Nuevo : MailEventoTipo.Cambio,
                        Buzon = buzon, Id = id,
                        Mensaje = ResumenGmail<MailResumenDTO>(m, buzon, nombres),
                        Reciente = como == "created" && LlegoGmail(m) > DateTime.UtcNow - Reciente,
                    });
                }
                var et = await GmailAsync(b, HttpMethod.Get, "labels/INBOX", null, ct);
                // The INBOX unread count, when returned, is copied onto every event of this
                // notification.
                if (et.Json?["messagesUnread"]?.GetValue<int>() is { } noLeidos)
                {
                    eventos.ForEach(e => e.NoLeidos = noLeidos);
                }
            }
            catch (Exception miErr) when (miErr is HttpRequestException || miErr is TaskCanceledException || miErr is JsonException || miErr is InvalidOperationException)
            {
                // Network, cancellation, JSON or cast errors append a resync after any events
                // already built.
                eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Resincronizar, Buzon = buzon });
            }
            return eventos;
        }
    }
}
