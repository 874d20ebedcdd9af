/*
 * Deletes Agenda reminders, sends a test notice on request, and holds the shared helpers the
 * Agenda service uses to read, write and map rows of the Alertas table. Each public method first
 * gets the company alias and user from Contexto and opens a context for that alias. It then checks
 * the row's PRIORI mark and who owns the row before acting. The extra data lives as JSON in
 * DETALL: LeerPayload and Escribir move it in and out, and Mapear turns a row into the item DTO.
 * InsertarAsync gives a batch of new rows consecutive NUMERO values and retries when another
 * insert took those numbers first.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Agenda;
using SabioDbContext;
using SabioAPI.Extensions;
using SabioAPI.Services.Cubos;
using SabioAPI.Services.WhatsApp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Agenda
{
    /// <summary>
    /// Los recordatorios personales del usuario. Van en la misma bandeja de comentarios (ALERTAS), marcados con
    /// PRIORI = AGENDA. Todo texto que toque ASUNTO pasa por <see cref="FirebirdIso88591Text.Sanear"/>.
    /// </summary>
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        /// <summary>
        /// Failures come back through Fallar instead of being thrown: the catch logs any exception
        /// and turns it into a generic error. The options only decide whether the removal notice is
        /// silent.
        /// </summary>
        public async Task<AgendaRespuestaDTO> EliminarAsync(int numero, AgendaGuardarOpciones opciones = null)
        {
            var dto = new AgendaRespuestaDTO();
            try
            {
                // Contexto gives a null alias both when the alias claim is missing and when UserId
                // is invalid, so this one check covers both cases.
                var (alias, usuario) = Contexto();
                if (alias == null)
                {
                    return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
                }

                using var db = dbFactory.CreateDbContext(alias);
                var fila = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == numero);

                // El filtro es el mismo que el del listado: se borra sólo lo que el listado muestra.
                if (fila == null || !EsDeLaAgenda(fila.Priori, UsaCrm(alias)))
                {
                    return Fallar(dto, CreateNotFoundError("Ese evento ya no existe."));
                }
                // Who may delete depends on the row kind: an Agenda row goes by its creator in
                // PROPIE, a CRM row by its assigned user in USUARI. Example: an Agenda row with
                // PROPIE 7 and USUARI 12 can be deleted by user 7 but not by user 12.
                bool permitido = fila.Priori == Marca ? fila.Propie == usuario : fila.Usuari == usuario;
                if (!permitido)
                {
                    return Fallar(dto, CreateUnauthorizedError("Lo puede borrar quien lo creó."));
                }

                // Un evento para varias personas son varias filas que se borran juntas.
                List<AlertasModel> borrar;
                // Agenda rows pull in their sibling rows through FilasDelLoteAsync, so deleting
                // from any recipient's copy removes every copy, while a CRM row is removed alone.
                if (fila.Priori == Marca)
                {
                    borrar = await FilasDelLoteAsync(db, fila);
                }
                else
                {
                    borrar = [fila];
                }

                // Las carpetas de archivos y los links de reunión se leen del payload antes de borrar las filas.
                var carpetas = borrar
                    .Where(f => f.Priori == Marca)
                    .Select(f => LeerPayload(f.Detall)?.F ?? 0)
                    .Where(c => c > 0)
                    .Distinct()
                    .ToList();
                // Cada reunión se borra una sola vez aunque varias filas lleven el mismo link.
                var reuniones = borrar
                    .Where(f => f.Priori == Marca)
                    .Select(f => LeerPayload(f.Detall))
                    .Where(p => !string.IsNullOrEmpty(p?.Ri))
                    .Select(p => (p!.Rp ?? string.Empty, p.Ri))
                    .Distinct()
                    .ToList();

                // Both lists were built with ToList before this removal. A row whose payload fails
                // to parse adds folder 0, which is filtered out, and no meeting, so its files and
                // meetings are left alone. A missing platform Rp becomes an empty string in the
                // meeting key.
                db.Alertas.RemoveRange(borrar);
                await db.SaveChangesAsync();
                // This runs only after SaveChangesAsync succeeded; if the save throws, the catch
                // returns the generic error and nothing is published or notified.
                Publicar(alias, borrar, usuario);

                // Checking after the save means the lookup, which gets the same context, runs
                // after the deletion is committed.
                foreach (var carpeta in carpetas)
                {
                    // La carpeta no se borra si todavía la usa otro recordatorio.
                    if (!await ExisteSeguimientoAbiertoEnCarpetaAsync(carpeta, db))
                    {
                        AgendaArchivos.BorrarCarpeta(alias, carpeta);
                    }
                }

                // Aviso del borrado: un recordatorio que desaparece en silencio es un evento que el otro cree que existe.
                if (fila.Priori == Marca)
                {
                    // With no options, Silencioso is taken as false.
                    await AvisarBajaAsync(alias, borrar, usuario, false, opciones?.Silencioso ?? false);
                }

                // Example: a batch of 3 rows gives "Evento borrado para las 3 personas."; a single
                // row gives "Evento borrado.".
                dto.Mensaje = borrar.Count > 1
                    ? $"Evento borrado para las {borrar.Count} personas."
                    : "Evento borrado.";

                // Meetings are deleted last. A platform error does not make the call fail: it only
                // appends a warning to the message, and the DTO is still returned as a success.
                foreach (var (plataforma, codigo) in reuniones)
                {
                    var error = await videollamadas.BorrarReunionAsync(plataforma, codigo);
                    if (error != null)
                    {
                        // El borrado de la fila ya se hizo: que el calendario no miente diciendo "borrado" si la sala
                        // sigue andando. El usuario borra la reunión desde la plataforma o reintenta.
                        dto.Mensaje += $" Ojo: la reunión no se borró ({error}): borrala desde la plataforma.";
                    }
                }

                return dto;
            }
            catch (Exception ex)
            {
                Registrar(ex, $"borrar el recordatorio N° {numero}");
                return Fallar(dto, CreateGenericError("No se pudo borrar el evento. Si vuelve a pasar, avisale al administrador.", ex));
            }
        }

        // -----------------------------------------------------------------------------------------------------
        // Prueba del aviso: manda ahora el aviso del evento, a pedido de quien lo creó.
        // -----------------------------------------------------------------------------------------------------

        public async Task<AgendaRespuestaDTO> ProbarAsync(int numero, CancellationToken ct)
        {
            // Only Agenda rows can be tested; a CRM row is reported as not found, the same as a
            // missing one.
            var dto = new AgendaRespuestaDTO();
            try
            {
                var (alias, usuario) = Contexto();
                if (alias == null)
                {
                    return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
                }

                AlertasModel? fila;
                // The row is read AsNoTracking and the context is disposed before AvisarAsync
                // runs, so the notice works on a detached copy and this method saves nothing back.
                using (var db = dbFactory.CreateDbContext(alias))
                {
                    fila = await db.Alertas.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == numero, ct);
                }
                if (fila == null || fila.Priori != Marca)
                {
                    return Fallar(dto, CreateNotFoundError("Ese evento ya no existe."));
                }
                if (fila.Propie != usuario)
                {
                    return Fallar(dto, CreateUnauthorizedError("La prueba la puede mandar quien creó el evento."));
                }

                // When ok is false, the same text goes both into Mensaje and into the parameter
                // error. Item can be null, because Mapear returns null for an unreadable payload.
                var (ok, mensaje) = await AvisarAsync(alias, fila, prueba: true, ct);
                dto.Mensaje = mensaje;
                dto.Item = Mapear(fila, usuario, alias);
                return ok ? dto : Fallar(dto, CreateParameterError(mensaje));
            }
            catch (Exception ex)
            {
                Registrar(ex, $"probar el aviso del recordatorio N° {numero}");
                return Fallar(dto, CreateGenericError("No se pudo mandar la prueba. Si vuelve a pasar, avisale al administrador.", ex));
            }
        }

        // -----------------------------------------------------------------------------------------------------
        // Quién usa la Agenda: alias + UserId salen del token del propio usuario.
        // -----------------------------------------------------------------------------------------------------
        private (string Alias, int Usuario) Contexto()
        {
            // UserId must parse as a short and be positive. A missing claim, "0", "-3" or "40000"
            // (over 32767) all lead to (null, 0).
            ClaimsPrincipal? claims = httpContextAccessor.HttpContext?.User;
            string? alias = claims?.GetAlias();
            string? id = claims?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            bool okId = short.TryParse(id, out short valor);

            if (string.IsNullOrWhiteSpace(alias) || !okId || valor <= 0)
            {
                // Callers test Alias against null to detect this case.
                return (null!, 0);
            }
            return (alias, valor);
        }

        /// <summary>
        /// El permiso <c>AGENDADEL</c> en la empresa: se asegura de que exista y consulta si el usuario lo tiene.
        /// </summary>
        private async Task<bool> PuedeDelegarAsync(string alias)
        {
            // The permission is created in the company if it is missing before it is queried, so
            // the check is always made against a registered permission.
            await config.EnsureApiPermisoUsecaseExistsAsync(alias, PermisoDelegar, DescripcionPermisoDelegar);
            return await config.TienePermisoAsync(alias, PermisoDelegar);
        }

        /// <summary>Las filas de la Agenda y, si la empresa usa el CRM, también los vencimientos del CRM.</summary>
        private static bool EsDeLaAgenda(string? priori, bool usaCrm)
        {
            // An Agenda row always counts. Example: a row marked MarcaCrmTicket counts only when
            // usaCrm is true, and is otherwise hidden from both the list and the delete.
            return priori == Marca || (usaCrm && (priori == MarcaCrmTicket || priori == MarcaCrmAlerta));
        }

        private bool UsaCrm(string alias)
        {
            // Whether the alias belongs to the CRM WhatsApp channel, as set in configuration.
            return CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias);
        }

        private static DateTime Ahora()
        {
            // The current time, converted from UTC by CubosService.AhoraArgentina.
            return CubosService.AhoraArgentina(DateTime.UtcNow);
        }

        private static DateTime SinSegundos(DateTime d)
        {
            // Drops the seconds and any fraction of a second, and the result has Kind Unspecified.
            // Example: 14:37:52.5 becomes 14:37:00.
            return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);
        }

        private static DateTime FechaHora(AlertasModel a)
        {
            // A missing date falls back to today and a missing time to midnight. Example: Vencim
            // null with Hora 09:30 gives today at 09:30.
            return (a.Vencim ?? DateTime.Today).Date + (a.Hora ?? TimeSpan.Zero);
        }

        private static void MoverA(AlertasModel fila, DateTime cuando)
        {
            // Setting Leido to 0 marks the row as not yet notified, which Mapear shows as Avisado
            // false.
            fila.Vencim = cuando.Date;
            fila.Hora = cuando.TimeOfDay;
            fila.Leido = 0;
        }

        /// <summary>
        /// With reavisar false, the date, time and Leido stay as they were, so an edit that keeps
        /// the schedule does not reset the notice. The title is cut to 100 by Limpiar, sanitized,
        /// and a null title becomes empty.
        /// </summary>
        private static void Escribir(AlertasModel fila, string titulo, Payload payload, DateTime cuando, bool reavisar = true)
        {
            fila.Priori = Marca;
            fila.Asunto = FirebirdIso88591Text.Sanear(Limpiar(titulo, 100) ?? string.Empty);
            fila.Detall = Serializar(payload);
            if (reavisar)
            {
                MoverA(fila, cuando);
            }
        }

        /// <summary>Cuando el payload no entra en la columna: señala el campo más largo.</summary>
        private static string MsgNoEntra(Payload p)
        {
            (string Campo, int Largo)[] campos =
            [
                ("las notas", p.N?.Length ?? 0),
                ("el link", p.W?.Length ?? 0),
                ("los mails del aviso (sacá alguno)", p.M?.Sum(m => m.Length + 3) ?? 0),
            ];
            // Each mail counts its length plus 3. Example: notes 200, link 50 and two mails of 20
            // give 200, 50 and 46, so the message names the notes. MaxBy keeps the first entry on
            // a tie.
            var (campo, largo) = campos.MaxBy(c => c.Largo);
            return $"No entra todo junto: acortá {campo} ({largo} caracteres) y volvé a guardar.";
        }

        /// <summary>
        /// Da de alta una fila por destino con números consecutivos a partir del mayor NUMERO; si otro alta ganó esos
        /// números, vuelve a intentar (hasta tres veces).
        /// </summary>
        private static async Task<List<AlertasModel>> InsertarAsync(SabioDbContext.SabioDbContext db, IReadOnlyList<short> destinos, short propie, Action<int, AlertasModel> escribir)
        {
            // The loop ends either by returning after a successful save or, on the third attempt,
            // by letting DbUpdateException escape, because the when filter no longer matches.
            // Example: three destinations with a highest NUMERO of 40 get 41, 42 and 43; an empty
            // table gives null, then 0, so numbering starts at 1.
            for (int intento = 1; ; intento++)
            {
                int primero = (await db.Alertas.MaxAsync(a => (int?)a.Numero)).GetValueOrDefault() + 1;
                int numero = primero;
                // ToList runs the Select at once, so numero++ advances once per destination, in
                // order.
                List<AlertasModel> nuevas = destinos.Select(destino => NuevaFila(numero++, destino, propie)).ToList();
                foreach (var nueva in nuevas)
                {
                    // Every row of the batch gets the same first number, together with its own
                    // row.
                    escribir(primero, nueva);
                    db.Alertas.Add(nueva);
                }
                try
                {
                    await db.SaveChangesAsync();
                    return nuevas;
                }
                catch (DbUpdateException) when (intento < 3)
                {
                    foreach (var nueva in nuevas)
                    {
                        // Detaching the failed rows keeps the next SaveChangesAsync from trying
                        // them again with stale numbers; the next pass builds new rows from a
                        // fresh maximum.
                        db.Entry(nueva).State = EntityState.Detached;
                    }
                }
            }
        }

        internal static Payload? LeerPayload(string? detall)
        {
            // Empty text and invalid JSON both give null, and callers treat null as having no
            // payload.
            if (string.IsNullOrWhiteSpace(detall))
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<Payload>(detall, Json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static AgendaItemDTO? Mapear(AlertasModel f, int usuario, string alias)
        {
            // Hecho means Comple at 100 or more; Avisado means any nonzero Leido.
            var item = new AgendaItemDTO
            {
                Numero = f.Numero,
                Titulo = f.Asunto?.Trim() ?? string.Empty,
                FechaHora = FechaHora(f),
                Para = f.Usuari,
                CreadoPor = f.Propie,
                Hecho = f.Comple.GetValueOrDefault() >= 100m,
                Avisado = f.Leido.GetValueOrDefault() != 0,
                Respuesta = string.IsNullOrWhiteSpace(f.Respue) ? null : f.Respue.Trim(),
                Empresa = alias,
            };

            if (f.Priori == Marca)
            {
                Payload? p = LeerPayload(f.Detall);
                if (p == null)
                {
                    // An Agenda row with an unreadable payload is dropped from the result.
                    return null;
                }
                item.Origen = AgendaOrigen.Recordatorio;
                item.Repeticion = p.R;
                item.Dias = p.D ?? new List<int>();
                item.AvisoPrevio = p.Av;
                item.PorMail = p.Pm;
                item.Mails = p.M ?? new List<string>();
                item.PorWhatsApp = p.Pw;
                item.Notas = p.N;
                item.Grupo = p.G;
                item.UltimoAviso = p.U;
                item.Vinculos = LeerVinculos(p);
                // A duration of zero or less shows as 30.
                item.Duracion = p.Du > 0 ? p.Du : 30;
                item.Color = AgendaColores.Valido(p.C);
                item.Editable = f.Propie == usuario;
                item.Link = AgendaReglas.LinkValido(p.W) ? p.W : null;
                item.MailPersonas = p.Mu;
                item.Insistir = p.In;
                // A stored value outside the enum falls back to the default attendance.
                item.Asistencia = Enum.IsDefined((AgendaAsistencia)p.As) ? (AgendaAsistencia)p.As : default;
                item.Lote = p.Lo;
                item.Archivos = AgendaArchivos.Listar(alias, p.F);
                item.PorSelrovik = p.Ia;
                item.Secuencia = p.Sq;
                item.NumeroIcs = p.Un;
                // A meeting needs both a valid link and a meeting id.
                item.ConReunion = item.Link != null && !string.IsNullOrEmpty(p.Ri);
                return item;
            }

            PayloadCrm? crm;
            try
            {
                // A CRM row with empty or invalid JSON still maps, with Ticket 0 and no notes.
                crm = string.IsNullOrWhiteSpace(f.Detall) ? null : JsonSerializer.Deserialize<PayloadCrm>(f.Detall, Json);
            }
            catch (JsonException)
            {
                crm = null;
            }
            item.Origen = f.Priori == MarcaCrmTicket ? AgendaOrigen.CrmTicket : AgendaOrigen.CrmAlerta;
            item.Ticket = crm?.T ?? 0;
            item.Notas = crm?.M;
            // Matches the delete rule: CRM rows belong to the assigned user.
            item.Editable = f.Usuari == usuario;
            return item;
        }

        /// <summary>Los vínculos válidos (hasta 5) como se guardan en el payload; ninguno, null.</summary>
        private static List<VinculoJson>? VinculosJson(IEnumerable<AgendaVinculoItemDTO>? vinculos)
        {
            // Entries of type Ninguno or with an Id of 0 or less are dropped before Take(5), so up
            // to five valid ones are kept. Extra is cut to 3 characters and TipoCom kept only for
            // Comprobante.
            List<VinculoJson> lista = (vinculos ?? Array.Empty<AgendaVinculoItemDTO>())
                .Where(v => v.Tipo != AgendaVinculo.Ninguno && v.Id > 0)
                .Take(5)
                .Select(v => new VinculoJson
                {
                    T = (int)v.Tipo,
                    I = v.Id,
                    C = v.Tipo == AgendaVinculo.Comprobante ? Limpiar(v.Extra, 3) : null,
                    K = v.Tipo == AgendaVinculo.Comprobante ? v.TipoCom : (short)0,
                })
                .ToList();
            // An empty list is stored as null.
            return lista.Count != 0 ? lista : null;
        }

        /// <summary>Los vínculos del payload; las filas viejas guardaban uno solo en campos sueltos.</summary>
        private static List<AgendaVinculoItemDTO> LeerVinculos(Payload p)
        {
            // The list format wins. If the list exists but every entry is invalid, the result is
            // empty and the older fields are not consulted.
            if (p.V != null && p.V.Count > 0)
            {
                return p.V
                    .Where(v => Enum.IsDefined((AgendaVinculo)v.T) && v.T != 0 && v.I > 0)
                    .Take(5)
                    .Select(v => new AgendaVinculoItemDTO { Tipo = (AgendaVinculo)v.T, Id = v.I, Extra = v.C, TipoCom = v.K })
                    .ToList();
            }
            // Older rows kept a single link in Lk, Li, Lc and Lt, and it is read only when its
            // type and id are both valid.
            if (p.Lk > 0 && p.Li > 0 && Enum.IsDefined((AgendaVinculo)p.Lk) && p.Lk != 0)
            {
                return [new AgendaVinculoItemDTO { Tipo = (AgendaVinculo)p.Lk, Id = p.Li, Extra = p.Lc, TipoCom = p.Lt }];
            }
            return new List<AgendaVinculoItemDTO>();
        }
    }
}
