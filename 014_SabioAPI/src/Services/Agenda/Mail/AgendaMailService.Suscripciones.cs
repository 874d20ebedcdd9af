/*
 * Keeps Microsoft Graph change-notification subscriptions for each stored mail account in step
 * with its mailboxes, and turns incoming notifications into mail events. AsegurarTodasAsync walks
 * the non-Google accounts, renews, recreates or drops subscriptions through AsegurarAsync, then
 * hands the Gmail side to AsegurarGmailAsync. AvisosAsync checks each notification against the
 * stored secret, repairs subscriptions that Graph reports as needing reauthorization or removed,
 * and fetches the changed messages. Subscription changes are collected as CambioSuscripcion lists
 * and written back in one pass by GuardarSuscripcionesAsync. Repairs in AvisosAsync run under the
 * per-user lock from CandadoEnVivo.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Mail;
public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    /// <summary>
    /// Returns true when at least one subscription, Microsoft or Gmail, is live after the pass.
    /// When HabilitadoAsync is false, all subscriptions are torn down and the method returns false
    /// without creating any.
    /// </summary>
    private async Task<bool> AsegurarTodasAsync(string alias, int usuario, string? url, CancellationToken ct)
    {
        if (!await HabilitadoAsync(alias, usuario, ct))
        {
            await BajarTodasAsync(alias, usuario, ct);
            return false;
        }
        var guardado = await LeerAsync(alias, usuario, true);
        var cambios = new List<CambioSuscripcion>();
        var vivos = 0;
        try
        {
            // Only non-Google accounts holding a refresh token are handled here. An account whose
            // access token cannot be obtained is skipped, and its stored subscriptions stay
            // untouched.
            foreach (var cuenta in guardado.Cuentas.Where(c => !c.Google && !string.IsNullOrEmpty(c.Tokens?.Renovar)))
            {
                var token = await AccesoAsync(alias, usuario, cuenta.Id, ct);
                if (token is null) continue;
                // The null placed first stands for the account's own mailbox, so the list holds
                // one more entry than the shared mailboxes. For example, two shared mailboxes give
                // three subscriptions to ensure.
                var buzones = cuenta.Buzones.Select(b => b.Direccion).Prepend((string?)null).ToList();
                // Subscriptions for mailboxes no longer configured are deleted at Graph and
                // recorded with a null subscription, which GuardarSuscripcionesAsync turns into a
                // removal. ToList snapshots the matches before the loop.
                foreach (var vieja in cuenta.EnVivo.Where(s => !buzones.Any(b => MismoBuzon(b, s.Buzon)))
                    .ToList())
                {
                    await BajarAsync(token, [vieja]);
                    cambios.Add(new CambioSuscripcion(cuenta.Id, vieja.Buzon, null));
                }
                foreach (var buzon in buzones)
                {
                    var vieja = cuenta.EnVivo.FirstOrDefault(s => MismoBuzon(s.Buzon, buzon));
                    var actual = await AsegurarAsync(alias, usuario, token, buzon, vieja, url, ct);
                    if (actual is not null) vivos++;
                    // AsegurarAsync returns the very same object when nothing had to change.
                    // Reference inequality therefore marks a renewal, a new subscription or a loss
                    // (null) that must be saved.
                    if (!ReferenceEquals(actual, vieja)) cambios.Add(new CambioSuscripcion(cuenta.Id, buzon, actual));
                }
            }
        }
        catch (Exception e) when ((e is HttpRequestException or JsonException or TaskCanceledException)
                                  && !ct.IsCancellationRequested)
        {
            AvisarUnaVez(alias + "|red",
                $"Agenda · mail: no se pudo pedir el aviso al instante a Microsoft ({e.GetType().Name}: {e.Message}).");
        }
        finally
        {
            // Saving in finally keeps whatever was already created or dropped at Graph before a
            // network failure, so the stored list does not lose track of subscriptions that exist
            // remotely.
            await GuardarSuscripcionesAsync(alias, usuario, cambios);
        }
        try
        {
            // State is read again so the Gmail step sees the changes just saved. It gets the
            // notification URL with the RutaAvisos suffix cut off, so base + RutaAvisos becomes
            // base. A null URL, or one without that suffix, passes null.
            vivos += await AsegurarGmailAsync(alias, usuario, await LeerAsync(alias, usuario, true),
                url is not null && url.EndsWith(RutaAvisos, StringComparison.Ordinal) ? url[..^RutaAvisos.Length] : null, ct);
        }
        catch (Exception e) when ((e is HttpRequestException or JsonException or TaskCanceledException)
                                  && !ct.IsCancellationRequested)
        {
            AvisarUnaVez(alias + "|gmail|red",
                $"Agenda · mail: no se pudo pedir el aviso al instante a Gmail ({e.GetType().Name}: {e.Message}).");
        }
        return vivos > 0;
    }
    /// <summary>
    /// Returns events for recognised notifications. With conOyentes false, output is limited to
    /// "created" changes in mailboxes listed by BuzonesConAuto. Subscription repairs happen before
    /// any message is fetched.
    /// </summary>
    public async Task<List<MailEventoDTO>> AvisosAsync(string alias, int usuario,
        IReadOnlyList<JsonNode> avisos, CancellationToken ct, bool conOyentes = true)
    {
        var eventos = new List<MailEventoDTO>();
        var guardado = await LeerAsync(alias, usuario, false);
        var porBuzon = new Dictionary<string, List<(string Tipo, string Id)>>(StringComparer.Ordinal);
        var rehacer = new List<(Cuenta Cuenta, Suscripcion Vieja)>();
        var renovar = new List<(Cuenta Cuenta, Suscripcion Vieja)>();
        foreach (var aviso in avisos)
        {
            var sid = aviso["subscriptionId"]?.GetValue<string>();
            var partes = aviso["clientState"]?.GetValue<string>()?.Split('|');
            // AsegurarAsync writes clientState as alias|usuario|secret, so only a three-part value
            // yields a secret to compare. Anything else leaves estado null, and the notification
            // is dropped.
            var estado = partes is { Length: 3 } ? partes[2] : null;
            var (cuenta, sus) = guardado.Cuentas.SelectMany(x => x.EnVivo.Select(y => (x, y)))
                .FirstOrDefault(x => x.y.Id == sid);
            // Notifications for unknown subscription ids, or whose secret does not match the
            // stored one, are ignored.
            if (cuenta is null || sus is null || estado is null || !Igual(sus.Secreto, estado)) continue;
            // Events are keyed by account id alone for the own mailbox and by "account|mailbox"
            // for a shared one. The same key is later passed to AbrirAsync.
            var buzon = sus.Buzon is null ? cuenta.Id : cuenta.Id + "|" + sus.Buzon;
            // Lifecycle notifications end their iteration inside the switch. Only a notification
            // with no lifecycleEvent falls through and is treated as a message change.
            switch (aviso["lifecycleEvent"]?.GetValue<string>())
            {
                case "missed":
                    eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Resincronizar, Buzon = buzon });
                    continue;
                case "reauthorizationRequired":
                    renovar.Add((cuenta, sus));
                    continue;
                case "subscriptionRemoved":
                    rehacer.Add((cuenta, sus));
                    eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Resincronizar, Buzon = buzon });
                    continue;
                case not null:
                    continue;
            }
            var id = aviso["resourceData"]?["id"]?.GetValue<string>();
            var tipo = aviso["changeType"]?.GetValue<string>();
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(tipo)) continue;
            if (!porBuzon.TryGetValue(buzon, out var items)) porBuzon[buzon] = items = [];
            items.Add((tipo, id));
        }
        // Repairs run under the per-user lock and against freshly read state, so a subscription
        // already replaced or removed in the meantime fails the id check and is skipped.
        if (renovar.Count > 0 || rehacer.Count > 0)
        {
            var candado = CandadoEnVivo(alias, usuario);
            await candado.WaitAsync(ct);
            try
            {
                if (!await HabilitadoAsync(alias, usuario, ct))
                {
                    await BajarTodasAsync(alias, usuario, ct);
                }
                else
                {
                    var vigente = await LeerAsync(alias, usuario, true);
                    var cambios = new List<CambioSuscripcion>();
                    foreach (var (cuenta, vieja) in renovar.Concat(rehacer))
                    {
                        if (!vigente.Cuentas.Any(x => x.Id == cuenta.Id && x.EnVivo.Any(y => y.Id == vieja.Id))) continue;
                        var token = await AccesoAsync(alias, usuario, cuenta.Id, ct);
                        if (token is null) continue;
                        // A removed subscription is passed as null, so a new one is created. One
                        // needing reauthorization is passed as a copy with default VenceUtc, which
                        // is always before now plus RenovarAntes and forces a PATCH renewal. On a
                        // 404 a new one is created; any other failure yields null, because the
                        // copy counts as expired.
                        var actual = await AsegurarAsync(alias, usuario, token, vieja.Buzon,
                            rehacer.Any(x => ReferenceEquals(x.Vieja, vieja)) ? null : new Suscripcion
                            {
                                Id = vieja.Id, Buzon = vieja.Buzon, Secreto = vieja.Secreto, Url = vieja.Url,
                                VenceUtc = default
                            },
                            vieja.Url, ct);
                        // Every result is recorded, so a null result removes the stored
                        // subscription.
                        cambios.Add(new CambioSuscripcion(cuenta.Id, vieja.Buzon, actual));
                    }
                    await GuardarSuscripcionesAsync(alias, usuario, cambios);
                }
            }
            finally { candado.Release(); }
        }
        if (!conOyentes)
        {
            var conOrden = guardado.Cuentas.SelectMany(BuzonesConAuto).ToHashSet(StringComparer.OrdinalIgnoreCase);
            porBuzon = porBuzon.Where(x => conOrden.Contains(x.Key)).ToDictionary(x => x.Key,
                x => x.Value.Where(i => i.Tipo == "created").ToList(), StringComparer.Ordinal);
        }
        foreach (var (buzon, items) in porBuzon)
        {
            try
            {
                var (abierto, error) = await AbrirAsync(alias, usuario, buzon, ct);
                if (abierto is null) continue;
                // Several notifications for one message collapse into one request: a last
                // "deleted" wins, otherwise any "created" makes it new, else it is "updated".
                // Created then updated gives created; created then deleted gives deleted. Deleted
                // then updated gives updated, and a 404 on the fetch then reports it as deleted.
                var pedidos = items.GroupBy(i => i.Id)
                    .Select(x => (Id: x.Key, Tipo: x.Last().Tipo == "deleted" ? "deleted"
                        : x.Any(i => i.Tipo == "created") ? "created" : "updated"))
                    .ToList();
                // Beyond MaxPorAviso distinct messages, only the first MaxPorAviso are fetched,
                // and a resynchronise event makes the mailbox reload.
                if (pedidos.Count > MaxPorAviso) eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Resincronizar, Buzon = buzon });
                foreach (var (id, tipo) in pedidos.Take(MaxPorAviso))
                {
                    var respuesta = tipo == "deleted" ? null : await GraphAsync(abierto.Token, HttpMethod.Get,
                        $"{abierto.Base}/messages/{Uri.EscapeDataString(id)}?$select={CamposLista}", null, ct);
                    // Deleted messages are not fetched, and a message Graph no longer finds is
                    // also reported as deleted. Other failed responses are skipped without an
                    // event.
                    if (respuesta is null || respuesta.Codigo == HttpStatusCode.NotFound)
                    {
                        eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Borrado, Buzon = buzon, Id = id });
                        continue;
                    }
                    if (!respuesta.Ok || respuesta.Json is null) continue;
                    var recibido = respuesta.Json["receivedDateTime"]?.GetValue<DateTime>().ToUniversalTime();
                    eventos.Add(new MailEventoDTO
                    {
                        Tipo = tipo == "created" ? MailEventoTipo.Nuevo : MailEventoTipo.Cambio,
                        Buzon = buzon, Id = id,
                        Mensaje = Resumen<MailResumenDTO>(respuesta.Json, buzon),
                        Reciente = tipo == "created" && recibido > DateTime.UtcNow - Reciente
                    });
                }
                var raiz = await GraphAsync(abierto.Token, HttpMethod.Get,
                    abierto.Base + "/mailFolders/inbox?$select=unreadItemCount", null, ct);
                // The inbox unread count is copied onto every event gathered so far for this
                // mailbox, including lifecycle resynchronise events added earlier.
                if (raiz.Json?["unreadItemCount"]?.GetValue<int>() is { } noLeidos)
                    eventos.Where(e => e.Buzon == buzon).ToList().ForEach(e => e.NoLeidos = noLeidos);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                          or InvalidOperationException)
            {
                // Any of these errors for one mailbox becomes a resynchronise event for it instead
                // of failing the whole batch.
                eventos.Add(new MailEventoDTO { Tipo = MailEventoTipo.Resincronizar, Buzon = buzon });
            }
        }
        return eventos;
    }
    /// <summary>
    /// Returns the subscription to store for one mailbox (null buzon means the own mailbox). This
    /// is the same object when still fresh, a renewed copy, a new one, or null when none could be
    /// kept or created.
    /// </summary>
    private async Task<Suscripcion?> AsegurarAsync(string alias, int usuario, string token, string? buzon,
        Suscripcion? actual, string? url, CancellationToken ct)
    {
        var vence = DateTime.UtcNow.Add(VidaSuscripcion);
        // A subscription pointing at a different notification URL is deleted and replaced rather
        // than renewed.
        if (actual is not null && actual.Url == url)
        {
            // No call is made while expiry is more than RenovarAntes away.
            if (actual.VenceUtc > DateTime.UtcNow.Add(RenovarAntes)) return actual;
            var renovada = await GraphAsync(token, HttpMethod.Patch, "subscriptions/" + Uri.EscapeDataString(actual.Id),
                new JsonObject { ["expirationDateTime"] = vence.ToString("o") }, ct);
            if (renovada.Ok)
            {
                var cambiada = new Suscripcion
                {
                    Id = actual.Id, Buzon = buzon, Secreto = actual.Secreto, Url = url,
                    VenceUtc = Vence(renovada) ?? vence
                };
                Indexar(alias, usuario, cambiada);
                return cambiada;
            }
            // A 404 means Graph no longer has the subscription, so control falls through to create
            // a new one. Other failures are reported, and the old subscription is kept only until
            // its own expiry.
            if (renovada.Codigo != HttpStatusCode.NotFound)
            {
                var av = $"{alias}|{buzon}|renovar|{(int)renovada.Codigo}";
                AvisarUnaVez(av, $"Agenda · mail: Microsoft no renovó el aviso al instante de {buzon ?? "un buzón propio"} ({alias}): {MensajeGraph(renovada)}");
                return actual.VenceUtc > DateTime.UtcNow ? actual : null;
            }
        }
        else if (actual is not null) await BajarAsync(token, [actual]);
        // The secret is 16 random bytes. clientState carries alias, user and secret joined by '|',
        // which AvisosAsync splits and checks. Lifecycle notifications go to the same URL.
        var secreto = AgendaOAuth.Base64Url(RandomNumberGenerator.GetBytes(16));
        var nueva = await GraphAsync(token, HttpMethod.Post, "subscriptions", new JsonObject
        {
            ["changeType"] = "created,updated,deleted",
            ["notificationUrl"] = url,
            ["lifecycleNotificationUrl"] = url,
            ["resource"] = Base(buzon) + "/mailFolders('inbox')/messages",
            ["expirationDateTime"] = vence.ToString("o"),
            ["clientState"] = $"{alias}|{usuario}|{secreto}",
            ["latestSupportedTlsVersion"] = "v1_2"
        }, ct);
        var id = nueva.Ok ? nueva.Json?["id"]?.GetValue<string>() : null;
        if (string.IsNullOrEmpty(id))
        {
            var av = $"{alias}|{buzon}|crear|{(int)nueva.Codigo}";
            AvisarUnaVez(av, $"Agenda · mail: Microsoft no aceptó el aviso al instante de {buzon ?? "un buzón propio"} ({alias}, {url}): {MensajeGraph(nueva)}");
            return null;
        }
        var creada = new Suscripcion
        {
            Id = id, Buzon = buzon, Secreto = secreto, Url = url,
            VenceUtc = Vence(nueva) ?? vence
        };
        Indexar(alias, usuario, creada);
        return creada;
    }
    /// <summary>
    /// Applies the collected changes to the stored record in one ConFilaAsync call, and an empty
    /// list writes nothing. For each change, stored subscriptions matching that mailbox are removed
    /// and the new one is added when not null. Changes for accounts no longer stored are skipped.
    /// </summary>
    private async Task GuardarSuscripcionesAsync(string alias, int usuario, List<CambioSuscripcion> cambios)
    {
        if (cambios.Count == 0) return;
        await ConFilaAsync<bool>(alias, usuario, g =>
        {
            foreach (var (cuenta, buzon, sus) in cambios)
            {
                var cta = g.Cuentas.FirstOrDefault(c => c.Id == cuenta);
                if (cta is null) continue;
                cta.EnVivo.RemoveAll(s => MismoBuzon(s.Buzon, buzon));
                if (sus is not null) cta.EnVivo.Add(sus);
            }
            return System.Threading.Tasks.Task.FromResult((true, true));
        }, false);
    }
    /// <summary>
    /// True when a Usuarios row with Numero equal to usuario exists whose Habili is not true (false
    /// or null). The query runs without tracking, on a context created for the alias.
    /// </summary>
    private async Task<bool> HabilitadoAsync(string alias, int usuario, CancellationToken ct)
    {
        using var db = dbFactory.CreateDbContext(alias);
        return await db.Usuarios.AsNoTracking().AnyAsync(u => u.Numero == usuario && u.Habili != true, ct);
    }
}
