/*
 * Collects, for the document identified by numint, the documents its lines are applied to or
 * applied from, as a list of application DTOs. The document's own lines are loaded first. Their
 * ids and quantities drive three lookups: accounting entries linked through Detconxnoconxart,
 * non-accounting lines whose Ctrcom points at these lines, and lines of this document whose Ctrcom
 * points at other lines. Each lookup is grouped per counterpart and passed as (Key, Total, Aplica,
 * Origen) tuples to helpers that append to the shared lineas list, which DeduplicarAplicaciones
 * filters before it is returned.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;


namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
    {
        public async Task<List<ComprobanteAplicacionLineaDTO>> ObtenerAplicacionesRenglonA(SabioDbContext.SabioDbContext db, int numint)
        {
            var lineas = new List<ComprobanteAplicacionLineaDTO>();

            // Numero selects the document, Numint is each line's own id, and Ctrcom holds the id
            // of the line it applies against, as the join below matches Ctrcom to Numint.
            var rows = await db.Detmovnoconart.AsNoTracking()
                .Where(d => d.Numero == numint)
                .Select(d => new { d.Numint, d.Cantid, d.Ctrcom })
                .ToListAsync();

            var renglonIds = rows.Select(r => r.Numint).ToList();
            // A null quantity counts as 0, so later lookups by line id add 0 rather than failing
            // on null.
            var cantPorRenglon = rows.ToDictionary(r => r.Numint, r => r.Cantid ?? 0m);

            // With no lines, both lookups keyed by line id are skipped, since an empty id list
            // could match nothing.
            if (renglonIds.Count > 0)
            {
                var hijosContables = await db.Detconxnoconxart.AsNoTracking()
                    .Where(c => renglonIds.Contains(c.Numint))
                    .Select(c => new { c.Asient, c.Reglon, c.Numint })
                    .ToListAsync();

                var facsEncontradas = hijosContables.Count > 0;

                if (facsEncontradas)
                {
                    var asientosFac = hijosContables.Select(l => l.Asient).Distinct().ToList();
                    var detsCon = await db.Detmovcontables.AsNoTracking()
                        .Where(d => asientosFac.Contains(d.Asient))
                        .Select(d => new { d.Asient, d.Reglon, d.Cantid })
                        .ToListAsync();

                    var join = hijosContables.Select(hijo =>
                    {
                        // An entry line missing from Detmovcontables still keeps its link,
                        // contributing quantity 0.
                        var fac = detsCon.FirstOrDefault(d => d.Asient == hijo.Asient && d.Reglon == hijo.Reglon);
                        return new
                        {
                            Asient = hijo.Asient,
                            Destino = hijo.Numint,
                            Reglon = hijo.Reglon,
                            Origen = fac?.Cantid ?? 0m
                        };
                    }).ToList();

                    // Each entry's total sums the quantity of each distinct linked entry line once,
                    // so several lines sharing one entry line are not counted twice. Applied is the
                    // sum of this document's quantities, e.g. lines of 3 and 2 against an entry of
                    // 5 give total 5, applied 5.
                    await AgregarCabecerasContablesAsync(db, lineas, join.GroupBy(x => x.Asient).Select(g => (
                        Key: g.Key,
                        Total: g.GroupBy(x => x.Reglon).Sum(r => r.First().Origen),
                        Aplica: g.Sum(x => cantPorRenglon.GetValueOrDefault(x.Destino)),
                        Origen: -1
                        )));
                }

                // Lines of other documents whose Ctrcom references one of this document's lines,
                // with lines that reference themselves dropped. Grouped by that other document,
                // Total adds the referenced quantity once per referencing line, e.g. lines of 2
                // and 3 pointing at one line of 5 give total 10, applied 5.
                var join2 = await db.Detmovnoconart.AsNoTracking()
                    .Where(d => renglonIds.Contains(d.Ctrcom) && d.Ctrcom != d.Numint)
                    .Select(d => new
                    {
                        Destino = d.Numero,
                        OrigenRenglon = d.Ctrcom,
                        Aplica = d.Cantid ?? 0m
                    }).ToListAsync();
                await AgregarCabecerasNoContablesAsync(db, lineas, join2.GroupBy(x => x.Destino).Select(g => (
                    Key: g.Key,
                    Total: g.Sum(x => cantPorRenglon.GetValueOrDefault(x.OrigenRenglon)),
                    Aplica: g.Sum(x => x.Aplica),
                    Origen: -1
                    )));
            }

            // This is the reverse direction: lines of this document that point at another line,
            // where Ctrcom > 0 excludes zero references. Grouped by the referenced line's
            // document, e.g. lines of 4 and 1 against lines of 10 and 6 give total 16, applied 5.
            var join3 = await db.Detmovnoconart.AsNoTracking()
                .Where(d => d.Numero == numint && d.Ctrcom > 0 && d.Numint != d.Ctrcom)
                .Join(db.Detmovnoconart.AsNoTracking(),
                      d => d.Ctrcom,
                      o => o.Numint,
                      (d, o) => new
                      {
                          Origen = o.Numero,
                          Total = o.Cantid ?? 0m,
                          Aplica = d.Cantid ?? 0m
                      }).ToListAsync();
            await AgregarCabecerasNoContablesAsync(db, lineas, join3.GroupBy(x => x.Origen).Select(g => (
                Key: g.Key,
                Total: g.Sum(x => x.Total),
                Aplica: g.Sum(x => x.Aplica),
                Origen: -1
                )));
            
            // This runs after all three lookups and is keyed by the document number rather than by
            // line ids.
            await AgregarVinculoContraAsync(db, lineas, numint);

            return DeduplicarAplicaciones(lineas);
        }
    }
}
