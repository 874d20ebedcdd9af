/*
 * Collects the backward links of one traceability node, meaning the comprobantes that feed into
 * it, with queries that do no change tracking. For a non-accounting node it groups line rows by
 * the comprobante they point back to. For an accounting node it groups the non-accounting lines
 * billed in it, then the applications aimed at its asiento. Each link comes with the asiento and
 * table of its other end, so a caller can step to that neighbor next.
 */
namespace SabioAPI.Services.Comprobantes
{
    using Microsoft.EntityFrameworkCore;
    using SabioAPI.Interfaces;
    using QuataTia.DTOs.Comprobantes.Trazabilidad;

    public partial class TrazabilidadComprobantesService : ServiceErrorBase, ITrazabilidadComprobantesService
    {
        /// <summary>
        /// Every link built here has the node as its Hasta end and the neighbor as its Desde end;
        /// an empty list means no neighbor was found, not an error.
        /// </summary>
        private static async Task<List<(
            TrazaVinculoDTO vinculo,
            int asient,
            string tabla)>> VecinosAtrasAsync(SabioDbContext.SabioDbContext db,
            TrazaNodoDTO nodo,
            CancellationToken cancellationToken)
        {
            // The element names differ from the return type's, which is allowed because tuple
            // conversion goes by position.
            List<(TrazaVinculoDTO v, int otroAsient, string otraTabla)> vinculos = new List<(TrazaVinculoDTO v, int otroAsient, string otraTabla)>();

            // This branch decides which detail tables are queried, and a non-accounting node never
            // reaches the applications query below.
            if (EsNoContable(nodo.Tabla))
            {
                // 1) remitos: renglones de este no-contable que apuntan a renglones
                // de otro no-contable, agrupados por el comprobante de origen.
                var remitos = await db.Detmovnoconart
                    .AsNoTracking()
                    .Where(d => d.Numero == nodo.Asient
                             && d.Ctrcom != d.Numint
                             && d.Ctrcom > 0)
                    .Join(db.Detmovnoconart.AsNoTracking(),
                          d => d.Ctrcom,
                          o => o.Numint,
                          (d, o) => new { d, o })
                    .GroupBy(h => h.o.Numero, h => h.o)
                    .Select(g => new { Origen = g.Key, Renglones = g.Count() })
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
                // The filter drops lines whose Ctrcom points to the line itself or is zero or
                // negative. Example: two lines of asiento 500 whose Ctrcom values match the Numint
                // of lines in comprobante 320 group into Origen 320 with Renglones 2, giving one
                // link from 320 to 500.
                foreach (var rem in remitos)
                {
                    vinculos.Add((new TrazaVinculoDTO
                    {
                        DesdeAsient = rem.Origen,
                        DesdeTabla = TablaNoContables,
                        HastaAsient = nodo.Asient,
                        HastaTabla = nodo.Tabla,
                        Tipo = "remitado",
                        Renglones = rem.Renglones
                    }, rem.Origen, TablaNoContables));
                }

                // Returning here means a non-accounting node reports only remito links.
                return vinculos;
            }
            else
            {
                // 1) comprobantes no contables facturados en este comprobante
                var consumidosContables = await db.Detconxnoconxart
                    .AsNoTracking()
                    .Where(c => c.Asient == nodo.Asient)
                    .Join(db.Detmovnoconart.AsNoTracking(),
                          c => c.Numint,
                          d => d.Numint,
                          (c, d) => new { c, d })
                    .GroupBy(h => h.d.Numero, h => h.d)
                    .Select(g => new { Origen = g.Key, Renglones = g.Count() })
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Renglones counts joined rows per origin Numero, so a Numint matched by several
                // Detconxnoconxart rows of this asiento is counted once for each match.
                foreach (var cc in consumidosContables)
                {
                    vinculos.Add((new TrazaVinculoDTO
                    {
                        DesdeAsient = cc.Origen,
                        DesdeTabla = TablaNoContables,
                        HastaAsient = nodo.Asient,
                        HastaTabla = nodo.Tabla,
                        Tipo = "facturado",
                        Renglones = cc.Renglones
                    }, cc.Origen, TablaNoContables));
                }
            }

            // 2) caplicaciones: pagos/cobros que apuntan a este comprobante/asiento
            var aplicaciones = await db.Detaplicaciones
                .AsNoTracking()
                .Where(a => a.Origen == nodo.Asient)
                .GroupBy(a => a.Destin)
                .Select(g => new { Comprobante = g.Key, Monto = g.Sum(x => x.Monto) })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // Monto sums every application from this asiento to one Destin, so partial
            // applications merge into one link; for example, 100 and 50 applied to comprobante 900
            // give a single link with Monto 150.
            foreach (var a in aplicaciones)
            {
                vinculos.Add((new TrazaVinculoDTO
                {
                    DesdeAsient = a.Comprobante,
                    DesdeTabla = TablaContables,
                    HastaAsient = nodo.Asient,
                    HastaTabla = nodo.Tabla,
                    Tipo = "cobrado",
                    Monto = a.Monto
                }, a.Comprobante, TablaContables));
            }

            // For an accounting node the list holds the facturado links first, then the cobrado
            // ones.
            return vinculos;
        }
    }
}
