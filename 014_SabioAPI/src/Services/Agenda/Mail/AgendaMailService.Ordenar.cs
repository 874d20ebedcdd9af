/*
 * Summarizes a mailbox's inbox by sender and applies per-sender sorting choices on either
 * Microsoft Graph or Gmail. RemitentesAsync reads recent inbox mail, groups it by lowercased
 * sender address and attaches the saved sorting state. OrdenarAsync normalizes the request, saves
 * the labels and auto flag, makes sure the labels or categories exist, then processes senders
 * concurrently, three at a time. Those concurrent tasks share counters updated with Interlocked.
 * Afterwards it records what was learned per sender and builds a result DTO whose Success depends
 * on whether any sender succeeded.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Mail
{
    /// <summary>Ordena la bandeja: en Outlook agrupa los mensajes del remitente
    /// (categoría + regla), en Gmail con etiqueta + filtro.</summary>
    public sealed partial class AgendaMailService
    {
        public async Task<(MailRemitentes? Datos, QuataTia.DTOs.DTOModels.ErrorModelDTO? Error)> RemitentesAsync(string buzon, CancellationToken ct)
        {
            (string? alias, int usuario) = Contexto();
            if (alias == null)
            {
                return (null, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
            }

            (Abierto? b, QuataTia.DTOs.DTOModels.ErrorModelDTO? error) = await AbrirAsync(buzon, default, admiteGoogle: true);
            if (b == null)
            {
                return (null, error);
            }

            try
            {
                if (b.Google)
                {
                    (List<MailRemitente>? deGmail, int revisados, QuataTia.DTOs.DTOModels.ErrorModelDTO? ge) = await RemitentesGmailAsync(b, ct);
                    if (ge != null)
                    {
                        return (null, ge);
                    }
                    // Without a saved sorting state the result falls back to an empty own-label
                    // string, an empty label list and auto off.
                    MailOrdenEstado? ordenGmail = await OrdenEstadoAsync(alias, usuario, buzon);
                    return (new MailRemitentes(ordenGmail?.Propia ?? string.Empty, revisados, deGmail!, ordenGmail?.Etiquetas ?? new List<MailEtiquetaDTO>(), ordenGmail?.Auto ?? false), null);
                }

                // Only the 300 newest inbox messages are read, newest first, selecting just the
                // fields the summary needs.
                Respuesta re = await GraphAsync(b.Token, HttpMethod.Get, $"{b.Base}/mailFolders/inbox/messages?$select=from,subject,isRead,inferenceClassification,categories&$orderby=receivedDateTime desc&$top={300}", null, ct);
                if (!re.Ok)
                {
                    return (null, ErrorGraph(re, "leer la bandeja de entrada"));
                }

                // A missing or non-array "value" becomes an empty array, so an empty inbox yields
                // an empty list rather than an error.
                JsonArray todos = re.Json?["value"] as JsonArray ?? [];
                List<(string Correo, string? Nombre, string Asunto, bool Leido, bool Otros, List<string> Categorias)> mensajes = todos
                    .Select(m =>
                    {
                        string? correo = m?["from"]?["emailAddress"]?["address"]?.GetValue<string>()?.Trim().ToLowerInvariant();
                        string? nombre = m?["from"]?["emailAddress"]?["name"]?.GetValue<string>()?.Trim();
                        string? asunto = m?["subject"]?.GetValue<string>()?.Trim();
                        // A missing isRead counts as read, so unknown state never raises the
                        // unread count.
                        bool leido = m?["isRead"]?.GetValue<bool>() ?? true;
                        // Only the exact value "other" marks a message as outside the focused
                        // inbox.
                        bool otros = m?["inferenceClassification"]?.GetValue<string>() == "other";
                        JsonArray cats = m?["categories"] as JsonArray ?? [];
                        // The null-forgiving Correo is settled by the Where below, which drops
                        // entries without an address.
                        return (Correo: correo!, Nombre: nombre, Asunto: asunto!, Leido: leido, Otros: otros,
                            Categorias: cats.Select(c => c?.GetValue<string>()).Where(c => !string.IsNullOrEmpty(c)).Select(c => c!).ToList());
                    })
                    .Where(m => !string.IsNullOrEmpty(m.Correo))
                    .ToList();

                // Example: five messages from one address, two unread and one "other", give a
                // count of 5, 2 unread and 1 other, plus at most three distinct subjects. Category
                // tallies are case-insensitive, so "Work" and "work" merge. Senders are ordered by
                // message count, largest first.
                List<MailRemitente> lista = mensajes
                    .GroupBy(m => m.Correo)
                    .Select(g => new MailRemitente(
                        g.Key,
                        g.Select(m => m.Nombre).FirstOrDefault(n => !string.IsNullOrEmpty(n)),
                        g.Count(),
                        g.Count(m => !m.Leido),
                        g.Count(m => m.Otros),
                        g.Select(m => m.Asunto).Where(a => !string.IsNullOrEmpty(a)).Distinct().Take(3).ToList(),
                        g.SelectMany(m => m.Categorias).GroupBy(c => c, StringComparer.OrdinalIgnoreCase).ToDictionary(c => c.Key, c => c.Count(), StringComparer.OrdinalIgnoreCase)))
                    .OrderByDescending(x => x.Cantidad)
                    .ToList();
                MailOrdenEstado? orden = await OrdenEstadoAsync(alias, usuario, buzon);
                // The reviewed count is mensajes.Count, i.e. only messages that had a sender
                // address.
                return (new MailRemitentes(orden?.Propia ?? string.Empty, mensajes.Count, lista, orden?.Etiquetas ?? new List<MailEtiquetaDTO>(), orden?.Auto ?? false), null);
            }
            catch (Exception ex) when ((ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException or InvalidOperationException) && !ct.IsCancellationRequested)
            {
                // Only the listed exception types are turned into a 500 error, and only while the
                // caller has not cancelled; anything else propagates.
                Registrar(ex, "leer los remitentes de la bandeja", ct);
                return (null, CreateGenericError("No se pudo hablar con Microsoft. Probá de nuevo en un rato.", ex, 500));
            }
        }

        public async Task<MailOrdenarDTO> OrdenarAsync(MailOrdenarRequestDTO request, CancellationToken ct)
        {
            MailOrdenarDTO dto = new();
            (string? alias, int usuario) = Contexto();
            if (alias == null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
            }

            if (request == null || string.IsNullOrWhiteSpace(request.Buzon))
            {
                return Fallar(dto, CreateParameterError("Elegí un buzón para ordenar."));
            }

            // Entries are deduplicated by trimmed, lowercased address, keeping the last one, so
            // "A@x" followed by "a@x " leaves only the second.
            List<MailOrdenRemitenteDTO> remitentes = (request.Remitentes ?? new List<MailOrdenRemitenteDTO>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Direccion))
                .GroupBy(x => x.Direccion.Trim().ToLowerInvariant())
                .Select(g => g.Last())
                .ToList();
            // The limit applies after deduplication, so repeated addresses do not count against
            // it.
            if (remitentes.Count > MaxEnviadosEsperando)
            {
                return Fallar(dto, CreateParameterError($"Elegí hasta {MaxEnviadosEsperando} remitentes."));
            }

            List<MailEtiquetaDTO> etiquetas = Etiquetas(request.Etiquetas);

            (Abierto? b, QuataTia.DTOs.DTOModels.ErrorModelDTO? error) = await AbrirAsync(request.Buzon, default, admiteGoogle: true);
            if (b == null)
            {
                return Fallar(dto, error);
            }

            try
            {
                // A mailbox key with a bar is treated as shared, and the text before the first bar
                // is the account id.
                string cuentaId = request.Buzon.Split('|')[0];
                bool compartido = request.Buzon.Contains('|');
                // The labels and auto flag are stored before any remote change, so they persist
                // even if later calls fail. FilaLlenaException raised here becomes a parameter
                // error below.
                await ConFilaAsync(alias, usuario, async g =>
                {
                    await GuardarOrdenAsync(g, request.Buzon, etiquetas, request.Auto);
                    return (true, false);
                });

                // Labels or categories are created before any sender is tagged with them.
                if (b.Google)
                {
                    await CrearEtiquetasGmailAsync(b, etiquetas, ct);
                }
                else
                {
                    await CrearCategoriasAsync(b, etiquetas, ct);
                }
                // With no senders, the call only saves settings and creates labels.
                if (remitentes.Count == 0)
                {
                    dto.Success = true;
                    return dto;
                }

                using SemaphoreSlim turno = new(3);

                Respuesta? mala = null;
                int hechos = 0, fallas = 0;
                int movidos = 0, etiquetados = 0;

                // A sender counts as labelled only when its label is one of these requested names.
                HashSet<string> nuestras = etiquetas.Select(e => e.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Outlook needs the existing rules up front for AplicarAsync; the Gmail path
                // leaves this dictionary empty.
                Dictionary<string, string> reglas = b.Google ? new() : await ReglasPrioritariosAsync(b, (m, u, j) => GraphAsync(b.Token, m, u, j, ct));
                ConcurrentDictionary<string, bool> conRegla = new(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> colores = ColoresDe(etiquetas);
                // Gmail filters are set one at a time before the parallel phase; the stored result
                // per address later stops that sender from being counted as moved.
                if (b.Google)
                {
                    Dictionary<string, string> filtros = await FiltrosGmailAsync(b, ct);
                    foreach (MailOrdenRemitenteDTO r in remitentes.Where(x => x.Mover))
                    {
                        conRegla[r.Direccion.Trim().ToLowerInvariant()] = await PonerReglaGmailAsync(b, filtros, r.Direccion.Trim().ToLowerInvariant(), r.Otros, ct);
                    }
                }

                await Task.WhenAll(remitentes.Select(async r =>
                {
                    await turno.WaitAsync(ct);
                    try
                    {
                        // The same normalization as the dedup key keeps lookups in conRegla
                        // consistent.
                        string correo = r.Direccion.Trim().ToLowerInvariant();
                        (bool okr, _) = b.Google
                            ? await AplicarGmailAsync(b, correo, etiquetas, r.Etiqueta, r.Mover, r.Otros, !r.Reglas && !r.Mover, ct)
                            : await AplicarAsync(b, cuentaId, compartido, correo, etiquetas, r.Etiqueta, r.Mover, r.Otros, reglas, colores, ct);
                        // mala only records that some sender failed, so a run where every sender
                        // fails can be reported as an error.
                        if (!okr)
                        {
                            if (mala == null)
                            {
                                mala = SinError;
                            }
                            Interlocked.Increment(ref fallas);
                            return;
                        }
                        Interlocked.Increment(ref hechos);
                        // Example: with Mover, Otros and Reglas set and no stored rule result for
                        // either key, movidos grows by two, one for the sender and one for its
                        // "other" rule.
                        if (r.Reglas)
                        {
                            bool yaReglas = r.Reglas && conRegla.GetValueOrDefault(correo);
                            bool yaReglasOtros = r.Reglas && r.Otros && conRegla.GetValueOrDefault(correo + OtrosSufijo);
                            if (r.Mover && r.Reglas && !yaReglas)
                            {
                                Interlocked.Increment(ref movidos);
                            }
                            if (r.Mover && r.Otros && r.Reglas && !yaReglasOtros)
                            {
                                Interlocked.Increment(ref movidos);
                            }
                        }
                        // Label counts exclude senders handled by rules.
                        bool nuevoEtiqueta = !string.IsNullOrWhiteSpace(r.Etiqueta) && nuestras.Contains(r.Etiqueta.Trim()) && !r.Reglas;
                        if (nuevoEtiqueta)
                        {
                            Interlocked.Increment(ref etiquetados);
                        }
                    }
                    catch (Exception w) when ((w is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException or InvalidOperationException) && !ct.IsCancellationRequested)
                    {
                        // Failures are caught per sender, so one bad sender does not cancel the
                        // others.
                        Interlocked.Increment(ref fallas);
                        Registrar(w, "ordenar un remitente", ct);
                    }
                    finally
                    {
                        turno.Release();
                    }
                }));

                // The state is re-read for its memory, which AprendidoDe combines with each
                // sender's choices before recording.
                MailOrdenEstado? estado = await OrdenEstadoAsync(alias, usuario, request.Buzon);
                var memoria = estado?.Memoria;
                await RecordarAsync(alias, usuario, request.Buzon, remitentes.Select(r => AprendidoDe(r, memoria)));

                dto.Remitentes = hechos;
                dto.Movidos = movidos;
                dto.Etiquetados = etiquetados;
                dto.Fallas = fallas;

                // Partial success still returns Success, with the number of failed senders in
                // Fallas.
                if (hechos == 0 && mala != null)
                {
                    return Fallar(dto, b.Google ? ErrorGmail(mala, "ordenar la bandeja") : ErrorGraph(mala, "ordenar la bandeja"));
                }

                dto.Success = true;
                return dto;
            }
            catch (FilaLlenaException fl)
            {
                // A full queue is reported to the caller as a parameter error using the
                // exception's message.
                return Fallar(dto, CreateParameterError(fl.Message));
            }
            catch (Exception ex) when ((ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException or InvalidOperationException) && !ct.IsCancellationRequested)
            {
                Registrar(ex, "ordenar la bandeja", ct);
                return Fallar(dto, CreateGenericError("No se pudo hablar con Microsoft. Probá de nuevo en un rato.", ex, 500));
            }
        }

        /// <summary>
        /// Drops null or blank names and "Para responder", deduplicates names case-insensitively
        /// keeping the first, and keeps at most seven. Names are cut to MaxParaOrdenar and
        /// descriptions to 200 characters, with a blank description becoming null. A color missing
        /// from MailOrdenReglas.Colores becomes "preset7".
        /// </summary>
        private static List<MailEtiquetaDTO> Etiquetas(IEnumerable<MailEtiquetaDTO>? pedidas)
        {
            return (pedidas ?? [])
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Nombre) && !string.Equals(e.Nombre.Trim(), "Para responder", StringComparison.OrdinalIgnoreCase))
                .DistinctBy(e => e.Nombre.Trim(), StringComparer.OrdinalIgnoreCase)
                .Take(7)
                .Select(e => new MailEtiquetaDTO
                {
                    Nombre = e.Nombre.Trim().Length > MaxParaOrdenar ? e.Nombre.Trim()[..MaxParaOrdenar] : e.Nombre.Trim(),
                    Descripcion = (e.Descripcion?.Trim()) is { Length: > 0 } d ? (d.Length > 200 ? d[..200] : d) : null,
                    Color = e.Color != null && QuataTia.DTOs.Agenda.MailOrdenReglas.Colores.ContainsKey(e.Color) ? e.Color : "preset7"
                })
                .ToList();
        }
    }
}
