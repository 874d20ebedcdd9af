/*
 * Builds the store's article report for a period: per-article activity metrics and a list of
 * lost-demand signals. ArticulosAsync applies the filters, reads the period's events, takes the
 * order lines for the PEDIDO events, and passes both to ArticulosDeAsync, which merges them into
 * one row per article code. Busquedas groups searches by normalized term and checks whether a cart
 * add followed each one in the same session. Both feed the lost-demand list assembled at the end
 * of ArticulosAsync.
 */
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.TiendaActividad
{
    public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
    {
        private IHttpContextAccessor _httpContextAccessor;
        private ISabioDbContextFactory _dbFactory;
        private TiendaActividadAjustes _ajustes;
        private ITiendaActividadRegistro _registro;
        private ISistemaConfigService _sistemaConfig;
        private IComprobantesNoContablesService _comprobantesNoContables;
        private IFenriTecSender _mailSender;

        private const int MaxDias = 400;

        private const int Tramo = 1000;

        private Alcance _alcance;

        private const int MaxPorTanda = 6;

        public Task<TiendaArticulosDTO> ArticulosAsync(DateTime? desde, DateTime? hasta, TiendaFiltrosDTO filtros = null, CancellationToken ct = default)
            => ConBaseAsync(async (db, alias) =>
            {
                // Filters are applied before the period and events are read, so everything below
                // works on the filtered data.
                await FiltrarAsync(db, filtros, ct);
                Periodo p = Rango(desde, hasta);

                // An empty session list is passed in, and the first element of the returned pair
                // is discarded; only the events are used below.
                List<B2b_SesionesModel> _sinUso = new List<B2b_SesionesModel>();
                var (_, eventos) = await AplicarAsync(db, _sinUso, await EventosDelPeriodoAsync(db, p, new[] { "FICHA", "AGREGA", "QUITA", "PEDIDO", "BUSQUEDA", "RECHAZO" }, ct), ct);

                // Only PEDIDO events supply order numbers, so order lines come from those orders
                // alone.
                List<Renglon> renglones = FiltrarRenglones(await RenglonesAsync(db, eventos.Where(e => e.Tipo == "PEDIDO").Select(e => e.Numint), ct));

                List<TiendaArticuloFilaDTO> articulos = await ArticulosDeAsync(db, eventos, renglones, ct);

                List<TiendaDemandaPerdidaDTO> perdida = new List<TiendaDemandaPerdidaDTO>();
                // Lost demand comes from three sources, appended in this order and never
                // re-sorted: the top 30 searches with no result, articles removed two or more
                // times (top 20), and the top 10 rejection texts grouped after trimming.
                perdida.AddRange(Busquedas(eventos)
                    .Where(b => b.SinResultado > 0).OrderByDescending(b => b.SinResultado).Take(30)
                    .Select(b => new TiendaDemandaPerdidaDTO { Texto = b.Texto, Motivo = "sin-resultado", Veces = b.SinResultado, Cuentas = b.Cuentas }));
                perdida.AddRange(articulos
                    .Where(a => a.Quitados >= 2).OrderByDescending(a => a.Quitados).Take(20)
                    .Select(a => new TiendaDemandaPerdidaDTO { Texto = a.Descripcion ?? a.Codart, Codart = a.Codart, Motivo = "quitado", Veces = a.Quitados, Cuentas = a.Cuentas }));
                perdida.AddRange(eventos
                    .Where(e => e.Tipo == "RECHAZO" && !string.IsNullOrWhiteSpace(e.Texto))
                    .GroupBy(e => e.Texto!.Trim()).OrderByDescending(g => g.Count()).Take(10)
                    .Select(g => new TiendaDemandaPerdidaDTO { Texto = g.Key, Motivo = "rechazo", Veces = g.Count(), Cuentas = g.Where(e => e.Cuenta.HasValue).Select(e => e.Cuenta).Distinct().Count() }));

                // Rows are ranked by orders, then cart adds, then views, and capped at 500.
                return new TiendaArticulosDTO
                {
                    Articulos = articulos.OrderByDescending(a => a.Pedidos).ThenByDescending(a => a.Agregados).ThenByDescending(a => a.Fichas).Take(500).ToList(),
                    DemandaPerdida = perdida,
                };
            }, "los artículos de la tienda");


        // Las métricas del ARTÍCULO: las fichas en qué salieron, las veces que se
        // agregó a carritos (y unidades), las que se quitó, los pedidos y cuentas,
        // y la conversión (pedidos por ficha, en %).
        private static async Task<List<TiendaArticuloFilaDTO>> ArticulosDeAsync(SabioDbContext.SabioDbContext db, List<Ev> eventos, List<Renglon> renglones, CancellationToken ct)
        {
            // Por clave sin mayúsculas: las métricas nacen del evento y del
            // renglón con el código tal como vino.
            Dictionary<string, TiendaArticuloFilaDTO> porArticulo = new Dictionary<string, TiendaArticuloFilaDTO>(StringComparer.OrdinalIgnoreCase);
            // Holds the distinct accounts that viewed, added or removed each article; the lookup
            // ignores case, like the row dictionary.
            Dictionary<string, HashSet<int>> cuentas = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);

            foreach (Ev e in eventos.Where(e => !string.IsNullOrWhiteSpace(e.Codart)))
            {
                // Trimming lets a code such as "abc " share a row with "ABC".
                string codart = e.Codart!.Trim();
                switch (e.Tipo)
                {
                    case "FICHA": Fila(porArticulo, codart).Fichas++; break;
                    case "AGREGA": { TiendaArticuloFilaDTO f = Fila(porArticulo, codart); f.Agregados++; f.UnidadesAgregadas += e.Cantidad ?? 0; } break;
                    case "QUITA": Fila(porArticulo, codart).Quitados++; break;
                    // Other event types skip account tracking, so an account counts for an article
                    // only through a view, add or removal.
                    default: continue;
                }

                if (e.Cuenta is int cuenta)
                {
                    if (!cuentas.TryGetValue(codart, out HashSet<int> de)) cuentas[codart] = de = new HashSet<int>();
                    de.Add(cuenta);
                }
            }

            // Lines with an empty code are dropped, and the group key keeps the first spelling
            // seen. Pedidos counts distinct order numbers, so two lines for one article in the
            // same order count once while their quantities and amounts still add up.
            foreach (IGrouping<string, Renglon> grupo in renglones.Where(r => r.Codart.Length > 0).GroupBy(r => r.Codart, StringComparer.OrdinalIgnoreCase))
            {
                TiendaArticuloFilaDTO f = Fila(porArticulo, grupo.Key);
                f.Pedidos = grupo.Select(r => r.Numint).Distinct().Count();
                f.UnidadesPedidas = grupo.Sum(r => r.Cantidad);
                f.ImportePedido = grupo.Sum(r => r.Importe);
            }

            // Descriptions are fetched in one call for every code that has a row, whether it came
            // from events or from order lines.
            Dictionary<string, string> desc = await TiendaActividadTextos.ArticulosAsync(db, porArticulo.Keys, ct);

            foreach (TiendaArticuloFilaDTO f in porArticulo.Values)
            {
                f.Descripcion = desc.GetValueOrDefault(f.Codart);
                // An article seen only in order lines gets zero accounts.
                f.Cuentas = cuentas.TryGetValue(f.Codart, out HashSet<int> de) ? de.Count : 0;
                // For example, 3 orders and 12 views give 100 × 3 / 12 = 25.0. Zero views gives 0
                // even when there are orders, and the value can pass 100 when orders outnumber
                // views.
                f.Conversion = f.Fichas == 0 ? 0 : Math.Round(100m * f.Pedidos / f.Fichas, 1);
            }

            return porArticulo.Values.ToList();
        }

        // Agrupa búsquedas iguales (texto normalizado) y cruza con los agregos de
        // la misma visita por el orden entre eventos: agregó si en la sesión hay
        // un AGREGA con marca posterior a la búsqueda y anterior a la siguiente
        // búsqueda de esa misma sesión (sin siguiente, cualquier AGREGA posterior).
        private static List<TiendaBusquedaFilaDTO> Busquedas(List<Ev> eventos)
        {
            // Each session's sequence numbers are sorted ascending, so the first number greater
            // than a search's number is the next search.
            Dictionary<int, List<long>> agregadosPorVisita = eventos.Where(e => e.Tipo == "AGREGA" && e.Sesion.HasValue).GroupBy(e => e.Sesion!.Value).ToDictionary(g => g.Key, g => g.Select(e => e.Numero).OrderBy(n => n).ToList());
            Dictionary<int, List<long>> busquedasPorVisita = eventos.Where(e => e.Tipo == "BUSQUEDA" && e.Sesion.HasValue).GroupBy(e => e.Sesion!.Value).ToDictionary(g => g.Key, g => g.Select(e => e.Numero).OrderBy(n => n).ToList());

            return eventos.Where(e => e.Tipo == "BUSQUEDA" && !string.IsNullOrWhiteSpace(e.Texto))
                .GroupBy(e => TiendaActividadTextos.Termino(e.Texto))
                .Where(g => g.Key.Length > 0)
                .Select(g => new TiendaBusquedaFilaDTO
                {
                    Texto = g.Key,
                    Veces = g.Count(),
                    Cuentas = g.Where(e => e.Cuenta.HasValue).Select(e => e.Cuenta).Distinct().Count(),
                    SinResultado = g.Count(e => (e.Resultado ?? 0) == 0),
                    ResultadosPromedio = Math.Round((decimal)g.Average(e => e.Resultado ?? 0), 1),
                    ConAgregado = g.Count(b =>
                    {
                        // Without a session, or with no adds in that session, the search cannot
                        // count as followed by an add.
                        if (!b.Sesion.HasValue || !agregadosPorVisita.TryGetValue(b.Sesion.Value, out List<long> agregados)) return false;
                        // The key is always present, because this search already passed the
                        // session check. A result of 0 means there is no later search. For
                        // example, with searches at 5 and 9 and adds at 7 and 12, search 5 counts
                        // through add 7 and search 9 counts through add 12.
                        long siguiente = busquedasPorVisita[b.Sesion.Value].FirstOrDefault(n => n > b.Numero);
                        return agregados.Any(n => n > b.Numero && (siguiente == 0 || n < siguiente));
                    }),
                    Ultima = g.Max(e => e.Fecha),
                }).ToList();
        }
    }
}
