/*
 * Small helper types nested in the mail service. A single shared `Selectores` instance holds
 * one-line predicates and projections that are handed to LINQ as method groups. The other classes
 * hold captured values in fields, so that one of their methods can be passed as a callback. The
 * methods that take a `Guardado` return a tuple whose `bool` says whether they changed the stored
 * data, along with the result. `LectorDeCarpetas` walks the Graph folder tree with concurrent
 * requests under depth and call limits, and `BusquedaDeCarpeta` uses it to resolve folder keys to
 * ids.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuataTia;
using QuataTia.DTOs.Agenda;
using Serilog;
using MimeKit;

namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
    {
        private sealed partial class Selectores
        {
            /// <summary>
            /// The members are instance methods on one shared object, so they can be passed as
            /// delegates, e.g. `OrderBy(Selectores.Instancia.DireccionDeBuzon)`.
            /// </summary>
            public static readonly Selectores Instancia = new Selectores();

            /// <summary>
            /// Ordinal, case-sensitive prefix test, so a key starting with lowercase "agml" does
            /// not match.
            /// </summary>
            internal bool EsClaveAgml(string c) => c.StartsWith("AGML", StringComparison.Ordinal);

            internal bool EsPositivo(int u) => u > 0;

            /// <summary>
            /// Checks only the upper bound: 40000 fails but -5 passes, so positivity must be tested
            /// separately with `EsPositivo`.
            /// </summary>
            internal bool CabeEnShort(int u) => u <= short.MaxValue;

            /// <summary>
            /// Plain cast, so it is only meaningful after `CabeEnShort` has confirmed the value is
            /// at most 32767.
            /// </summary>
            internal short AShort(int u) => (short)u;

            internal bool TieneEnVivo(Cuenta c) => c.EnVivo.Count > 0;

            /// <summary>
            /// Needs both a non-empty refresh token and at least one mailbox from `BuzonesConAuto`;
            /// a null `Tokens` counts as having no refresh token.
            /// </summary>
            internal bool PuedeRenovarBuzones(Cuenta c) => !string.IsNullOrEmpty(c.Tokens?.Renovar)
                                                             && BuzonesConAuto(c).Any();

            internal string NombreDeEtiqueta(MailEtiquetaDTO e) => e.Nombre;

            internal bool EstaDecidida(MailDecision d) => d.Decidido;

            internal bool HayQueRecordar(MailDecision d) => d.Recordar;

            internal string DireccionDeDecision(MailDecision d) => d.Mensaje.Direccion;

            /// <summary>
            /// Takes the last decision of each group in enumeration order, so when one key repeats,
            /// the latest decision wins.
            /// </summary>
            internal MailDecision UltimaDelGrupo(IGrouping<string, MailDecision> x) => x.Last();

            internal DateTime FechaDeDecision(MailDecision x) => x.Mensaje.Fecha;

            internal string NombreDeEtiquetaCopia(MailEtiquetaDTO e) => e.Nombre;

            /// <summary>
            /// Sorts both label lists and compares them ignoring case, so order and letter case do
            /// not count: ["X","y"] against ["y","x"] is not a change.
            /// </summary>
            internal bool CambiaronLasEtiquetas(CambioGmail c) => !c.Despues.OrderBy(x => x).SequenceEqual(c.Antes.OrderBy(x => x), StringComparer.OrdinalIgnoreCase);

            internal JsonNode NodoDeCadena(string c) => c;

            internal bool TieneDireccion(MailParaOrdenar m) => m.Direccion.Length > 0;

            internal string DireccionParaOrdenar(MailParaOrdenar m) => m.Direccion;

            /// <summary>
            /// Produces one DTO for each address `MailsDe` yields from the user's email field, all
            /// with the same display name.
            /// </summary>
            internal IEnumerable<MailDireccionDTO> DireccionesDeUsuario((string Email, string Nombre) u) => MailsDe(u.Email).Select(d => new MailDireccionDTO
            {
                Direccion = d,
                Nombre = u.Nombre,
            });

            internal IEnumerable<MailDireccionDTO> DireccionesDeContacto((string Mail, string Nombre, short) c) => MailsDe(c.Mail).Select(d => new MailDireccionDTO
            {
                Direccion = d,
                Nombre = c.Nombre,
            });

            internal string DireccionDeBuzon(Compartido b) => b.Direccion;

            internal string DireccionDeBuzonCopia(Compartido b) => b.Direccion;

            internal bool NoEsNulo(JsonNode v) => v != null;

            internal bool IdConTexto(string id) => !string.IsNullOrWhiteSpace(id);

            /// <summary>
            /// The 3145728-byte (3 MiB) limit splits attachments with `AdjuntoGrande`: exactly
            /// 3145728 bytes is inline, and 3145729 bytes is large.
            /// </summary>
            internal bool AdjuntoEnLinea(MailAdjuntoNuevoDTO a) => MailReglas.Bytes(a) <= 3145728L;

            internal bool AdjuntoGrande(MailAdjuntoNuevoDTO a) => MailReglas.Bytes(a) > 3145728L;

            internal JsonNode AdjuntoAGraph(MailAdjuntoNuevoDTO a) => AdjuntoGraph(a);

            internal bool NoEstaVacio(string x) => x.Length > 0;

            internal JsonNode NodoDeId(string id) => id;

            internal JsonNode NodoDeIdCopia(string id) => id;

            internal JsonNode NodoDeTexto(string e) => e;

            internal JsonNode NodoDeTextoCopia(string e) => e;

            /// <summary>
            /// Counts as inline a part that is not marked as an attachment but has a Content-Id,
            /// the kind an HTML body can reference by cid.
            /// </summary>
            internal bool EsParteEnLinea(MimePart p) => !p.IsAttachment && !string.IsNullOrEmpty(p.ContentId);

            internal bool EsParteEnLineaCopia(MimePart p) => !p.IsAttachment && !string.IsNullOrEmpty(p.ContentId);

            internal MailDireccionDTO DireccionDeMailbox(MailboxAddress x) => new MailDireccionDTO
            {
                Direccion = x.Address,
                Nombre = x.Name,
            };

            internal MailDireccionDTO DireccionDeMailboxCopia(MailboxAddress x) => new MailDireccionDTO
            {
                Direccion = x.Address,
                Nombre = x.Name,
            };

            /// <summary>
            /// Copies only name, description and color into the stored label.
            /// </summary>
            internal Etiqueta AEtiqueta(MailEtiquetaDTO e) => new Etiqueta
            {
                Nombre = e.Nombre,
                Descripcion = e.Descripcion,
                Color = e.Color,
            };
        }

        /// <summary>
        /// Captures the account id and the address so that the methods can run as update callbacks
        /// over the stored `Guardado`.
        /// </summary>
        private sealed class AltaDeBuzon
        {
            public string cuenta;
            public string direccion;

            internal bool EsLaCuenta(Cuenta c) => c.Id == cuenta;

            internal bool EsElBuzon(Compartido b) => b.Direccion == direccion;

            /// <summary>
            /// Returns `(false, f)` without touching anything when the account is missing or
            /// already has the address (exact, case-sensitive match). Otherwise it adds the mailbox
            /// to `f` in place and returns `true` so the change is saved.
            /// </summary>
            internal Task<(bool, Guardado)> AnadirBuzon(Guardado f)
            {
                Cuenta a = f.Cuentas.FirstOrDefault(x => x.Id == cuenta);
                if (a == null || a.Buzones.Any(b => b.Direccion == direccion))
                {
                    return Task.FromResult((false, f));
                }
                a.Buzones.Add(new Compartido { Direccion = direccion });
                // Re-sorts ordinally and replaces the list, so uppercase addresses sort before
                // lowercase ones.
                a.Buzones = a.Buzones.OrderBy(Selectores.Instancia.DireccionDeBuzon, StringComparer.Ordinal).ToList();
                return Task.FromResult((true, f));
            }

            internal bool CoincideBuzon(Compartido b) => b.Direccion == direccion;

            internal Task<(bool, Guardado)> AnadirBuzonOtraVez(Guardado f)
            {
                Cuenta a = f.Cuentas.FirstOrDefault(x => x.Id == cuenta);
                if (a == null || a.Buzones.Any(b => b.Direccion == direccion))
                {
                    return Task.FromResult((false, f));
                }
                a.Buzones.Add(new Compartido { Direccion = direccion });
                a.Buzones = a.Buzones.OrderBy(Selectores.Instancia.DireccionDeBuzonCopia, StringComparer.Ordinal).ToList();
                return Task.FromResult((true, f));
            }
        }

        private sealed class RenovacionDeToken
        {
            public string cuenta;
            public CancellationToken ct;
            public AgendaMailService servicio;

            /// <summary>
            /// The first item tells whether `g` was modified (tokens replaced or cleared). The
            /// second is the access token to use, or null.
            /// </summary>
            internal async Task<(bool, string)> RenovarAsync(Guardado g)
            {
                Cuenta c = g.Cuentas.FirstOrDefault(k => k.Id == cuenta);
                AgendaOAuthTokens tokens = c?.Tokens;
                if (tokens == null || string.IsNullOrEmpty(tokens.Renovar))
                {
                    return (false, null);
                }

                // A token with more than two minutes left is reused without any request; one that
                // expires in 90 seconds is renewed.
                if (tokens.VenceUtc > DateTime.UtcNow.AddMinutes(2))
                {
                    DeQuienEs(tokens, c.Direccion);
                    return (false, tokens.Acceso);
                }

                // Cancellation is checked only here. The exchange calls below get
                // `CancellationToken.None`, so a refresh that has started runs to the end and its
                // result is stored.
                ct.ThrowIfCancellationRequested();
                try
                {
                    Dictionary<string, string> datos = new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["refresh_token"] = tokens.Renovar,
                    };
                    // Google and Microsoft use different exchanges; the Microsoft one also
                    // receives a scope built from the account's shared mailboxes.
                    AgendaOAuthCanje canje = c.Google
                        ? await servicio.oauth.CanjearGoogleDetalleAsync(datos, tokens.Renovar, CancellationToken.None)
                        : await servicio.oauth.CanjearMicrosoftDetalleAsync(datos, Alcance(c.Compartidos), tokens.Renovar, CancellationToken.None);

                    AgendaOAuthTokens nuevos = canje.Tokens;
                    if (nuevos != null)
                    {
                        c.Tokens = nuevos;
                        DeQuienEs(nuevos, c.Direccion);
                        return (true, nuevos.Acceso);
                    }
                    // When the grant is revoked, the tokens are replaced by an empty object and
                    // `true` is returned so the cleared state is saved. Other rejections leave the
                    // tokens untouched.
                    if (canje.Rechazo == AgendaOAuthRechazo.Revocado)
                    {
                        c.Tokens = new AgendaOAuthTokens();
                        return (true, null);
                    }
                    return (false, null);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is JsonException || ex is TaskCanceledException)
                {
                    Registrar(ex, "renovar el permiso de una cuenta de mail", CancellationToken.None);
                    return (false, null);
                }
            }
        }

        private sealed class LectorDeCarpetas
        {
            public AgendaMailService servicio;
            public Abierto abierto;
            public CancellationToken ct;
            /// <summary>
            /// Maps a folder id to its known key; folders not in it get a null `Clave`.
            /// </summary>
            public IReadOnlyDictionary<string, string> conocidas;
            /// <summary>
            /// Counts child-folder requests for the whole walk; concurrent branches share it
            /// through `Interlocked`.
            /// </summary>
            public int llamadas;

            /// <summary>
            /// Builds the DTOs for one level, then fetches, at the same time, the children of every
            /// folder that reports any, and recurses one level deeper.
            /// </summary>
            internal async Task<List<MailCarpetaDTO>> LeerAsync(JsonArray valores, int nivel)
            {
                List<(JsonNode Nodo, MailCarpetaDTO C)> hijas = (valores ?? new JsonArray())
                    .Where(v => v != null)
                    .Select(v => (Nodo: v, C: new MailCarpetaDTO
                    {
                        Id = v["id"].GetValue<string>(),
                        Nombre = v["displayName"]?.GetValue<string>() ?? "(sin nombre)",
                        NoLeidos = v["unreadItemCount"]?.GetValue<int>() ?? 0,
                        Total = v["totalItemCount"]?.GetValue<int>() ?? 0,
                    }))
                    .ToList();
                foreach ((JsonNode, MailCarpetaDTO) h in hijas)
                {
                    h.Item2.Clave = conocidas.GetValueOrDefault(h.Item2.Id);
                }

                // Children are fetched only at `nivel` 0 to 3, so at most five levels are read.
                // Because of short-circuiting, the counter grows only for folders that pass the
                // first two tests, and the 61st such request on is skipped. A request that fails
                // still uses up its slot.
                await Task.WhenAll(hijas
                    .Where(x => (x.Item1["childFolderCount"]?.GetValue<int>() ?? 0) > 0
                        && nivel < 4 && Interlocked.Increment(ref this.llamadas) <= 60)
                    .Select(async x =>
                    {
                        Respuesta r = await servicio.GraphAsync(abierto.Token, HttpMethod.Get,
                            abierto.Base + "/mailFolders/" + Uri.EscapeDataString(x.Item2.Id)
                            + "/childFolders?$select=id,displayName,childFolderCount,unreadItemCount,totalItemCount&$top=250", null, ct);
                        // A failed request leaves that folder's `Hijas` unset; its siblings carry
                        // on.
                        if (!r.Ok) { return; }
                        // Only nested lists pass through `Ordenar` here; the level returned below
                        // keeps the order Graph gave.
                        x.Item2.Hijas = Ordenar(await LeerAsync(r.Json?["value"]?.AsArray(), nivel + 1));
                    }));

                return hijas.Select(x => x.C).ToList();
            }
        }

        private sealed class BusquedaDeCarpeta
        {
            /// <summary>
            /// Maps each resolved folder id to the key used to find it. It is concurrent so that
            /// several searches can write at once.
            /// </summary>
            public ConcurrentDictionary<string, string> halladas;
            public LectorDeCarpetas lector;

            internal async Task BuscarAsync(string clave)
            {
                // Asks Graph for the folder addressed by the key and selects only its id.
                Respuesta r = await lector.servicio.GraphAsync(lector.abierto.Token, HttpMethod.Get,
                    lector.abierto.Base + "/mailFolders/" + clave + "?$select=id", null, lector.ct);
                if (!r.Ok) { return; }
                string id = r.Json?["id"]?.GetValue<string>();
                // A failed request or a missing id leaves the dictionary unchanged.
                if (id != null) { halladas[id] = clave; }
            }
        }

        private sealed class ResumenDeBuzon
        {
            public string buzon;

            /// <summary>
            /// Binds the mailbox so `Resumir` can be passed to `Select` over message nodes.
            /// </summary>
            internal MailResumenDTO Resumir(JsonNode v) => Resumen<MailResumenDTO>(v, buzon);
        }
    }
}
