/*
 * Reads the line items of one voucher for a company alias and returns them in a DTO; failures are
 * reported through its Error field instead of being thrown. The voucher header is read first, and
 * its table picks the path. Accounting vouchers return their lines directly. Non-accounting
 * vouchers also collect, for each line, the non-accounting lines that point back to it through
 * Ctrcom and the accounting vouchers linked to it through Detconxnoconxart. Both paths keep at
 * most MaxRenglones lines and read one extra row to decide Truncado, and every query is a
 * no-tracking read.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia;
using QuataTia.DTOs.Comprobantes.Trazabilidad;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    // =======================================================================
    // Trazabilidad embebida – Servicio de consultas
    // Acceso de solo lectura a las tablas de comprobantes del ERP.
    // Reutiliza la fábrica de DbContext por alias y el helper de
    // error (ServiceErrorBase) del proyecto. Solo lectura: nunca actualiza
    // ni inserta nada en estas tablas.
    // =======================================================================
    public partial class TrazabilidadComprobantesService : ServiceErrorBase, ITrazabilidadComprobantesService
    {
        public async Task<TrazabilidadRenglonesDTO?> ObtenerRenglonesAsync(int asient, string? tabla = null, string? aliasEmpresa = null, CancellationToken cancellationToken = default)
        {
            // An empty or null resolved alias returns the error DTO before any DbContext is
            // created, so no database work happens for an unknown company.
            string? alias = ResolverAlias(aliasEmpresa);
            if (string.IsNullOrEmpty(alias))
                return new TrazabilidadRenglonesDTO { Error = "No se pudo identificar la empresa." };

            // Every exception inside this block is logged and turned into a generic error DTO,
            // including a cancellation raised by ToListAsync, so callers never see a thrown
            // exception from this method.
            try
            {
                // The context is disposed when the method returns, after all queries below have
                // finished with it.
                using var db = _dbFactory.CreateDbContext(alias);
                TrazaNodoDTO? consultado = await LeerNodoAsync(db, asient, tabla).ConfigureAwait(false);
                if (consultado == null)
                    return new TrazabilidadRenglonesDTO { Error = $"No se encontró el comprobante {asient}." };

                var respuesta = new TrazabilidadRenglonesDTO { Consultado = consultado };

                // Comprobantes contables: detalle directo de sus renglones.
                if (!EsNoContable(consultado.Tabla))
                {
                    // Reading MaxRenglones + 1 rows detects overflow without a separate count: if
                    // the limit were 100 and 101 rows came back, Truncado becomes true and only
                    // the first 100 by Reglon are returned.
                    var renglones = await db.Detmovcontables
                        .AsNoTracking()
                        .Where(d => d.Asient == asient)
                        .OrderBy(d => d.Reglon)
                        .Take(MaxRenglones + 1)
                        .Select(d => new
                        {
                            d.Reglon,
                            d.Codart,
                            d.Descri,
                            d.Cantid,
                            d.Preuni
                        })
                        .ToListAsync(cancellationToken).ConfigureAwait(false);

                    respuesta.EsContable = true;
                    respuesta.Truncado = renglones.Count > MaxRenglones;
                    // Accounting lines carry only Reglon as an identifier, so it fills both Id and
                    // Orden; text fields are trimmed and null becomes an empty string.
                    respuesta.Renglones.AddRange(renglones
                        .Take(MaxRenglones)
                        .Select(d => new TrazaRenglonDTO
                        {
                            Id = d.Reglon,
                            Orden = d.Reglon,
                            Codart = d.Codart?.Trim() ?? string.Empty,
                            Descri = d.Descri?.Trim() ?? string.Empty,
                            Cantidad = d.Cantid,
                            Precio = d.Preuni
                        }));
                    // This early return leaves Destinos empty on every line and SinContinuar at
                    // its default for accounting vouchers.
                    return respuesta;
                }

                // Comprobantes no contables: detalle de renglones + su trazabilidad
                // hacia otros comprobantes.
                var renglonesNc = await db.Detmovnoconart
                    .AsNoTracking()
                    .Where(d => d.Numero == asient)
                    .OrderBy(d => d.Orden)
                    .Take(MaxRenglones + 1)
                    .Select(d => new
                    {
                        d.Numint,
                        d.Orden,
                        d.Codart,
                        d.Descri,
                        d.Cantid,
                        d.Preuni
                    })
                    .ToListAsync(cancellationToken).ConfigureAwait(false);

                respuesta.Truncado = renglonesNc.Count > MaxRenglones;
                // These internal numbers feed the two link queries below, which filter with
                // Contains; the remitidos query also drops rows whose Ctrcom equals their own
                // Numint, so a line pointing at itself is not reported as its own destination.
                List<int> idsNc = renglonesNc.Take(MaxRenglones).Select(r => r.Numint).ToList();

                // Renglones no contables que tomaron cantidades de estos renglones
                // (su Ctrcom apunta a uno de ellos).
                var remitidos = await db.Detmovnoconart
                    .AsNoTracking()
                    .Where(d => idsNc.Contains(d.Ctrcom) && d.Ctrcom != d.Numint)
                    .Join(db.Movnocontables.AsNoTracking(),
                          d => d.Numero,
                          m => m.Numint,
                          (d, m) => new
                          {
                              Origen = d.Ctrcom,
                              Asient = m.Numint,
                              m.Compro,
                              m.Nrocom,
                              m.Fecha,
                              Cantidad = d.Cantid
                          })
                    .ToListAsync(cancellationToken).ConfigureAwait(false);

                // Comprobantes contables conectados a estos renglones.
                var facturados = await db.Detconxnoconxart
                    .AsNoTracking()
                    .Where(c => idsNc.Contains(c.Numint))
                    .Join(db.Movcontables.AsNoTracking(),
                          c => c.Asient,
                          m => m.Asient,
                          (c, m) => new
                          {
                              Origen = c.Numint,
                              m.Asient,
                              m.Compro,
                              m.Nrocom,
                              m.Fecha
                          })
                    .ToListAsync(cancellationToken).ConfigureAwait(false);

                // Iterates the same first MaxRenglones rows whose ids were used above, so every
                // collected link belongs to a returned line; null Orden and Cantid become 0.
                foreach (var r in renglonesNc.Take(MaxRenglones))
                {
                    var dto = new TrazaRenglonDTO
                    {
                        Id = r.Numint,
                        Orden = r.Orden.GetValueOrDefault(),
                        Codart = r.Codart?.Trim() ?? string.Empty,
                        Descri = r.Descri?.Trim() ?? string.Empty,
                        Cantidad = r.Cantid.GetValueOrDefault(),
                        Precio = r.Preuni
                    };

                    // Links are matched in memory per line, and one line can gain several
                    // destinations; a null date from the non-accounting header becomes
                    // DateTime.MinValue.
                    foreach (var n in remitidos.Where(x => x.Origen == r.Numint))
                        dto.Destinos.Add(new TrazaRenglonDestinoDTO
                        {
                            Asient = n.Asient,
                            Tabla = TablaNoContables,
                            Compro = n.Compro?.Trim() ?? string.Empty,
                            Nrocom = n.Nrocom?.Trim() ?? string.Empty,
                            Fecha = n.Fecha ?? DateTime.MinValue,
                            Cantidad = n.Cantidad,
                            Tipo = "remitado"
                        });
                    // Accounting links carry no quantity from Detconxnoconxart, so Cantidad stays
                    // at its default for "facturado" destinations.
                    foreach (var c in facturados.Where(x => x.Origen == r.Numint))
                        dto.Destinos.Add(new TrazaRenglonDestinoDTO
                        {
                            Asient = c.Asient,
                            Tabla = TablaContables,
                            Compro = c.Compro?.Trim() ?? string.Empty,
                            Nrocom = c.Nrocom?.Trim() ?? string.Empty,
                            Fecha = c.Fecha,
                            Tipo = "facturado"
                        });

                    // Lines are added in Orden order because the source query was sorted before
                    // truncation.
                    respuesta.Renglones.Add(dto);
                }

                // The total counts returned lines whose own SinContinuar flag is true, after all
                // destinations have been attached.
                respuesta.SinContinuar = respuesta.Renglones.Count(r => r.SinContinuar);
                return respuesta;
            }
            catch (Exception ex)
            {
                // The full exception is logged under the method name, since the caller only
                // receives the generic message below.
                MyLogger.logger.Error(ex, "TrazabilidadComprobantesService.ObtenerRenglonesAsync");
                return new TrazabilidadRenglonesDTO { Error = "Error al leer el detalle por renglón." };
            }
        }
    }
}
