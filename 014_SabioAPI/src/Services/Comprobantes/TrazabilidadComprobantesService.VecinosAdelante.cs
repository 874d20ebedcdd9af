/*
 * Finds the documents a traceability node leads forward to, and returns each link together with
 * the target number and table. For a non-accounting node, it first loads the node's line ids. It
 * then groups the other lines that reference those ids by their document, and groups
 * cross-reference rows by accounting entry. For an accounting node, it groups the application rows
 * that point at the node and sums their amounts per origin. All reads are no-tracking queries, and
 * the results keep query order.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.Trazabilidad;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class TrazabilidadComprobantesService : ServiceErrorBase, ITrazabilidadComprobantesService
    {
        /// <summary>
        /// Each tuple's Recibo and Tabla repeat the link's HastaAsient and HastaTabla, so callers
        /// get the target without reading the DTO.
        /// </summary>
        private async Task<List<(TrazaVinculoDTO Vinculo, int Recibo, string Tabla)>> VecinosAdelanteAsync(
            SabioDbContext.SabioDbContext db, TrazaNodoDTO nodo, CancellationToken cancellationToken)
        {
            var destinos = new List<(TrazaVinculoDTO Vinculo, int Recibo, string Tabla)>();

            if (EsNoContable(nodo.Tabla))
            {
                List<int> renglones = await db.Detmovnoconart
                    .AsNoTracking()
                    .Where(d => d.Numero == nodo.Asient)
                    .Select(d => d.Numint)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);

                // With no lines, neither follow-up query could match anything, so an empty list is
                // returned without further database calls.
                if (renglones.Count == 0)
                {
                    return destinos;
                }

                // No contable → otro no contable.
                var porRecibo = await db.Detmovnoconart
                    .AsNoTracking()
                    .Where(d => renglones.Contains(d.Ctrcom) && d.Ctrcom != d.Numint)
                    .GroupBy(d => d.Numero)
                    .Select(g => new { Destino = g.Key, Renglones = g.Count() })
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);

                // Lines whose Ctrcom equals their own Numint were filtered out, so a line that
                // points at itself never creates a link. A link is partial when fewer lines match
                // than the source has: 3 matching lines against a 4-line source gives Renglones 3,
                // Parcial true.
                foreach (var g in porRecibo)
                {
                    destinos.Add((new TrazaVinculoDTO
                    {
                        DesdeAsient = nodo.Asient,
                        DesdeTabla = nodo.Tabla,
                        HastaAsient = g.Destino,
                        HastaTabla = TablaNoContables,
                        Tipo = "remitado",
                        Renglones = g.Renglones,
                        Parcial = g.Renglones < renglones.Count
                    }, g.Destino, TablaNoContables));
                }

                // No contable → contable (lo que se emitió a partir del remito).
                var emitidos = await db.Detconxnoconxart
                    .AsNoTracking()
                    .Where(c => renglones.Contains(c.Numint))
                    .GroupBy(c => c.Asient)
                    .Select(g => new { Destino = g.Key, Renglones = g.Count() })
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);

                // The same partial rule applies, counted per accounting entry.
                foreach (var e in emitidos)
                {
                    destinos.Add((new TrazaVinculoDTO()
                    {
                        DesdeAsient = nodo.Asient,
                        DesdeTabla = nodo.Tabla,
                        HastaAsient = e.Destino,
                        HastaTabla = TablaContables,
                        Tipo = "facturado",
                        Renglones = e.Renglones,
                        Parcial = e.Renglones < renglones.Count
                    }, e.Destino, TablaContables));
                }

                return destinos;
            }

            // Contable → contable (recibo que lo cobró).
            var cobros = await db.Detaplicaciones
                .AsNoTracking()
                .Where(a => a.Destin == nodo.Asient)
                .GroupBy(a => a.Origen)
                .Select(g => new { Recibo = g.Key, Monto = g.Sum(x => x.Monto) })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Accounting links carry only the summed Monto per receipt and leave Renglones and
            // Parcial unset.
            foreach (var c in cobros)
            {
                destinos.Add((new TrazaVinculoDTO
                {
                    DesdeAsient = nodo.Asient,
                    DesdeTabla = nodo.Tabla,
                    HastaAsient = c.Recibo,
                    HastaTabla = TablaContables,
                    Tipo = "cobrado",
                    Monto = c.Monto
                }, c.Recibo, TablaContables));
            }

            // An accounting node with no application rows yields an empty list.
            return destinos;
        }
    }
}
