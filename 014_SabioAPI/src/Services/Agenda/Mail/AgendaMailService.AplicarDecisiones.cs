/*
 * Applies a batch of mail-sorting decisions to one opened mailbox, learns from them, and records
 * how far sorting has advanced. Gmail label changes go through a single CambiarGmailAsync call.
 * Other mailboxes run MoverAsync per message at the same time, sharing a three-slot semaphore held
 * by Orden. Senders marked to remember get a mailbox rule if they lack one, and all of them are
 * stored as memory. Etiquetado holds the shared state for tagging messages with one category: it
 * builds the new category list for Gmail, or patches it through Graph.
 */
using Comunes;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;


namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
    {

        public async Task<int> AplicarDecisionesAsync(string alias, int usuario, string buzon, IReadOnlyList<MailDecision> decisiones, CancellationToken ct)
        {
            var orden = new Orden { ct = ct, servicio = this, buzon = buzon };
            (orden.abierto, _) = await AbrirAsync(alias, usuario, orden.buzon, default, true);
            // An unopenable mailbox or an empty batch returns 0, and nothing is learned or marked.
            if (orden.abierto == null || decisiones.Count == 0)
                return 0;

            var estado = await OrdenEstadoAsync(alias, usuario, orden.buzon);
            // The set holds the state's label names plus "Para responder", compared ignoring case.
            // With no stored state, only that one name is in it.
            orden.nuestras = (estado?.Etiquetas.Select(e => e.Nombre) ?? Array.Empty<string>())
                .Append("Para responder")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The semaphore is disposed when this block ends, so every task using orden.turno is
            // awaited inside it.
            using (orden.turno = new SemaphoreSlim(3))
            {
                orden.hechos = 0;
                var decididas = decisiones.Where(d => d.Decidido).ToList();
                // Only the Gmail branch assigns hechos here, from the count CambiarGmailAsync
                // returns.
                if (orden.abierto.Google)
                    orden.hechos = await CambiarGmailAsync(orden.abierto, [.. decididas.Select(orden.CambioDe)], ColoresDe(estado?.Etiquetas), orden.ct);
                else
                    await Task.WhenAll(decididas.Select(orden.MoverAsync));

                // Keeps one decision per sender address; if a sender appears twice, the later one
                // in the list wins.
                var recordar = decididas
                    .Where(d => d.Recordar)
                    .GroupBy(d => d.Mensaje.Direccion)
                    .Select(x => x.Last())
                    .ToList();
                if (recordar.Count > 0)
                {
                    var recuerdos = new Recuerdos
                    {
                        orden = orden,
                        memoria = estado?.Memoria ?? new Dictionary<string, MailRecuerdo>(),
                        conRegla = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                    };
                    var nuevas = recordar.Where(recuerdos.SinRegla).ToList();
                    // Gmail filters are fetched once and rules are added one sender at a time.
                    // Outlook rules are fetched once and then set concurrently.
                    if (nuevas.Count > 0 && recuerdos.orden.abierto.Google)
                    {
                        var filtros = await FiltrosGmailAsync(recuerdos.orden.abierto, recuerdos.orden.ct);
                        foreach (var decision in nuevas)
                            recuerdos.conRegla[decision.Mensaje.Direccion] = await PonerReglaGmailAsync(recuerdos.orden.abierto, filtros, decision.Mensaje.Direccion, decision.Otros, recuerdos.orden.ct);
                    }
                    else if (nuevas.Count > 0)
                    {
                        var reglas = new ReglasOutlook { recuerdos = recuerdos };
                        reglas.reglas = await ReglasPrioritariosAsync(reglas.recuerdos.orden.abierto, reglas.recuerdos.orden.LlamarGraphAsync);
                        await Task.WhenAll(nuevas.Select(reglas.PonerAsync));
                    }
                    // Every remembered sender is stored, including those that already had a rule.
                    await RecordarAsync(alias, usuario, recuerdos.orden.buzon, recordar.Select(recuerdos.AprendidoDe));
                }

                orden.ultimo = default;
                var limite = DateTime.UtcNow.AddDays(-1d);
                // Walks messages oldest first and stops at the first undecided one from the last
                // day; older undecided messages don't stop it. Example: d1 decided, d2 undecided
                // and two days old, d3 undecided and one hour old gives ultimo = d2.
                foreach (var decision in decisiones.OrderBy(x => x.Mensaje.Fecha))
                {
                    if (!decision.Decidido && decision.Mensaje.Fecha > limite)
                        break;
                    orden.ultimo = decision.Mensaje.Fecha;
                }
                if (orden.ultimo != default)
                {
                    var marca = new Marca { orden = orden };
                    // The account id is the text before the first '|', so "a|b|c" gives "a"; with
                    // no '|' it is the whole buzon.
                    marca.cuentaId = marca.orden.buzon.Split('|', 2)[0];
                    try
                    {
                        await ConFilaAsync<bool>(alias, usuario, marca.AnotarAsync, false, default);
                    }
                    catch (FilaLlenaException ex)
                    {
                        // A full account queue only logs a warning, and the applied count is still
                        // returned.
                        MyLogger.logger.Warning(ex, "Agenda · mail: no se pudo anotar hasta dónde ordenó Selrovik (fila de cuentas llena)");
                    }
                }
                return orden.hechos;
            }
        }

        private sealed partial class Etiquetado
        {
            public AgendaMailService servicio;
            public Abierto abierto;
            public MailEtiquetarRequestDTO request;
            public string etiqueta;
            public HashSet<string> deSelrovik;
            public MailOrdenEstado? estado;
            public SemaphoreSlim turno;
            public int fallas;
            public CancellationToken ct;

            /// <summary>
            /// Drops the target label. When adding a label that belongs to deSelrovik, it also
            /// drops the other deSelrovik labels, then appends the target. Example: [A, X] with
            /// etiqueta B and deSelrovik {A, B} gives [X, B] when Poner, and [A, X] otherwise.
            /// </summary>
            internal List<string> Categorias(MailParaOrdenar m)
            {
                var categorias = m.Categorias
                    .Where(c => !string.Equals(c, etiqueta, StringComparison.OrdinalIgnoreCase)
                        && (!request.Poner || !deSelrovik.Contains(etiqueta) || !deSelrovik.Contains(c)))
                    .ToList();
                if (request.Poner)
                    categorias.Add(etiqueta);
                return categorias;
            }

            internal CambioGmail CambioDe(MailParaOrdenar m)
            {
                return new CambioGmail(m.Id, m.Categorias, Categorias(m), null);
            }

            internal async Task PonerAsync(MailParaOrdenar m)
            {
                var categorias = Categorias(m);
                // Categories are built before taking a slot. A cancelled wait throws before the
                // try, so only a taken slot is released.
                await turno.WaitAsync(ct);
                try
                {
                    var cuerpo = new JsonObject
                    {
                        ["categories"] = new JsonArray(categorias.Select(c => (JsonNode)c).ToArray())
                    };
                    var respuesta = await servicio.GraphAsync(abierto.Token, HttpMethod.Patch, abierto.Base + "/messages/" + Uri.EscapeDataString(m.Id), cuerpo, ct, false, false, false);
                    // Failures are counted with Interlocked because several PonerAsync calls run
                    // concurrently.
                    if (!respuesta.Ok)
                        Interlocked.Increment(ref fallas);
                }
                finally
                {
                    turno.Release();
                }
            }

            internal Aprendido AprendidoDe(MailParaOrdenar m)
            {
                // Stored memory for the sender wins over the message's Otros. The fourth argument
                // tells whether such memory existed.
                var recuerdo = estado?.Memoria.GetValueOrDefault(m.Direccion);
                return new Aprendido(m.Direccion, recuerdo?.Otros ?? m.Otros, etiqueta, recuerdo != null, false);
            }
        }
    }
}
