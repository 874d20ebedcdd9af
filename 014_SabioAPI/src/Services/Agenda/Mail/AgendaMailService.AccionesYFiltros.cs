/*
 * Small context holders that the partial AgendaMailService fills with a service reference, an
 * opened mailbox (Abierto), a cancellation token and request data, then passes their methods as
 * callbacks to LINQ and batch loops. They map mail actions to Graph calls, apply them under a
 * semaphore while counting failures, and decide which sent mails still await a reply. They also
 * build folder counts, detect "AGMO" codes without accounts, move Gmail messages to and from the
 * trash, and filter reply recipients and removed attachments. Others merge inbox change events and
 * build Graph classification queries.
 */
using MimeKit;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Agenda;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Agenda.Mail;

public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    private sealed class AccionGraphPendiente
    {
        public MailAccionRequestDTO request;
        public CancellationToken ct;
        public AgendaMailService servicio;
        public Abierto b;

        /// <summary>
        /// Returns the HTTP method, the suffix appended after the message id, and the JSON body for
        /// an action. Read and flag changes are PATCHes, and permanent deletion is a DELETE with a
        /// null body. The remaining actions POST to "/move" with a well-known folder name, or with
        /// request.Carpeta for Mover. An action not listed moves the message to "inbox".
        /// </summary>
        internal (HttpMethod, string, JsonNode) Operacion(MailAccion a) =>
            a switch
            {
                MailAccion.Leido => (HttpMethod.Patch, "", new JsonObject { ["isRead"] = true }),
                MailAccion.NoLeido => (HttpMethod.Patch, "", new JsonObject { ["isRead"] = false }),
                MailAccion.Marcar => (HttpMethod.Patch, "", new JsonObject { ["flag"] = new JsonObject { ["flagStatus"] = "flagged" } }),
                MailAccion.Desmarcar => (HttpMethod.Patch, "", new JsonObject { ["flag"] = new JsonObject { ["flagStatus"] = "notFlagged" } }),
                MailAccion.Archivar => (HttpMethod.Post, "/move", new JsonObject { ["destinationId"] = "archive" }),
                MailAccion.Eliminar => (HttpMethod.Post, "/move", new JsonObject { ["destinationId"] = "deleteditems" }),
                MailAccion.EliminarDefinitivo => (HttpMethod.Delete, "", (JsonObject)null),
                MailAccion.Mover => (HttpMethod.Post, "/move", new JsonObject { ["destinationId"] = request.Carpeta }),
                MailAccion.NoDeseado => (HttpMethod.Post, "/move", new JsonObject { ["destinationId"] = "junkemail" }),
                _ => (HttpMethod.Post, "/move", new JsonObject { ["destinationId"] = "inbox" })
            };
    }

    private sealed class LoteAccionGraph
    {
        /// <summary>
        /// Shared semaphore whose count caps how many Graph calls AplicarAsync runs at once.
        /// </summary>
        public SemaphoreSlim turno;
        public int fallas;
        public Respuesta mala;
        public AccionGraphPendiente pedido;

        internal async Task AplicarAsync(string id)
        {
            var c = pedido;
            // Waiting before the try means a cancelled wait never reaches Release, so the
            // semaphore count stays balanced.
            await turno.WaitAsync(c.ct);
            
            try
            {
                var (metodo, ruta, cuerpo) = c.Operacion(c.request.Accion);
                // For id "a/b" and Archivar the URL is Base + "/messages/a%2Fb/move".
                var resp = await c.servicio.GraphAsync(c.b.Token, metodo, c.b.Base + "/messages/" + Uri.EscapeDataString(id) + ruta, cuerpo, c.ct);
                if (!resp.Ok)
                {
                    // Calls run concurrently, so the failure count uses Interlocked; mala simply
                    // keeps whichever failing response was stored last.
                    Interlocked.Increment(ref fallas);
                    mala = resp;
                }
            }
            finally
            {
                turno.Release();
            }
        }
    }

    private sealed class FiltroDireccion
    {
        public string dir;

        /// <summary>
        /// True when any address MailsDe extracts from the Mail element equals dir, ignoring case.
        /// </summary>
        internal bool Coincide((int, short, string, string, string Mail, string) x)
            => MailsDe(x.Mail).Contains(dir, StringComparer.OrdinalIgnoreCase);
    }

    private sealed class CodigoBuscado
    {
        public string codigo;
    }

    private sealed class ResumenEnviados
    {
        public string buzon;
        public AgendaMailService servicio;
        public Abierto b;
        public CancellationToken ct;

        internal Envio AEnvio((JsonNode, string, DateTime?) x)
        {
            // The DTO's Fecha is converted with AhoraArgentina, while the Envio keeps the
            // unconverted date for later comparisons.
            var resumen = Resumen<MailResumenDTO>(x.Item1, buzon);
            resumen.Fecha = CubosService.AhoraArgentina(x.Item3.Value);
            return new Envio(resumen, x.Item2, x.Item3.Value);
        }
    }

    private sealed class FiltroEnviados
    {
        public DateTime ahora;
        public string propia;
        /// <summary>
        /// Latest known date per conversation id, compared against each sent time.
        /// </summary>
        public Dictionary<string, DateTime> ultimas;
        public DateTime? cubiertoDesde;
        public HashSet<string> descartar;
        public ResumenEnviados origen;

        /// <summary>
        /// A null date makes the lifted comparison false, so messages without a date are never
        /// treated as older than 24 hours.
        /// </summary>
        internal bool EsAntiguo((JsonNode, string, DateTime?) x)
            => x.Item3 < ahora.AddHours(-24);

        internal bool TieneOtroDestinatario(Envio e)
            => e.Mensaje.Para.Any(NoEsPropia);

        internal bool NoEsPropia(MailDireccionDTO p)
            => !string.Equals(p.Direccion.Trim(), propia, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sent at 10:00 with the conversation's latest date at 11:00 counts as answered; an
        /// unknown conversation does not.
        /// </summary>
        internal bool Respondida(Envio e)
            => ultimas.TryGetValue(e.Conversacion, out var ultima) && ultima > e.Enviado;

        /// <summary>
        /// Always false when cubiertoDesde is null.
        /// </summary>
        internal bool AnteriorAlCubierto(Envio e)
            => cubiertoDesde.HasValue && e.Enviado < cubiertoDesde && !Respondida(e);

        internal async Task<(Envio, bool?)> ConRespuestaAsync(Envio e)
            => (e, await origen.servicio.EnEntrantesAsync(e, propia, origen.b, origen.ct));

        /// <summary>
        /// A sent mail stays pending only if its conversation is not in descartar and has no later
        /// activity.
        /// </summary>
        internal bool Pendiente(Envio e)
            => !descartar.Contains(e.Conversacion) && !Respondida(e);
    }

    private sealed class RespuestaPosterior
    {
        public Envio e;
        public string propia;

        internal bool EsRespuesta(JsonNode v)
        {
            // If v or its date is null, fecha is null and the first comparison is false, so the
            // isDraft and sender lookups are never reached.
            var fecha = v?["receivedDateTime"]?.GetValue<DateTime>().ToUniversalTime();
            return fecha > e.Enviado
                && !(v["isDraft"]?.GetValue<bool>() ?? false)
                && !string.Equals(v["from"]?["emailAddress"]?["address"]?.GetValue<string>()?.Trim(), propia, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ConteoCarpetas
    {
        public Dictionary<string, (int, int)> numeros;

        /// <summary>
        /// A folder id missing from numeros gets 0 unread and 0 total; Item1 holds the unread count
        /// and Item2 the total.
        /// </summary>
        internal MailCarpetaDTO Carpeta(string id, string nombre, string clave)
            => new MailCarpetaDTO
            {
                Id = id,
                Nombre = nombre,
                Clave = clave,
                NoLeidos = numeros.TryGetValue(id, out var noLeidos) ? noLeidos.Item1 : 0,
                Total = numeros.TryGetValue(id, out var total) ? total.Item2 : 0
            };

        /// <summary>
        /// The tuple is ordered (key, id, name).
        /// </summary>
        internal MailCarpetaDTO CarpetaDe((string, string, string) s)
            => Carpeta(s.Item2, s.Item3, s.Item1);
    }

    private sealed class ColasHuerfanas
    {
        public HashSet<int> conCuentas;
        public List<string> huerfanas;
        public List<short> numeros;

        /// <summary>
        /// Only codes with the ordinal prefix "AGMO" qualify, and only when the id IdDeCodigo
        /// derives has no entry in conCuentas.
        /// </summary>
        internal bool EsHuerfana(string c)
            => c.StartsWith("AGMO", StringComparison.Ordinal) && !conCuentas.Contains(IdDeCodigo(c));
    }

    private sealed class PapeleraGmail
    {
        public AgendaMailService servicio;
        public Abierto b;
        public MailAccion accion;
        public CancellationToken ct;
        public int fallas;
        public Respuesta mala;

        internal async Task AplicarAsync(string id)
        {
            // Eliminar trashes the message; every other action untrashes it.
            var resp = await servicio.GmailAsync(b, HttpMethod.Post,
                "messages/" + Uri.EscapeDataString(id) + "/" + (accion == MailAccion.Eliminar ? "trash" : "untrash"), null, ct);
            if (!resp.Ok)
            {
                Interlocked.Increment(ref fallas);
                mala = resp;
            }
        }
    }

    private sealed class CopiaDestinatarios
    {
        public Abierto b;
        public MailEnviarRequestDTO request;

        /// <summary>
        /// Drops the mailbox's own address and anyone already in Para, both compared
        /// case-insensitively, so no one is copied twice.
        /// </summary>
        internal bool Incluir(MailboxAddress x)
            => !string.Equals(x.Address, b.Direccion, StringComparison.OrdinalIgnoreCase)
                && !request.Para.Any(p => string.Equals(p.Direccion, x.Address, StringComparison.OrdinalIgnoreCase));
    }

    private sealed class AdjuntosQuitados
    {
        public HashSet<string> quitar;

        internal bool Conservar(MimeEntity a)
            => !quitar.Contains(NombreDe(a));
    }

    private sealed class CambiosBandeja
    {
        public Dictionary<string, string> cambios;
        public int noLeidos;

        internal void Registrar(string id, string tipo)
        {
            if (id == null)
                return;

            // Null ids are ignored. A later "updated" does not overwrite an earlier "created", so
            // created then updated stays "created", while updated then deleted becomes "deleted".
            cambios[id] = tipo == "updated" && cambios.GetValueOrDefault(id) == "created" ? "created" : tipo;
        }

        internal void AsignarNoLeidos(MailEventoDTO e)
        {
            e.NoLeidos = noLeidos;
        }
    }

    private sealed class ClasificacionGraph
    {
        public Abierto b;
        public AgendaMailService servicio;
        public CancellationToken ct;

        /// <summary>
        /// The class name is placed inside single quotes before the whole filter is URL-escaped.
        /// Results are limited to 300 inbox messages, newest first.
        /// </summary>
        internal string UrlClase(string clase)
            => $"{b.Base}/mailFolders/inbox/messages?$select=id,from,subject,isRead,receivedDateTime"
                + $"&$filter={Uri.EscapeDataString("receivedDateTime ge 1900-01-01T00:00:00Z and inferenceClassification eq '" + clase + "'")}&$orderby=receivedDateTime desc&$top=300";
    }

    private sealed partial class DesuscripcionesGraph
    {
        public string propia;
        public SemaphoreSlim turno;
        public ClasificacionGraph origen;

        /// <summary>
        /// This is an exact, case-sensitive comparison.
        /// </summary>
        internal bool EsAjena(Revisado m)
            => m.Direccion != propia;

        internal async Task<Dictionary<string, Desuscripcion>> ResolverAsync(List<(string, List<Revisado>)> grupos)
        {
            // Only the first MaxConversacionesSueltas groups are resolved, all concurrently.
            // Duplicate group keys would make ToDictionary throw.
            var resueltos = await Task.WhenAll(grupos.Take(MaxConversacionesSueltas).Select(ResolverGrupoAsync));
            return resueltos.ToDictionary(x => x.Item1, x => x.Item2);
        }

        /// <summary>
        /// Every GET goes through the shared turno semaphore, using the mailbox and token from
        /// origen.
        /// </summary>
        internal Task<Respuesta> PedirAsync(string url)
            => origen.servicio.PedirEnTurnoAsync(turno, origen.b, HttpMethod.Get, url, null, origen.ct);
    }
}
