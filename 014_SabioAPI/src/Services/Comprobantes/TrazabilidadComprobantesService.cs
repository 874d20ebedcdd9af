/*
 * Builds the chain of linked vouchers around one entry, spread over two movement tables, for the
 * company resolved from the alias. It reads the requested node, walks back through its parents to
 * an origin, then explores breadth-first from that origin: forward links, then backward links,
 * then any other linked records, until nothing new appears. The phases share the result DTO and
 * one dictionary of seen nodes, and they are capped by the same total node count. Hop numbers set
 * during the walk are provisional: they are recomputed from the collected links before the nodes
 * are sorted and a diagnosis is produced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.Trazabilidad;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class TrazabilidadComprobantesService : ServiceErrorBase, ITrazabilidadComprobantesService
    {
        /// <summary>
        /// Bounds both the number of parent steps in ResolverOrigenAsync and the number of levels
        /// each direction of RecorrerAsync explores.
        /// </summary>
        private const int MaxSaltos = 4;

        /// <summary>
        /// Total node cap shared by every phase; Take limits each batch read to the room left, and
        /// Truncado is set once it is reached.
        /// </summary>
        private const int MaxNodos      = 60;
        private const int MaxRenglones  = 200;
        private const int MaxCandidatos = 25;

        /// <summary>
        /// Neighbour keys are grouped by these two table names so each group can be read with one
        /// batched query.
        /// </summary>
        private const string TablaContables   = "MOVCONTABLES";
        private const string TablaNoContables = "MOVNOCONTABLES";

        private readonly ISabioDbContextFactory    _dbFactory;
        private readonly IHttpContextAccessor       _contextAccessor;

        public TrazabilidadComprobantesService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _dbFactory      = sabioDbContextFactory;
            _contextAccessor = httpContextAccessor;
        }

        /// <inheritdoc />
        public async Task<TrazabilidadComprobanteDTO> ObtenerCadenaAsync(
            int asient, string? tabla = null, string? aliasEmpresa = null,
            CancellationToken cancellationToken = default)
        {
            // A null or empty alias returns an error DTO before any context is created.
            string alias = ResolverAlias(aliasEmpresa);
            if (string.IsNullOrEmpty(alias))
            {
                return new TrazabilidadComprobanteDTO { Error = "No se pudo identificar la empresa." };
            }

            try
            {
                // One context serves the whole request and is disposed when the method returns.
                using var db = _dbFactory.CreateDbContext(alias);

                TrazaNodoDTO? pedido = await LeerNodoAsync(db, asient, tabla).ConfigureAwait(false);
                if (pedido == null)
                {
                    return new TrazabilidadComprobanteDTO { Error = $"No se encontró el comprobante {asient}." };
                }

                // Returns the requested node itself when it has no readable parents.
                TrazaNodoDTO origen = await ResolverOrigenAsync(db, pedido, cancellationToken).ConfigureAwait(false);

                // Consultado keeps the requested node even when the chain is rooted at an earlier
                // origin.
                var resultado = new TrazabilidadComprobanteDTO { Consultado = pedido };
                // Seeded with the origin so that neither direction adds it again; the same
                // dictionary is passed to both walks and to CerrarComponenteAsync.
                var vistos = new Dictionary<string, TrazaNodoDTO>
                {
                    [Clave(origen.Asient, origen.Tabla)] = origen
                };
                resultado.Nodos.Add(origen);

                // Al llegar acá ya estamos en el origen: el recorrido hacia abajo y el hacia
                // arriba parten del mismo nodo y comparten los ya vistos.
                await RecorrerAsync(db, resultado, vistos, origen, haciaAdelante: true, cancellationToken).ConfigureAwait(false);
                // Runs after the forward walk, so nodes already found going forward keep their
                // positive Salto and are not added again as backward nodes.
                await RecorrerAsync(db, resultado, vistos, origen, haciaAdelante: false, cancellationToken).ConfigureAwait(false);

                // Registros enlazados al circuito que no quedaron en ninguna de las dos direcciones.
                await CerrarComponenteAsync(db, resultado, vistos, cancellationToken).ConfigureAwait(false);

                // Replaces every Salto set during the walks (positive, negative or 0) with a value
                // derived only from the collected links.
                RecalcularSaltosCadena(resultado);

                // Sorting must follow the recalculation, because it is keyed on the final Salto
                // values.
                resultado.Nodos = resultado.Nodos.OrderBy(n => n.Salto).ThenBy(n => n.Fecha).ToList();
                resultado.DondeSeCorto = Diagnosticar(resultado);
                return resultado;
            }
            catch (Exception ex)
            {
                // Any exception, including a cancellation, is logged and turned into a generic
                // error DTO, so callers never receive the exception.
                MyLogger.logger.Error(ex, "TrazabilidadComprobantesService.ObtenerCadenaAsync");
                return new TrazabilidadComprobanteDTO { Error = "Error al recorrer el circuito." };
            }
        }

        /// <summary>
        /// Level-by-level walk from raiz in one direction: level 1 nodes get Salto 1 going forward
        /// or -1 going back, level 2 gets ±2, and so on up to MaxSaltos levels.
        /// </summary>
        private async Task RecorrerAsync(
            SabioDbContext.SabioDbContext db,
            TrazabilidadComprobanteDTO resultado,
            Dictionary<string, TrazaNodoDTO> vistos,
            TrazaNodoDTO raiz,
            bool haciaAdelante,
            CancellationToken cancellationToken)
        {
            var nivel = new List<TrazaNodoDTO> { raiz };
            int salto = 1;

            while (salto <= MaxSaltos && nivel.Count > 0)
            {
                var siguiente = new List<TrazaNodoDTO>();
                // Vecinos pendientes de leer, con la tabla en la que vive su fila.
                var pendientes = new List<(int asient, string tabla)>();

                foreach (TrazaNodoDTO nodo in nivel)
                {
                    var vecinos = haciaAdelante
                        ? await VecinosAdelanteAsync(db, nodo, cancellationToken).ConfigureAwait(false)
                        : await VecinosAtrasAsync(db, nodo, cancellationToken).ConfigureAwait(false);
                    // Links of the contra kind in the same direction are appended to the ordinary
                    // neighbours for this node.
                    vecinos.AddRange(await VecinosContraAsync(db, nodo, haciaAdelante, cancellationToken).ConfigureAwait(false));

                    foreach ((TrazaVinculoDTO vinculo, int asient, string tabla) in vecinos)
                    {
                        // Every neighbour is queued, even one already seen; the filter below drops
                        // known keys, and the link is recorded whether or not its target becomes a
                        // node.
                        pendientes.Add((asient, tabla));
                        AgregarVinculo(resultado, vinculo);
                    }
                }

                // Agrupado por tabla para resolver cada lote de nuevos con una sola consulta.
                foreach (string tabla in new[] { TablaContables, TablaNoContables })
                {
                    // The room left is computed per table after the earlier table's nodes were
                    // added: with 55 nodes and 10 new contables, only 5 are read and the
                    // no-contables batch gets Take(0).
                    var nuevos = pendientes
                        .Where(x => x.tabla == tabla && !vistos.ContainsKey(Clave(x.asient, x.tabla)))
                        .Select(x => x.asient)
                        .Distinct()
                        .Take(Math.Max(0, MaxNodos - resultado.Nodos.Count))
                        .ToList();
                    if (nuevos.Count == 0) continue;

                    List<TrazaNodoDTO> candidatos = await LeerNodosAsync(db, nuevos, tabla, cancellationToken).ConfigureAwait(false);
                    foreach (TrazaNodoDTO candidato in candidatos)
                    {
                        string clave = Clave(candidato.Asient, candidato.Tabla);
                        // Skips any returned row whose key is already registered, so each key is
                        // added once.
                        if (vistos.ContainsKey(clave)) continue;

                        candidato.Salto = haciaAdelante ? salto : -salto;
                        vistos[clave] = candidato;
                        resultado.Nodos.Add(candidato);
                        siguiente.Add(candidato);
                    }
                }

                // Once the cap is hit the walk stops at once; later phases still query links but
                // read no new rows, because their Take is 0.
                if (resultado.Nodos.Count >= MaxNodos) { resultado.Truncado = true; return; }

                nivel = siguiente;
                salto++;
            }

            // The level limit ran out with nodes still at the last level, whose neighbours were
            // never queried, so the result is flagged as truncated.
            if (nivel.Count > 0) resultado.Truncado = true;
        }

        /// <summary>
        /// Recorre los enlaces que <see cref="VecinosTodosAsync"/> cubre y busca nodos que
        /// hayan quedado fuera. Corta cuando se agotó el cupo, cuando no quedan nodos por
        /// explorar o cuando el recorrido ya no trajo registros que no estuvieran. Se acota
        /// por <see cref="MaxNodos"/> para que un componente grande no dispare cientos de
        /// consultas.
        /// </summary>
        private async Task CerrarComponenteAsync(
            SabioDbContext.SabioDbContext db,
            TrazabilidadComprobanteDTO resultado,
            Dictionary<string, TrazaNodoDTO> vistos,
            CancellationToken cancellationToken)
        {
            // Keys whose neighbours have already been queried; this is separate from vistos, which
            // holds every node present in the result.
            var explorados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (resultado.Nodos.Count < MaxNodos)
            {
                // On the first pass the frontier is every node from both walks, so each gets an
                // all-direction lookup once; later passes cover only nodes added in the previous
                // pass.
                var frontera = resultado.Nodos
                    .Where(n => !explorados.Contains(Clave(n.Asient, n.Tabla)))
                    .ToList();
                if (frontera.Count == 0) break;

                var pendientes = new List<(int asient, string tabla)>();
                foreach (TrazaNodoDTO nodo in frontera)
                {
                    explorados.Add(Clave(nodo.Asient, nodo.Tabla));
                    var vecinos = await VecinosTodosAsync(db, nodo, cancellationToken).ConfigureAwait(false);
                    foreach ((TrazaVinculoDTO vinculo, int asient, string tabla) in vecinos)
                    {
                        pendientes.Add((asient, tabla));
                        AgregarVinculo(resultado, vinculo);
                    }
                }

                bool habiaNuevos = false;
                foreach (string tabla in new[] { TablaContables, TablaNoContables })
                {
                    var nuevos = pendientes
                        .Where(x => x.tabla == tabla && !vistos.ContainsKey(Clave(x.asient, x.tabla)))
                        .Select(x => x.asient)
                        .Distinct()
                        .Take(Math.Max(0, MaxNodos - resultado.Nodos.Count))
                        .ToList();
                    if (nuevos.Count == 0) continue;

                    List<TrazaNodoDTO> candidatos = await LeerNodosAsync(db, nuevos, tabla, cancellationToken).ConfigureAwait(false);
                    foreach (TrazaNodoDTO candidato in candidatos)
                    {
                        string clave = Clave(candidato.Asient, candidato.Tabla);
                        if (vistos.ContainsKey(clave)) continue;

                        // Sin lado: está enlazado, pero no se sabe en qué sentido.
                        candidato.Salto = 0;
                        vistos[clave] = candidato;
                        resultado.Nodos.Add(candidato);
                        habiaNuevos = true;
                    }
                }

                if (resultado.Nodos.Count >= MaxNodos) { resultado.Truncado = true; return; }
                // Stops when a pass found links but no new readable nodes, which ends the loop
                // even while frontier nodes remain under the cap.
                if (!habiaNuevos) break;
            }
        }

        /// <summary>
        /// Todos los vecinos de <paramref name="nodo"/>: hacia adelante, hacia atrás y los
        /// enlaces en contra en ambos sentidos.
        /// </summary>
        private async Task<List<(TrazaVinculoDTO vinculo, int asient, string tabla)>> VecinosTodosAsync(
            SabioDbContext.SabioDbContext db, TrazaNodoDTO nodo, CancellationToken cancellationToken)
        {
            // No de-duplication happens here; repeated targets are filtered by the callers and
            // repeated links by AgregarVinculo.
            var vecinos = await VecinosAdelanteAsync(db, nodo, cancellationToken).ConfigureAwait(false);
            vecinos.AddRange(await VecinosAtrasAsync(db, nodo, cancellationToken).ConfigureAwait(false));
            vecinos.AddRange(await VecinosContraAsync(db, nodo, haciaAdelante: true, cancellationToken).ConfigureAwait(false));
            vecinos.AddRange(await VecinosContraAsync(db, nodo, haciaAdelante: false, cancellationToken).ConfigureAwait(false));
            return vecinos;
        }

        /// <summary>
        /// Two links count as equal only when both endpoints (entry and table) and Tipo match; the
        /// check is a linear scan of the list already collected.
        /// </summary>
        private static void AgregarVinculo(TrazabilidadComprobanteDTO resultado, TrazaVinculoDTO vinculo)
        {
            if (resultado.Vinculos.Any(v =>
                    v.DesdeAsient == vinculo.DesdeAsient && v.DesdeTabla == vinculo.DesdeTabla
                    && v.HastaAsient == vinculo.HastaAsient && v.HastaTabla == vinculo.HastaTabla
                    && v.Tipo == vinculo.Tipo))
            {
                return;
            }

            resultado.Vinculos.Add(vinculo);
        }

        /// <summary>
        /// Sigue los vínculos hacia atrás, hasta <see cref="MaxSaltos"/> veces, mientras
        /// <paramref name="nodo"/> tenga padres. Si hay más de uno, se sigue por el más antiguo.
        /// </summary>
        private async Task<TrazaNodoDTO> ResolverOrigenAsync(SabioDbContext.SabioDbContext db, TrazaNodoDTO nodo, CancellationToken cancellationToken)
        {
            // Each step collects backward and backward-contra neighbours, reads the unvisited ones
            // and moves to the one with the earliest Fecha, stopping early when none remain.
            TrazaNodoDTO actual = nodo;
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Clave(actual.Asient, actual.Tabla) };

            for (int i = 0; i < MaxSaltos; i++)
            {
                var vecinos = await VecinosAtrasAsync(db, actual, cancellationToken).ConfigureAwait(false);
                vecinos.AddRange(await VecinosContraAsync(db, actual, haciaAdelante: false, cancellationToken).ConfigureAwait(false));

                // Entries with asient 0 or below are never treated as parents.
                var padres = vecinos
                    .Select(v => (asient: v.asient, tabla: v.tabla))
                    .Where(p => p.asient > 0 && !vistos.Contains(Clave(p.asient, p.tabla)))
                    .Distinct()
                    .ToList();
                if (padres.Count == 0) return actual;

                TrazaNodoDTO? elegido = null;
                foreach (string tabla in new[] { TablaContables, TablaNoContables })
                {
                    var asientos = padres.Where(p => string.Equals(p.tabla, tabla, StringComparison.OrdinalIgnoreCase)).Select(p => p.asient).Distinct().ToList();
                    if (asientos.Count == 0) continue;

                    foreach (TrazaNodoDTO candidato in await LeerNodosAsync(db, asientos, tabla, cancellationToken).ConfigureAwait(false))
                    {
                        // All parents read at this step are marked as visited, not only the chosen
                        // one, so later steps cannot move to one of its siblings.
                        if (!vistos.Add(Clave(candidato.Asient, candidato.Tabla))) continue;
                        // On equal dates the first row read is kept, and contables rows are read
                        // before no-contables rows.
                        if (elegido == null || candidato.Fecha < elegido.Fecha) elegido = candidato;
                    }
                }

                // Parents were listed but no rows came back for them, so the current node is kept
                // as the origin.
                if (elegido == null) return actual;
                actual = elegido;
            }

            return actual;
        }

        /// <summary>
        /// Reparte el <see cref="TrazaNodoDTO.Salto"/> de la cadena completa: los nodos a los
        /// que no llega ningún vínculo quedan en <c>0</c> y los demás se cuentan a partir de
        /// ellos, siguiendo los vínculos hacia adelante.
        /// </summary>
        private static void RecalcularSaltosCadena(TrazabilidadComprobanteDTO resultado)
        {
            if (resultado.Nodos.Count == 0) return;

            // Punto de inicio: el nodo al que no llega ningún vínculo.
            var conEntrada = new HashSet<string>(resultado.Vinculos.Select(v => Clave(v.HastaAsient, v.HastaTabla)), StringComparer.OrdinalIgnoreCase);
            var iniciales = resultado.Nodos
                .Where(n => !conEntrada.Contains(Clave(n.Asient, n.Tabla)))
                .OrderBy(n => n.Fecha)
                .ToList();
            // When every node has an incoming link, as in a cycle, the node with the earliest date
            // becomes the single start.
            if (iniciales.Count == 0) iniciales = new List<TrazaNodoDTO> { resultado.Nodos.OrderBy(n => n.Fecha).First() };

            // int.MaxValue marks a node that the walk below has not reached yet.
            foreach (TrazaNodoDTO nodo in resultado.Nodos) nodo.Salto = int.MaxValue;

            var cola   = new Queue<TrazaNodoDTO>();
            var encola = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrazaNodoDTO inicial in iniciales)
            {
                inicial.Salto = 0;
                if (encola.Add(Clave(inicial.Asient, inicial.Tabla))) cola.Enqueue(inicial);
            }

            while (cola.Count > 0)
            {
                TrazaNodoDTO nodo = cola.Dequeue();
                // Every link is scanned for each node taken from the queue; only links leaving
                // that node (same entry, table compared ignoring case) are followed.
                foreach (TrazaVinculoDTO vinculo in resultado.Vinculos)
                {
                    if (vinculo.DesdeAsient != nodo.Asient || !string.Equals(vinculo.DesdeTabla, nodo.Tabla, StringComparison.OrdinalIgnoreCase)) continue;

                    string destino = Clave(vinculo.HastaAsient, vinculo.HastaTabla);
                    // The first time a target is reached fixes its hop count, so each node gets
                    // its shortest distance from the nearest start node.
                    if (!encola.Add(destino)) continue;

                    TrazaNodoDTO? siguiente = resultado.Nodos.FirstOrDefault(n => n.Asient == vinculo.HastaAsient && string.Equals(n.Tabla, vinculo.HastaTabla, StringComparison.OrdinalIgnoreCase));
                    // A link whose target never entered Nodos, for example because the cap was
                    // reached, is skipped; its key stays marked in encola.
                    if (siguiente == null) continue;

                    siguiente.Salto = nodo.Salto + 1;
                    cola.Enqueue(siguiente);
                }
            }

            // Lo desconectado del punto de inicio no tiene eje; se deja en 0.
            foreach (TrazaNodoDTO nodo in resultado.Nodos.Where(n => n.Salto == int.MaxValue)) nodo.Salto = 0;
        }
    }
}
