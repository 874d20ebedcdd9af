/*
 * Builds a read-only CRM dashboard for one tenant alias and a date range, plus the same figures
 * for the equally long period just before it. ObtenerAsync loads states, reasons, agents, ticket
 * creation times, tickets of the requested type, and the movements and survey notes covering both
 * periods. It derives first responses, closures and reopenings once over all of those movements.
 * Periodo then filters those results by date for each period. Backlog, agent ranking, breakdowns,
 * contact hours and survey buckets are filled for the selected period only, and the backlog is
 * measured against the current time.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// Tablero de métricas del CRM. Aquí solo se lee: cada gráfica es
    /// una función de los tickets y los movimientos ya registrados, sin tablas ni campos nuevos. Los
    /// números son los mismos de siempre en todos lados: un ticket que el cliente reabre sigue siendo un
    /// solo caso, y lo que escribe el bot por su cuenta no cuenta como trabajo de un agente.
    /// </summary>
    public class CrmTableroService : ServiceErrorBase, ICrmTableroService
    {
        readonly ISabioDbContextFactory _dbFactory;
        /// <summary>
        /// Per-alias settings. The code uses them to decide which states count as closing and to
        /// get the per-priority response and resolution targets.
        /// </summary>
        readonly ICrmServicioConfig _servicio;
        readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        /// <summary>Cambio hecho por una persona reasignando a otro agente.</summary>
        const short MovimientoDelegacion = 2;

        /// <summary>Casos de venta: el tipo de relación contiene "venta".</summary>
        public const string TipoVentas = "ventas";
        /// <summary>Todo lo que no es de venta (soporte, consultas…).</summary>
        public const string TipoSoporte = "soporte";

        public CrmTableroService(ISabioDbContextFactory dbFactory, ICrmServicioConfig servicio,
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _dbFactory = dbFactory;
            _servicio = servicio;
            _configuration = configuration;
        }

        /// <inheritdoc />
        public async Task<CrmTableroDTO> ObtenerAsync(string alias, DateTime desde, DateTime hasta,
            string tipo = null, CancellationToken ct = default)
        {
            // Time parts are dropped and hasta is treated as inclusive. For a 7-day range, fin is
            // the midnight after hasta, periodo is 7 days, and desdeAnterior starts 7 days before
            // inicio. Every window below is half-open, [start, end).
            DateTime inicio = desde.Date;
            DateTime fin = hasta.Date.AddDays(1);
            TimeSpan periodo = fin - inicio;
            DateTime desdeAnterior = inicio - periodo; // mismo tamaño, justo antes

            CrmServicioConfigDTO config = _servicio.Leer(alias);
            // Id of the channel agent, read from configuration, with 1111 used when the key is
            // missing or not an integer. It is used to leave that agent's messages out of first
            // responses and the ranking, and to pick the inbound contact messages.
            int agenteCanal = int.TryParse(_configuration["Settings:SabioIA:WhatsApp:AgenteIAId"], out int ia) ? ia : 1111;

            // The context is opened for this alias and disposed when the method returns.
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

            var estados = await db.Crm_Estados.AsNoTracking()
                .Select(e => new { e.Numero, e.Nombre }).ToListAsync(ct);
            // State numbers the alias config marks as closing. Every open/closed decision below,
            // including the backlog, tests membership in this set.
            HashSet<int> cierre = estados.Where(e => config.EsCierre(e.Numero, e.Nombre))
                .Select(e => e.Numero).ToHashSet();

            // Names are trimmed and null becomes empty. ToDictionary throws if two rows share a
            // Numero.
            Dictionary<int, string> motivos = (await db.Crm_Motivos.AsNoTracking()
                .Select(m => new { m.Numero, m.Nombre }).ToListAsync(ct))
                .ToDictionary(m => m.Numero, m => (m.Nombre ?? string.Empty).Trim());
            Dictionary<int, string> agentes = (await db.Crm_Agentes.AsNoTracking()
                .Select(a => new { a.Numero, a.Nombre }).ToListAsync(ct))
                .ToDictionary(a => a.Numero, a => (a.Nombre ?? string.Empty).Trim());

            // Cuándo nació cada ticket: en alta se escribe el primer movimiento con su fecha.
            var altas = await db.Crm_Mov_Relaciones.AsNoTracking()
                .GroupBy(m => m.Relacion)
                .Select(g => new { Relacion = g.Key, Alta = g.Min(m => m.Fechahora) })
                .ToListAsync(ct);
            // A ticket whose movements all have a null Fechahora gets a null Min. It is dropped
            // here and therefore disappears from every figure.
            Dictionary<int, DateTime> altaPorTicket = altas.Where(a => a.Alta.HasValue)
                .ToDictionary(a => a.Relacion, a => a.Alta.Value);

            // Qué tipos de relación cuentan como "de venta" (por el nombre que se les puso).
            var tiposRelacion = await db.Crm_Tipo_Relaciones.AsNoTracking()
                .Select(t => new { t.Numero, t.Nombre }).ToListAsync(ct);
            // Case-insensitive substring match, so a type named "Ventas" or "Preventa" both count
            // as sales.
            HashSet<int> tiposVenta = tiposRelacion
                .Where(t => (t.Nombre ?? string.Empty).Contains("venta", StringComparison.OrdinalIgnoreCase))
                .Select(t => t.Numero).ToHashSet();
            // The switch compares tipo with the exact constants. Null or any other value keeps
            // every type.
            bool EsDelTipo(int tipoRelacion) => tipo switch
            {
                TipoVentas => tiposVenta.Contains(tipoRelacion),
                TipoSoporte => !tiposVenta.Contains(tipoRelacion),
                _ => true,
            };

            // Todos los tickets con alta conocida y del tipo pedido (algo creado durante el periodo puede estar ya cerrado).
            Dictionary<int, Ticket> tickets = (await db.Crm_Relaciones.AsNoTracking()
                .Select(r => new
                {
                    r.Numero, r.Titulo, r.Canal, r.Origen,
                    r.Tiporelacion, r.Estado, r.Motivo, r.Agente,
                    r.Prioridad,
                })
                .ToListAsync(ct))
                .Where(r => altaPorTicket.ContainsKey(r.Numero) && EsDelTipo(r.Tiporelacion))
                .Select(r => new Ticket(r.Numero, CrmCanalClave.DeTicket(r.Canal, r.Titulo), r.Origen, r.Estado,
                    r.Motivo, r.Agente, r.Prioridad, altaPorTicket[r.Numero]))
                .ToDictionary(t => t.Numero);

            // Only movements in [desdeAnterior, fin) that belong to a kept ticket are loaded.
            // ConTexto is true when the movement has at least one detail row, and a null Interno
            // becomes 0. All relations above are loaded without a date filter, so the backlog sees
            // every open ticket.
            List<Mov> movs = (await db.Crm_Mov_Relaciones.AsNoTracking()
                .Where(m => m.Fechahora >= desdeAnterior && m.Fechahora < fin)
                .Select(m => new
                {
                    m.Numero, m.Relacion, m.Fechahora, m.Agente,
                    m.Interno, m.Estado,
                    ConTexto = db.Crm_Det_Mov_Relaciones.Any(d => d.Movrelacion == m.Numero),
                })
                .ToListAsync(ct))
                .Where(m => m.Fechahora.HasValue && tickets.ContainsKey(m.Relacion))
                .Select(m => new Mov(m.Numero, m.Relacion, m.Fechahora.Value, m.Agente, m.Interno ?? 0,
                    m.Estado, m.ConTexto))
                .ToList();

            // Survey answers are internal movements (Interno 1) whose detail text matches the
            // pattern. Puntajes checks the literal prefix again in memory with an ordinal
            // comparison.
            List<(DateTime Fecha, string Texto)> notas = (await db.Crm_Mov_Relaciones.AsNoTracking()
                .Join(db.Crm_Det_Mov_Relaciones.AsNoTracking(), m => m.Numero, d => d.Movrelacion,
                    (m, d) => new { m, d })
                .Where(x => x.m.Fechahora >= desdeAnterior && x.m.Fechahora < fin && x.m.Interno == 1
                            && x.d.Texto != null && EF.Functions.Like(x.d.Texto, "[Encuesta] %"))
                .Select(x => new
                {
                    x.m.Relacion, x.m.Fechahora, x.d.Texto,
                })
                .ToListAsync(ct))
                .Where(n => n.Fechahora.HasValue && tickets.ContainsKey(n.Relacion))
                .Select(n => (Fecha: n.Fechahora.Value, Texto: n.Texto))
                .ToList();

            // Each of these is computed once over both periods' movements; Periodo and the ranking
            // slice them by date afterwards.
            Dictionary<int, (DateTime Fecha, double Minutos, int Agente)> primeraRespuesta = PrimerasRespuestas(movs, tickets, agenteCanal);
            Dictionary<int, (DateTime Fecha, int Agente)> cierres = Cierres(movs, cierre);
            List<DateTime> reaperturas = Reaperturas(movs, cierre);

            // Hasta is reported back as the inclusive last day.
            CrmTableroDTO dto = new()
            {
                Desde = inicio,
                Hasta = fin.AddDays(-1),
                Actual = Periodo(inicio, fin, tickets, movs, notas, primeraRespuesta, cierres, reaperturas, config),
                Anterior = Periodo(desdeAnterior, inicio, tickets, movs, notas, primeraRespuesta, cierres,
                    reaperturas, config),
            };

            // El backlog es de hoy: los tickets que siguen abiertos ahora mismo, sin importar el periodo elegido.
            List<Ticket> abiertos = tickets.Values.Where(t => !cierre.Contains(t.Estado)).ToList();
            // Local current time. Backlog ages are measured from now, not from hasta.
            DateTime ahora = DateTime.Now;
            dto.Abiertos = abiertos.Count;
            // The buckets do not overlap. An age of exactly 1 day falls in "1 a 3 días", and a
            // ticket created 30 hours ago lands there as well.
            dto.BacklogPorAntiguedad = new List<CrmTableroCantidadDTO>(4)
            {
                new() { Etiqueta = "Menos de 1 día", Cantidad = abiertos.Count(t => ahora - t.Alta < TimeSpan.FromDays(1)) },
                new() { Etiqueta = "1 a 3 días", Cantidad = abiertos.Count(t => ahora - t.Alta >= TimeSpan.FromDays(1) && ahora - t.Alta < TimeSpan.FromDays(3)) },
                new() { Etiqueta = "3 a 7 días", Cantidad = abiertos.Count(t => ahora - t.Alta >= TimeSpan.FromDays(3) && ahora - t.Alta < TimeSpan.FromDays(7)) },
                new() { Etiqueta = "Más de 7 días", Cantidad = abiertos.Count(t => ahora - t.Alta >= TimeSpan.FromDays(7)) },
            };
            // A priority with ResolucionHoras of 0 or less has no target, so it is never overdue.
            // With a 24-hour target, a ticket that is 25 hours old is counted.
            dto.AbiertosFueraDeTiempo = abiertos.Count(t =>
            {
                int horas = config.Prioridad(t.Prioridad).ResolucionHoras;
                return horas > 0 && ahora - t.Alta > TimeSpan.FromHours(horas);
            });

            // Ranking de agentes del periodo seleccionado.
            List<Mov> delPeriodo = movs.Where(m => m.Fecha >= inicio && m.Fecha < fin).ToList();
            // The channel agent is excluded. Abiertos counts currently open tickets assigned to
            // the agent, regardless of period. Cerrados counts closures attributed to the agent
            // within the period. Mensajes counts the agent's external movements with text. Agents
            // with all three at zero are dropped, and the rest are ordered by messages.
            dto.Agentes = agentes.Where(a => a.Key != agenteCanal)
                .Select(a => new CrmTableroAgenteDTO
                {
                    Numero = a.Key,
                    Nombre = a.Value,
                    Abiertos = abiertos.Count(t => t.Agente == a.Key),
                    Cerrados = cierres.Count(c => c.Value.Agente == a.Key && c.Value.Fecha >= inicio && c.Value.Fecha < fin),
                    Mensajes = delPeriodo.Count(m => m.Agente == a.Key && m.Interno == 0 && m.ConTexto),
                    PrimeraRespuestaMediana = Percentil(primeraRespuesta.Values.Where(p => p.Agente == a.Key
                        && p.Fecha >= inicio && p.Fecha < fin).Select(p => p.Minutos).ToList(), 0.5),
                })
                .Where(a => a.Abiertos + a.Cerrados + a.Mensajes > 0)
                .OrderByDescending(a => a.Mensajes)
                .ToList();

            // Por motivo, canal y origen: de dónde vienen los casos que entraron en el periodo.
            List<Ticket> delPeriodoTickets = tickets.Values.Where(t => t.Alta >= inicio && t.Alta < fin).ToList();
            // A reason number missing from the dictionary falls back to "Sin motivo". Only the
            // twelve largest groups are returned.
            dto.PorMotivo = delPeriodoTickets
                .GroupBy(t => motivos.GetValueOrDefault(t.Motivo, "Sin motivo"))
                .Select(g => new CrmTableroCantidadDTO { Etiqueta = string.IsNullOrEmpty(g.Key) ? "Sin motivo" : g.Key, Cantidad = g.Count() })
                .OrderByDescending(c => c.Cantidad).Take(12).ToList();
            // Groups by the display name of the channel key stored in Ticket.Canal.
            dto.PorCanal = delPeriodoTickets
                .GroupBy(t => CrmCanalClave.Nombre(t.Canal))
                .Select(g => new CrmTableroCantidadDTO { Etiqueta = g.Key, Cantidad = g.Count() })
                .OrderByDescending(c => c.Cantidad).ToList();
            // Groups by the name part of the origin; see TipoDeOrigen.
            dto.PorOrigen = delPeriodoTickets
                .GroupBy(t => TipoDeOrigen(t.Origen))
                .Select(g => new CrmTableroCantidadDTO { Etiqueta = g.Key, Cantidad = g.Count() })
                .OrderByDescending(c => c.Cantidad).ToList();

            // Horario: a qué hora y en qué día pregunta la gente (mensajes entrantes por el canal).
            List<Mov> delContacto = delPeriodo.Where(m => m.Agente == agenteCanal && m.Interno == 0 && m.ConTexto).ToList();
            // Inbound contact means external movements with text written under the channel agent
            // id in the selected period. The hour buckets run from "00" to "23" and use the hour
            // of Fecha.
            dto.PorHora = Enumerable.Range(0, 24)
                .Select(h => new CrmTableroCantidadDTO { Etiqueta = $"{h:00}", Cantidad = delContacto.Count(m => m.Fecha.Hour == h) })
                .ToList();
            string[] dias = { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" };
            // DayOfWeek puts Sunday at 0. Adding 6 and taking the result modulo 7 moves Monday to
            // 0 and Sunday to 6, matching the order of dias. For Sunday, (0+6)%7=6 gives "Dom".
            dto.PorDia = Enumerable.Range(0, 7)
                .Select(i => new CrmTableroCantidadDTO
                {
                    Etiqueta = dias[i],
                    Cantidad = delContacto.Count(m => (((int)m.Fecha.DayOfWeek) + 6) % 7 == i),
                })
                .ToList();

            // Encuesta: qué tanto califica la gente lo resuelto (de las respuestas del periodo).
            List<int> puntajes = Puntajes(notas, inicio, fin);
            // Puntajes only returns scores from 1 to 5, so the three buckets cover every score
            // exactly once.
            dto.Encuesta = new List<CrmTableroCantidadDTO>(3)
            {
                new() { Etiqueta = "Muy bien", Cantidad = puntajes.Count(p => p >= 4) },
                new() { Etiqueta = "Regular", Cantidad = puntajes.Count(p => p == 3) },
                new() { Etiqueta = "Mal", Cantidad = puntajes.Count(p => p <= 2) },
            };

            return dto;
        }

        /// <summary>
        /// Primera vez que un asesor responde en cada ticket: el alta del ticket, los minutos hasta esa
        /// respuesta y quién la dio. Los arranques del bot no cuentan como esa primera respuesta.
        /// </summary>
        static Dictionary<int, (DateTime Fecha, double Minutos, int Agente)> PrimerasRespuestas(
            List<Mov> movs, Dictionary<int, Ticket> tickets, int agenteCanal)
        {
            // Only external movements with text by agents other than the channel agent count.
            // Because movs only spans desdeAnterior to fin, the earliest reply inside that window
            // is the one used. Each result stores the ticket's Alta as Fecha, so Periodo assigns a
            // response to the period in which the ticket was created.
            Dictionary<int, (DateTime, double, int)> res = new();
            foreach (IGrouping<int, Mov> mg in movs
                .Where(m => m.Interno == 0 && m.ConTexto && m.Agente != agenteCanal)
                .GroupBy(m => m.Relacion))
            {
                if (!tickets.TryGetValue(mg.Key, out Ticket t)) continue;
                // Numero breaks ties between movements with the same timestamp, which keeps the
                // choice stable.
                Mov primero = mg.OrderBy(m => m.Fecha).ThenBy(m => m.Numero).First();
                // Example: a ticket created at 10:00 and answered at 10:45 gives 45 minutes.
                double minutos = (primero.Fecha - t.Alta).TotalMinutes;
                if (minutos < 0) continue; // algo desajustado por fechas, se deja fuera
                res[mg.Key] = (t.Alta, minutos, primero.Agente);
            }
            return res;
        }

        /// <summary>Cuándo quedó cerrado de verdad cada ticket: su último cambio de estado de cierre y de quién fue.</summary>
        static Dictionary<int, (DateTime Fecha, int Agente)> Cierres(List<Mov> movs, HashSet<int> cierre)
        {
            // A ticket counts as closed only if its last movement in the window has a closing
            // state. The closing moment is the first external movement without text after the last
            // non-closing movement. For the states open, open, closed (no text), closed (text),
            // primero is 1 and the movement at index 2 is chosen. If every movement is closing,
            // FindLastIndex gives -1 and the scan starts at 0. With no qualifying movement, the
            // ticket is left out.
            Dictionary<int, (DateTime, int)> res = new();
            foreach (IGrouping<int, Mov> g in movs.GroupBy(m => m.Relacion))
            {
                List<Mov> ordenados = g.OrderBy(m => m.Fecha).ThenBy(m => m.Numero).ToList();
                if (!cierre.Contains(ordenados[^1].Estado)) continue; // terminó abierto
                int primero = ordenados.FindLastIndex(m => !cierre.Contains(m.Estado));
                Mov quedo = ordenados.Skip(primero + 1).FirstOrDefault(m => !m.ConTexto && m.Interno == 0);
                if (quedo != null) res[g.Key] = (quedo.Fecha, quedo.Agente);
            }
            return res;
        }

        /// <summary>Cada vez que un ticket cerrado se abre de nuevo (reapertura = mal primer contacto).</summary>
        static List<DateTime> Reaperturas(List<Mov> movs, HashSet<int> cierre)
        {
            // Each step from a closing state to a non-closing state between consecutive movements
            // adds one date, the date of the reopening movement. One ticket can therefore add
            // several entries.
            List<DateTime> res = new();
            foreach (IGrouping<int, Mov> g in movs.GroupBy(m => m.Relacion))
            {
                List<Mov> ordenados = g.OrderBy(m => m.Fecha).ThenBy(m => m.Numero).ToList();
                for (int i = 1; i < ordenados.Count; i++)
                    if (cierre.Contains(ordenados[i - 1].Estado) && !cierre.Contains(ordenados[i].Estado))
                        res.Add(ordenados[i].Fecha);
            }
            return res;
        }

        /// <summary>Puntajes de la encuesta de satisfacción del periodo (la cifra tras el prefijo).</summary>
        static List<int> Puntajes(List<(DateTime Fecha, string Texto)> notas, DateTime desde, DateTime hasta)
        {
            // Only the single character right after the prefix is read. "[Encuesta] 4 bien" gives
            // 4, "[Encuesta] 10" gives 1, and a non-digit gives 0. Then 0 and digits 6 to 9 are
            // filtered out.
            const string prefijo = "[Encuesta] ";
            return notas.Where(n => n.Fecha >= desde && n.Fecha < hasta && n.Texto.StartsWith(prefijo,
                    StringComparison.Ordinal))
                .Select(n => n.Texto.Length > prefijo.Length && char.IsDigit(n.Texto[prefijo.Length])
                    ? n.Texto[prefijo.Length] - '0' : 0)
                .Where(p => p is >= 1 and <= 5)
                .ToList();
        }

        /// <summary>Percentil por interpolación (p en 0..1). Null si no hay datos.</summary>
        static double? Percentil(List<double> valores, double p)
        {
            // Uses linear interpolation between the two nearest ranks. For values 5, 1, 3, 9 the
            // sorted list is 1, 3, 5, 9. With p=0.5, pos is 1.5, giving 3+(5-3)*0.5=4. With p=0.9,
            // pos is 2.7, giving 5+(9-5)*0.7=7.8. Results are rounded to one decimal.
            if (valores.Count == 0) return null;
            List<double> o = valores.OrderBy(v => v).ToList();
            double pos = (o.Count - 1) * p;
            int bajo = (int)Math.Floor(pos), alto = (int)Math.Ceiling(pos);
            return Math.Round(o[bajo] + (o[alto] - o[bajo]) * (pos - bajo), 1);
        }

        /// <summary>El origen "Nombre · número" se queda con la parte del nombre: web, llamada, correo…</summary>
        static string TipoDeOrigen(string origen)
        {
            // Empty or blank origins are grouped under their own label. "Web · 123" gives "Web",
            // and an origin without the spaced separator is returned trimmed and whole.
            if (string.IsNullOrWhiteSpace(origen)) return "Escribió solo";
            string limpio = origen.Trim();
            int sep = limpio.IndexOf(" · ", StringComparison.Ordinal);
            return sep > 0 ? limpio[..sep] : limpio;
        }

        /// <summary>
        /// Computes one period's totals over [desde, fin). First responses are selected by ticket
        /// creation date, while closures, reopenings, delegations and surveys are selected by their
        /// own dates.
        /// </summary>
        static CrmTableroPeriodoDTO Periodo(DateTime desde, DateTime fin,
            Dictionary<int, Ticket> tickets, List<Mov> movs, List<(DateTime Fecha, string Texto)> notas,
            Dictionary<int, (DateTime Fecha, double Minutos, int Agente)> primeraRespuesta,
            Dictionary<int, (DateTime Fecha, int Agente)> cierres, List<DateTime> reaperturas,
            CrmServicioConfigDTO config)
        {
            List<KeyValuePair<int, (DateTime Fecha, double Minutos, int Agente)>> respondidos =
                primeraRespuesta.Where(p => p.Value.Fecha >= desde && p.Value.Fecha < fin).ToList();
            List<double> minutos = respondidos.Select(r => r.Value.Minutos).ToList();
            int dentro = respondidos.Count(r =>
            {
                // A ticket with no positive first-response target, or one missing from tickets,
                // counts as on time. With a 30-minute target, a 45-minute reply does not.
                int meta = tickets.TryGetValue(r.Key, out Ticket t) ? config.Prioridad(t.Prioridad).PrimeraRespuestaMinutos : 0;
                return meta <= 0 || r.Value.Minutos <= meta;
            });

            List<KeyValuePair<int, (DateTime Fecha, int Agente)>> cerrados = cierres
                .Where(c => c.Value.Fecha >= desde && c.Value.Fecha < fin).ToList();
            // Resolution time is measured in hours from ticket creation to the closing movement;
            // negative spans are discarded.
            List<double> resolucion = cerrados
                .Where(c => tickets.ContainsKey(c.Key))
                .Select(c => (c.Value.Fecha - tickets[c.Key].Alta).TotalHours)
                .Where(h => h >= 0).ToList();

            List<int> notasPeriodo = Puntajes(notas, desde, fin);

            // DentroDeTiempo, EncuestaPromedio and Satisfechos are null when there is nothing to
            // divide by. Delegaciones counts movements whose Interno equals MovimientoDelegacion.
            return new CrmTableroPeriodoDTO
            {
                Entraron = tickets.Values.Count(t => t.Alta >= desde && t.Alta < fin),
                Cerrados = cerrados.Count,
                PrimeraRespuestaMediana = Percentil(minutos, 0.5),
                PrimeraRespuestaP90 = Percentil(minutos, 0.9),
                DentroDeTiempo = respondidos.Count == 0 ? null : Math.Round(100.0 * dentro / respondidos.Count, 1),
                ResolucionMediana = Percentil(resolucion, 0.5),
                Reabiertos = reaperturas.Count(r => r >= desde && r < fin),
                Delegaciones = movs.Count(m => m.Fecha >= desde && m.Fecha < fin && m.Interno == MovimientoDelegacion),
                Encuestas = notasPeriodo.Count,
                EncuestaPromedio = notasPeriodo.Count == 0 ? null : Math.Round(notasPeriodo.Average(), 2),
                Satisfechos = notasPeriodo.Count == 0 ? null : Math.Round(
                    100.0 * notasPeriodo.Count(p => p >= 4) / notasPeriodo.Count, 1),
            };
        }

        /// <summary>Movimientos suficientes para medir tiempos de atención (proyección plana).</summary>
        sealed record Mov(int Numero, int Relacion, DateTime Fecha, int Agente, short Interno,
            int Estado, bool ConTexto);

        /// <summary>
        /// Canal holds the key from CrmCanalClave.DeTicket rather than the raw column. Alta is the
        /// time of the ticket's earliest movement.
        /// </summary>
        sealed record Ticket(int Numero, string Canal, string Origen, int Estado, int Motivo,
            int Agente, int? Prioridad, DateTime Alta);
    }
}
