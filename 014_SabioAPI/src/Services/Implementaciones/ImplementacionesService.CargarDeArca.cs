/*
 * Loads the answers suggested from an ARCA constancia into an implementation's survey answers, and
 * lists its latest events with user names. CargarDeArcaAsync checks the request, opens a context
 * for the alias, and checks that the implementation exists and is open. It then inserts or updates
 * the answer rows for the chosen questions and stores the CUIT. Only when something changed does
 * it add an event and save. It then returns the refreshed record from ConFichaAsync. EventosAsync
 * reads the newest events and resolves their user names with one extra query.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.Implementaciones;
using QuataTia.Implementaciones;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services.Implementaciones
{
    public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
    {
        /// <summary>
        /// Carga al relevamiento lo que ARCA dice del CUIT consultado, solo en las preguntas elegidas y sin pisar las respuestas ya confirmadas; guarda el CUIT, anota el evento y vuelve a traer la ficha.
        /// </summary>
        public async Task<ImplementacionRelevamientoDTO> CargarDeArcaAsync(string alias, int numero, ImplementacionArcaCargarDTO pedido, int usuario, CancellationToken ct = default)
        {
            // Without a constancia holding a valid CUIT, the call fails before any database work.
            CuentaABMInscripcionAfipDTO? constancia = pedido.Constancia;
            if (constancia is null || !CuitHelper.EsCuitValido(constancia.Cuit))
            {
                return FallaRelevamiento(ServiceErrorBase.CreateParameterError("Primero consultá el CUIT en ARCA."));
            }
            // Null entries become empty, entries are trimmed and blanks are dropped, and matching
            // ignores case, so "iva " and "IVA" pick the same question. A null list gives an empty
            // set: no answers are loaded, but the CUIT is still stored.
            HashSet<string> elegidas = (pedido.Preguntas ?? new List<string>()).Select(p => (p ?? string.Empty).Trim()).Where(p => p.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            try
            {
                await using (SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias))
                {
                    SabioDbContext.ImplementacionesModel? impl = await db.Implementaciones.FirstOrDefaultAsync(i => i.Numero == numero, ct);
                    if (impl is null)
                    {
                        return FallaRelevamiento(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));
                    }
                    // A closed implementation is rejected before anything is changed.
                    if (ImplementacionEstados.Abierta(impl.Estado) == false)
                    {
                        return FallaRelevamiento(ServiceErrorBase.CreateParameterError("La implementación está cerrada: su relevamiento ya no se cambia."));
                    }
                    // Existing answers are keyed by trimmed question, ignoring case. Two rows
                    // whose questions differ only by case or spaces make ToDictionary throw, which
                    // ends in the generic 500 error below.
                    Dictionary<string, SabioDbContext.Impl_RespuestasModel> hechas = (await db.Impl_Respuestas.Where(r => r.Implem == numero).ToListAsync(ct)).ToDictionary(r => r.Pregunta.Trim(), StringComparer.OrdinalIgnoreCase);
                    // Every row written in this call gets the same timestamp.
                    DateTime adorada = DateTime.Now;
                    int cargadas = 0;
                    foreach (ImplementacionesArca.Sugerencia s in ImplementacionesArca.Sugerir(constancia).Where(s => elegidas.Contains(s.Pregunta)))
                    {
                        // A confirmed answer is never overwritten, even when ARCA now says
                        // something else.
                        if (hechas.TryGetValue(s.Pregunta, out SabioDbContext.Impl_RespuestasModel? vieja) && vieja.Confirmada == true)
                        {
                            continue;
                        }
                        // The text is prepared once with the 2000 limit, so the comparison below
                        // checks against the form that would be stored.
                        string detalle = ImplementacionesService.ParaGuardar(s.Respuesta, 2000);
                        if (vieja is null)
                        {
                            // A new row starts unconfirmed, with origin ARCA.
                            db.Impl_Respuestas.Add(new SabioDbContext.Impl_RespuestasModel
                            {
                                Implem = numero,
                                Pregunta = s.Pregunta,
                                Respuesta = detalle,
                                Origen = "ARCA",
                                Confirmada = false,
                                Fecha = adorada,
                                Usuari = ImplementacionesService.UsuarioONulo(usuario)
                            });
                        }
                        else
                        {
                            // An identical answer that already comes from ARCA is skipped.
                            // Re-querying the same CUIT then neither counts as a load nor resets
                            // the row's date or user.
                            if (string.Equals(vieja.Respuesta, detalle, StringComparison.Ordinal) && (ImplementacionRespuestaOrigenes.Normalizar(vieja.Origen) == "ARCA"))
                            {
                                continue;
                            }
                            // Overwriting an answer makes it unconfirmed again and clears Aplicada
                            // and Aplicfec, so it must be confirmed and applied anew.
                            vieja.Respuesta = detalle;
                            vieja.Origen = "ARCA";
                            vieja.Confirmada = false;
                            vieja.Fecha = adorada;
                            vieja.Usuari = ImplementacionesService.UsuarioONulo(usuario);
                            vieja.Aplicada = null;
                            vieja.Aplicfec = null;
                        }
                        // Only inserts and real updates are counted; skipped rows are not.
                        cargadas++;
                    }
                    string cuitNuevo = CuitHelper.SoloDigitos(constancia.Cuit);
                    // The stored value is trimmed but otherwise compared as is. A null or
                    // formatted old CUIT therefore differs from the digits-only new one and counts
                    // as a change.
                    bool cambioCuit = string.Equals(impl.Cuit?.Trim(), cuitNuevo, StringComparison.Ordinal) == false;
                    impl.Cuit = cuitNuevo;
                    // When nothing was loaded and the CUIT is unchanged, no event is written and
                    // nothing is saved.
                    if ((cargadas > 0) | cambioCuit)
                    {
                        // The business name, when present, goes in parentheses after passing
                        // through Sanear.
                        string leyenda = (string.IsNullOrWhiteSpace(constancia.RazonSocial)) ? string.Empty : " (" + FirebirdIso88591Text.Sanear(constancia.RazonSocial.Trim()) + ")";
                        // The wording follows the count: 1 gives the singular text, 0 says nothing
                        // was loaded, and any other number is written out, for example "cargó 3
                        // respuestas para confirmar."
                        await AgregarEventoAsync(db, numero, "RELEVA", "Consultó en ARCA el CUIT " + CuitHelper.FormatearParaGrabar(cuitNuevo) + leyenda + ": " + (cargadas switch
                        {
                            1 => "cargó una respuesta para confirmar.",
                            0 => "no cargó respuestas.",
                            _ => "cargó " + cargadas + " respuestas para confirmar.",
                        }), usuario, ct);
                        // One save commits the answer rows and the CUIT together.
                        await db.SaveChangesAsync(ct);
                    }
                    return await ConFichaAsync(alias, numero, ct);
                }
            }
            catch (Exception ex) when (Versiones.VersionesService.TablaFalta(ex))
            {
                // A missing table becomes a parameter error carrying MsgSinTablas rather than a
                // server error.
                return FallaRelevamiento(ServiceErrorBase.CreateParameterError(MsgSinTablas));
            }
            catch (Exception ex2)
            {
                // Any other failure is logged with number and alias and returned as a generic 500
                // error.
                Comunes.MyLogger.logger.Error(ex2, "Implementaciones: no se pudo cargar lo de ARCA a la {Numero} de {Alias}", numero, alias);
                return FallaRelevamiento(ServiceErrorBase.CreateGenericError("No se pudo cargar al relevamiento lo que dice ARCA.", ex2, 500));
            }
        }

        /// <summary>
        /// Los últimos eventos de una implementación, del más nuevo al más viejo, con el nombre de quien los hizo.
        /// </summary>
        static async Task<List<ImplementacionEventoDTO>> EventosAsync(SabioDbContext.SabioDbContext db, int numero, CancellationToken ct)
        {
            // Events are read untracked, newest first, with ties on Fecha broken by the higher
            // Numero, and capped at TopeEventos.
            List<SabioDbContext.Impl_EventosModel> eventos = await db.Impl_Eventos.AsNoTracking()
                .Where(e => e.Implem == numero)
                .OrderByDescending(e => e.Fecha)
                .ThenByDescending(e => e.Numero)
                .Take(TopeEventos)
                .ToListAsync(ct);
            // The > 0 test also drops null users, because a lifted comparison with null is false.
            List<short> usuarios = eventos.Where(e => e.Usuari > 0).Select(e => e.Usuari!.Value).Distinct().ToList();
            Dictionary<short, string> nombres;
            // With no users to resolve, the name query is skipped.
            if (usuarios.Count == 0)
            {
                nombres = new Dictionary<short, string>();
            }
            else
            {
                // One query fetches all names. Null names become empty and names are trimmed.
                nombres = (await db.Usuarios.AsNoTracking()
                    .Where(u => usuarios.Contains(u.Numero))
                    .Select(u => new { u.Numero, u.Nombre })
                    .ToListAsync(ct))
                    .ToDictionary(u => u.Numero, u => (u.Nombre ?? string.Empty).Trim());
            }
            // Usuario stays null when the event has no user or the user number was not found.
            return eventos.Select(e => new ImplementacionEventoDTO
            {
                Numero = e.Numero,
                Fecha = e.Fecha,
                Clase = e.Tipo,
                Detalle = e.Detalle,
                Usuario = e.Usuari.HasValue && nombres.TryGetValue(e.Usuari.Value, out string? nombre) ? nombre : null
            }).ToList();
        }
    }
}
