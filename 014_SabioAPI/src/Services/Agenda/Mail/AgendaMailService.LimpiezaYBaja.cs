/*
 * Finds the senders that fill a mailbox's inbox and unsubscribes from their lists, using Microsoft
 * Graph for Outlook and the Gmail API for Gmail. LimpiezaAsync opens the mailbox, reads its inbox
 * messages and drops the owner's own address. It then passes them to ArmarLimpiezaAsync, which
 * groups them by sender, filters and ranks the groups, and gets each sender's unsubscribe data
 * through a provider-specific callback. DarseDeBajaAsync takes one chosen sender and reads the
 * unsubscribe data of that sender's newest message. It tries a one-click HTTP request first, then
 * sending an unsubscribe mail, then returns the link. Both public methods log HTTP, JSON,
 * cancellation, invalid-operation and format exceptions and turn them into a generic error.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.Agenda;
using SabioDbContext;
using Serilog;

namespace SabioAPI.Services.Agenda.Mail;

/// <summary>
/// La limpieza del buzón: los remitentes masivos de la bandeja de entrada y la baja de sus listas,
/// en Outlook por Microsoft Graph y en Gmail por su API.
/// </summary>
public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    public async Task<MailLimpiezaDTO> LimpiezaAsync(string buzon, CancellationToken ct)
    {
        var dto = new MailLimpiezaDTO();
        var (abierto, error) = await AbrirAsync(buzon, ct, true);
        if (abierto == null) return Fallar(dto, error!);

        try
        {
            if (abierto.Google)
            {
                var (revisados, errorGmail) = await RevisarGmailAsync(abierto, ct);
                if (errorGmail != null) return Fallar(dto, errorGmail);

                var propiaGmail = abierto.Direccion.Trim().ToLowerInvariant();
                // Gmail already returns unsubscribe data with each message, so each sender keeps
                // the data of its newest message. For example, a sender with mails on Monday and
                // Wednesday gets Wednesday's data. The callback ignores the groups it receives and
                // returns this dictionary.
                var bajasGmail = revisados.GroupBy(x => x.Revisado.Direccion)
                    .ToDictionary(x => x.Key, x => x.OrderByDescending(y => y.Revisado.Fecha).First().Baja);
                return await ArmarLimpiezaAsync(dto, revisados.Select(x => x.Revisado)
                    .Where(m => m.Direccion != propiaGmail).ToList(), propiaGmail, _ => Task.FromResult(bajasGmail));
            }

            // The same semaphore is used for the two inbox reads and for the per-sender lookups in
            // the callback. That limits the requests made through it to three at a time. It is
            // disposed only after ArmarLimpiezaAsync has awaited the callback, so the semaphore
            // stays alive while the callback runs.
            var turno = new SemaphoreSlim(3);
            using (turno)
            {
                // la bandeja Otros y la Prioritaria, a la vez
                var otros = PedirEnTurnoAsync(turno, abierto, HttpMethod.Get, Bandeja("other"), null, ct);
                var prioritarios = PedirEnTurnoAsync(turno, abierto, HttpMethod.Get, Bandeja("focused"), null, ct);
                // WhenAll keeps the input order, so leidas[0] is the Other inbox and leidas[1] is
                // the Focused inbox. The true and false arguments below mark which messages came
                // from Other.
                var leidas = await Task.WhenAll(otros, prioritarios);

                var mala = leidas.FirstOrDefault(r => !r.Ok);
                if (mala != null) return Fallar(dto, ErrorGraph(mala, "leer la bandeja de entrada"));

                // The own address comes from DireccionAsync, lowercased and trimmed, so it can be
                // compared with sender keys.
                var propia = (await DireccionAsync(buzon)).Trim().ToLowerInvariant();
                var mensajes = Revisados(leidas[0], true)
                    .Concat(Revisados(leidas[1], false))
                    .Where(m => m.Direccion != propia).ToList();
                return await ArmarLimpiezaAsync(dto, mensajes, propia,
                    grupos => PedirDeDosEnDosAsync(abierto, turno, grupos, propia, ct));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException
            or InvalidOperationException or FormatException)
        {
            Registrar(ex, "revisar la bandeja para limpiarla", ct);
            return Fallar(dto, CreateGenericError($"No se pudo hablar con el proveedor del mail. Probá de nuevo en un rato.", ex));
        }

        // Builds the Graph URL for Inbox messages of one inference classification, selecting only
        // the fields that the review uses.
        string Bandeja(string clasificacion) => abierto.Base +
            "/mailFolders/Inbox/messages?$select=id,isRead,from,subject,receivedDateTime&$filter=inferenceClassification eq '" + clasificacion + "'";
    }

    /// <summary>
    /// Agrupa los mails por remitente: quedan los que cayeron en Otros o los de afuera del dominio propio
    /// con varios mails, sin los compañeros, y se ordenan por no leídos y cantidad.
    /// </summary>
    private async Task<MailLimpiezaDTO> ArmarLimpiezaAsync(MailLimpiezaDTO dto, List<Revisado> mensajes,
        string propia, Func<List<(string Clave, List<Revisado> Recientes)>, Task<Dictionary<string, Desuscripcion?>>> bajasDe)
    {
        // A group passes this first filter if any of its mails fell in Other, or if it has at
        // least three mails from another domain. For example, a colleague on the own domain with
        // five Focused mails is dropped, while an outside sender with three Focused mails stays.
        // Groups are ordered by count, so the callback receives the largest first.
        var dominio = Dominio(propia);
        var grupos = mensajes.GroupBy(m => m.Direccion)
            .Select(g => (Clave: g.Key, Recientes: g.OrderByDescending(m => m.Fecha).ToList()))
            .Where(g => g.Recientes.Any(m => m.Otros)
                || g.Recientes.Count >= 3 && Dominio(g.Clave) != dominio)
            .OrderByDescending(g => g.Recientes.Count).ToList();

        // el pedido de darse de baja de cada remitente
        var bajas = await bajasDe(grupos);
        var conocidos = await MailsDeUsuariosAsync();

        // This counts every message after the own address is removed, not only the messages of the
        // groups that are shown.
        dto.Mensajes = mensajes.Count;
        // A group is offered only if its sender is not a tenant user and either unsubscribing is
        // possible, or it has at least two mails, one of them in Other, from another domain. The
        // outside sender with three Focused mails and no unsubscribe data is dropped here.
        // Recientes is sorted newest first, so index 0 gives the latest subject and date.
        dto.Remitentes = grupos.Select(g => (g.Clave, g.Recientes, Baja: bajas.GetValueOrDefault(g.Clave)))
            .Where(g => !conocidos.Contains(g.Clave))
            .Where(g => g.Baja?.Hay == true || g.Recientes.Count >= 2
                && g.Recientes.Any(m => m.Otros) && Dominio(g.Clave) != dominio)
            .Select(g => new MailLimpiezaRemitenteDTO
            {
                Direccion = g.Clave,
                Nombre = g.Recientes.Select(m => m.Nombre).FirstOrDefault(n => !string.IsNullOrEmpty(n)),
                Cantidad = g.Recientes.Count,
                NoLeidos = g.Recientes.Count(m => !m.Leido),
                Asunto = g.Recientes[0].Asunto,
                Ultimo = g.Recientes[0].Fecha,
                PuedeBaja = g.Baja?.Hay == true,
                BajaUnClic = g.Baja?.UnClic == true,
                BajaUrl = g.Baja is { UnClic: false } ? g.Baja.Https : null
            })
            .OrderByDescending(x => x.NoLeidos).ThenByDescending(x => x.Cantidad).ToList();
        dto.Success = true;
        return dto;
    }

    /// <summary>
    /// Las direcciones de los usuarios del tenant, que nunca se ofrecen para limpiar.
    /// </summary>
    private async Task<HashSet<string>> MailsDeUsuariosAsync()
    {
        var (tenant, _) = Contexto();
        // Without a tenant the set is empty, so no address is excluded.
        if (tenant == null) return [];

        using var db = dbFactory.CreateDbContext(tenant);
        var mails = await db.Usuarios.AsNoTracking()
            .Where(u => u.Habili != true && u.Email != null && u.Email != string.Empty)
            .Select(u => u.Email).ToListAsync();
        // Addresses are trimmed and lowercased so they match the normalized sender keys.
        return mails.Select(m => m.Trim().ToLowerInvariant()).ToHashSet();
    }

    /// <summary>
    /// La baja del remitente elegido: un pedido HTTP a un clic, el mail de baja que él mismo pide mandar,
    /// o el enlace que ofrece.
    /// </summary>
    public async Task<MailBajaDTO> DarseDeBajaAsync(MailBajaRequestDTO request, CancellationToken ct)
    {
        var dto = new MailBajaDTO();
        // A null request or a blank address both end in the parameter error, before request is
        // dereferenced.
        var direccion = request?.Direccion?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(direccion)) return Fallar(dto, CreateParameterError("Elegí el remitente."));

        var (abierto, error) = await AbrirAsync(request!.Buzon, ct, true);
        if (abierto == null) return Fallar(dto, error!);

        try
        {
            Desuscripcion? baja;
            if (abierto.Google)
            {
                // The Gmail helper returns the newest message from the sender together with its
                // unsubscribe data.
                var (ultimo, encontrado) = await UltimoDeGmailAsync(abierto, direccion, ct);
                if (ultimo == null) return Fallar(dto, CreateNotFoundError($"No quedan mails de {direccion} para ver cómo darse de baja."));
                baja = encontrado;
            }
            else
            {
                // el mail más reciente de ese remitente, del que se leen las cabeceras de baja
                var lista = await GraphAsync(abierto.Token, HttpMethod.Get, abierto.Base +
                    $"/messages?$filter={FiltroRemitente(direccion)}&$select=id,receivedDateTime&$top=50", null, ct);
                if (!lista.Ok) return Fallar(dto, ErrorGraph(lista, "buscar los mails del remitente"));

                // Entries without an id are skipped. A missing receivedDateTime becomes the
                // default date and sorts last, so the newest dated message among the first fifty
                // is chosen.
                var ids = (lista.Json?["value"] as JsonArray ?? new JsonArray())
                    .Select(m => (Id: m?["id"]?.GetValue<string>(), Fecha: m?["receivedDateTime"]?.GetValue<DateTime>() ?? default))
                    .Where(m => !string.IsNullOrEmpty(m.Id))
                    .OrderByDescending(m => m.Fecha).Select(m => m.Id);
                var id = ids.FirstOrDefault();
                if (id == null) return Fallar(dto, CreateNotFoundError($"No quedan mails de {direccion} para ver cómo darse de baja."));

                // LeerBajaAsync is given a function for fetching Graph URLs, so it can read the
                // message through the same token.
                baja = await LeerBajaAsync(abierto, id, url => GraphAsync(abierto.Token, HttpMethod.Get, url, null, ct));
            }

            if (baja?.Hay != true)
                return Fallar(dto, CreateParameterError("Este remitente no ofrece darse de baja: archivá lo suyo o mandalo a No deseado."));

            // la preferida: el pedido HTTP a un clic; si falla o no lo ofrecen, el mail de baja o el enlace
            if (baja.UnClic && await UnClicAsync(baja.Https!, ct))
            {
                dto.Hecho = true;
                dto.Como = MailBajaComo.UnClic;
                dto.Success = true;
                return dto;
            }
            // el correo de baja que pide él mismo: un mensaje a esa dirección, se manda sin
            // abrir nada
            if (baja.Mailto != null)
            {
                // A null result means the mailto value could not be used, and the link is tried
                // instead.
                var partes = MailDeBaja(baja.Mailto);
                if (partes != null)
                {
                    var envio = abierto.Google
                        ? await MailDeBajaGmailAsync(abierto, partes.Value.Para, partes.Value.Asunto, ct)
                        : await GraphAsync(abierto.Token, HttpMethod.Post, abierto.Base + "/sendMail", new JsonObject
                        {
                            ["message"] = new JsonObject
                            {
                                ["subject"] = partes.Value.Asunto,
                                ["body"] = new JsonObject { ["contentType"] = "Text", ["content"] = "unsubscribe" },
                                ["toRecipients"] = new JsonArray(new JsonObject
                                    { ["emailAddress"] = new JsonObject { ["address"] = partes.Value.Para } })
                            },
                            ["saveToSentItems"] = true
                        }, ct);
                    if (envio.Ok)
                    {
                        dto.Hecho = true;
                        dto.Como = MailBajaComo.Mail;
                        dto.Success = true;
                        return dto;
                    }
                    // si el de baja no anda prueba el enlace y si no hay más, el error del de baja
                    if (baja.Https == null)
                        return Fallar(dto, abierto.Google ? ErrorGmail(envio, "mandar el mail de baja") : ErrorGraph(envio, "mandar el mail de baja"));
                }
            }
            // Here the unsubscribe is not done by the service: Hecho stays false and the URL is
            // returned for the user to open.
            if (baja.Https != null)
            {
                dto.Url = baja.Https;
                dto.Como = MailBajaComo.Link;
                dto.Success = true;
                return dto;
            }
            // Reached when unsubscribe data exists but neither a sendable mail nor a link could be
            // used.
            return Fallar(dto, CreateParameterError("La baja que ofrece este remitente no es válida: archivá lo suyo o mandalo a No deseado."));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException
            or InvalidOperationException or FormatException)
        {
            Registrar(ex, "pedir la baja de una lista de mail", ct);
            return Fallar(dto, CreateGenericError("No se pudo hablar con Microsoft. Probá de nuevo en un rato.", ex));
        }
    }
}
