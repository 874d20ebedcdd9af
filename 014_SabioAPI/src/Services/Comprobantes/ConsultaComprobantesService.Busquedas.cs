/*
 * Answers the searches behind a document listing. It finds the lowest and highest factura id in a
 * date window, and totals a filtered view query. It collects configured codes from use-case text,
 * and builds the debit and credit rows of one document. Each method gets the context as a
 * parameter and keeps no state, so the calls can run in any order. The detail lookup walks a chain
 * of five linked tables with one batched query per level, then joins them in memory through
 * dictionaries.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesService : IConsultaComprobantesService {
    /// <summary>
    /// Finds the smallest and largest factura id whose date lies in the range and whose doc type
    /// starts with tipoDoc; idSucursal 0 lifts the branch filter. COALESCE turns an empty match
    /// into 0, so with no rows the result is (0, 0) rather than nulls.
    /// </summary>
    public async Task<(long?, long?)> BuscarPrimeroYUltimo(SabioDbContext.SabioDbContext db, DateTime desde,
        DateTime hasta, int idSucursal, string tipoDoc) {
        // FormattableStringFactory keeps {0} to {3} as SQL parameters, so no value is pasted into
        // the text. The dates are sent without their time part and cast to timestamp, so both
        // bounds sit at midnight. Appending '%' makes tipoDoc a prefix match, and any wildcard
        // inside tipoDoc still acts as one.
        var resultado = await db.Database.SqlQuery<PrimeroUltimoRow>(FormattableStringFactory.Create(
                "SELECT COALESCE(MIN(fac.id), 0) AS primero, COALESCE(MAX(fac.id), 0) AS ultimo FROM factura fac " +
                "INNER JOIN doc tip ON fac.idtip = tip.id " +
                "WHERE ((fac.idsuc = {0} AND {0} <> 0) OR {0} = 0) " +
                "  AND fac.fecha >= {1}::timestamp AND fac.fecha <= {2}::timestamp " +
                "  AND tip.tipo LIKE {3} || '%'",
                idSucursal,
                desde.Date.ToString("yyyy-MM-dd"),
                hasta.Date.ToString("yyyy-MM-dd"),
                tipoDoc))
            .FirstAsync();

        return (resultado.Primero, resultado.Ultimo);
    }

    /// <summary>
    /// Grouping on the constant 1 puts every row in one group, so all five aggregates come back
    /// from a single SQL query. Rows with Fecanu set still count in Cantidad but add 0 to every
    /// sum. A Signo of "+" adds Total and Saldo, and any other sign subtracts them.
    /// </summary>
    public async Task<(int, ConsultaComprobantesTotalesDTO)> BuscarTotalesDashboard(SabioDbContext.SabioDbContext db,
        IQueryable<V_Comprobantes_BaseModel> query) {
        var total = await
            query
                .GroupBy(_ => 1)
                .Select(g => new {
                    Cantidad = g.Count(),
                    Totcos = g.Sum(v => v.Fecanu == null ? v.Totcos ?? 0 : 0),
                    Totvta = g.Sum(v => v.Fecanu == null ? v.Totvta ?? 0 : 0),
                    Monto = g.Sum(v => v.Fecanu == null ? (v.Signo == "+" ? v.Total ?? 0 : -(v.Total ?? 0)) : 0),
                    Saldo = g.Sum(v => v.Fecanu == null ? (v.Signo == "+" ? v.Saldo ?? 0 : -(v.Saldo ?? 0)) : 0)
                })
                .FirstOrDefaultAsync();

        // An empty query yields no group at all, so FirstOrDefault returns null and the caller
        // gets zero with an empty DTO.
        if (total == null) {
            return (0, new ConsultaComprobantesTotalesDTO());
        }

        var totcos = total.Totcos;
        var totvta = total.Totvta;

        // Rentabilidad is the markup over cost: sales 150 and cost 100 give (1.5 - 1) * 100 = 50,
        // and Resultado gives 50. When cost is 0 the division is skipped and Rentabilidad is set
        // to 100.
        var dto = new ConsultaComprobantesTotalesDTO {
            MontoTotal = total.Monto,
            SaldoTotal = total.Saldo,
            Cantidad = total.Cantidad,
            Rentabilidad = totcos != 0 ? Math.Round((totvta / totcos - 1) * 100, 2) : 100,
            Resultado = Math.Round(totvta - totcos, 2)
        };

        return (total.Cantidad, dto);
    }

    /// <summary>
    /// Reads every Usecase row that has both Formul and Parame. It keeps only rows whose Formul
    /// names one of the two forms, in any case, and collects the value that follows "Compro1=" in
    /// Parame.
    /// </summary>
    public async Task<HashSet<string>> BuscarTs(SabioDbContext.SabioDbContext db) {
        var lista = await db.Usecase
            .AsNoTracking()
            .Where(u => u.Formul != null && u.Parame != null)
            .Select(u => new { u.Formul, u.Parame })
            .ToListAsync();

        // The set ignores case, so "fc" and "FC" from different rows are stored once.
        var resultado = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var u in lista) {
            var formul = u.Formul ?? string.Empty;
            if (formul.IndexOf("frmliquinoconsig", StringComparison.OrdinalIgnoreCase) < 0 &&
                formul.IndexOf("frmliquiconsig", StringComparison.OrdinalIgnoreCase) < 0) {
                continue;
            }

            var parame = u.Parame ?? string.Empty;
            var posicion = parame.IndexOf("Compro1=", StringComparison.OrdinalIgnoreCase);
            if (posicion < 0) {
                continue;
            }

            // 8 is the length of "Compro1=", and only its first occurrence is read. The value runs
            // to the next ';', ',', CR or LF, or to the end. For example, "A=1;Compro1= FC ;B=2"
            // gives "FC", and an empty value is skipped.
            var resto = parame[(posicion + 8)..];
            var fin = resto.IndexOfAny([';', ',', '\r', '\n']);
            var valor = (fin < 0 ? resto : resto[..fin]).Trim();
            if (valor.Length > 0) {
                resultado.Add(valor);
            }
        }

        return resultado;
    }

    /// <summary>
    /// "asientos" reads journal lines by asient directly. Otherwise a factura id is chosen first,
    /// and its lines are resolved through the five-table chain into debit and credit rows.
    /// </summary>
    public async Task<List<ComprobanteDetalleRenglonDTO>> BuscarDetalleComprobante(SabioDbContext.SabioDbContext db,
        int tipomovi, int asient, string tabla)
    {
        if (tabla == "asientos")
        {
            // Lines come in Id order. A DebeHaber of "+" fills Debe and "-" fills Haber; any other
            // value leaves both at 0. The account text comes from one batched Planctas query, and
            // an id missing from it gives a null CuentaAlfa.
            var lineasAs = await db.Detasientos
                .AsNoTracking()
                .Where(d => d.CodAsi == asient)
                .OrderBy(d => d.Id)
                .ToListAsync();
            var cuentaIdsAs = lineasAs.Select(d => d.Idcue).Distinct().ToList();
            var cuentasAs = await db.Planctas
                .AsNoTracking()
                .Where(c => cuentaIdsAs.Contains(c.Id))
                .Select(c => new { c.Id, c.Cuenta })
                .ToListAsync();
            var mapAs = cuentasAs.ToDictionary(c => c.Id, c => c.Cuenta);
            return lineasAs.Select(d => new ComprobanteDetalleRenglonDTO {
                NumeroLinea = d.Nrorenglon,
                CuentaAlfa = mapAs.GetValueOrDefault(d.Idcue),
                Debe = d.DebeHaber == "+" ? (d.Importe ?? 0) : 0,
                Haber = d.DebeHaber == "-" ? (d.Importe ?? 0) : 0,
                Descripcion = d.Observa ?? d.ObservaPla
            }).ToList();
        }

        int idFac;
        // A positive asient is used as the factura id for any tabla value. Only when it is 0 or
        // less is the newest factura of a doc with Tipo equal to tipomovi looked up, and only for
        // "factura" and "noconsig".
        if (asient > 0) {
            idFac = asient;
        } else if (tabla == "factura" || tabla == "noconsig") {
            var docIds = await db.Doc
                .AsNoTracking()
                .Where(d => d.Tipo == tipomovi)
                .Select(d => d.Id)
                .ToListAsync();
            var idTipMod = await db.Factura
                .AsNoTracking()
                .Where(f => docIds.Contains(f.Idtip))
                .OrderByDescending(f => f.Id)
                .Select(f => (int?)f.Id)
                .FirstOrDefaultAsync();
            idFac = idTipMod ?? 0;
        } else {
            idFac = 0;
        }

        if (idFac == 0) {
            return new List<ComprobanteDetalleRenglonDTO>();
        }

        // When the factura has a Detasi, its lines are picked by that shared Detasi rather than by
        // Idfc. A factura without one falls through to the Idfc lookup below.
        if (tabla == "factura" || tabla == "noconsig") {
            var factura = await db.Factura
                .AsNoTracking()
                .Where(f => f.Id == idFac)
                .Select(f => new { f.Detasi })
                .FirstOrDefaultAsync();

            var detasi = factura?.Detasi;
            if (detasi != null)
            {
                var lineas = await db.Detafc
                    .AsNoTracking()
                    .Where(d => d.Detasi == detasi)
                    .ToListAsync();
                var lineaIds = lineas.Select(d => d.Id).ToList();
                var detfcs = await db.Detfc
                    .AsNoTracking()
                    .Where(d => lineaIds.Contains(d.Idd))
                    .ToListAsync();
                var detminorIds = detfcs.Select(d => d.Detminor).Distinct().ToList();
                var detminores = await db.Detminor
                    .AsNoTracking()
                    .Where(d => detminorIds.Contains(d.Id))
                    .ToListAsync();
                var detmayorIds = detminores.Select(d => d.Detmayor).Distinct().ToList();
                var detmayores = await db.Detmayor
                    .AsNoTracking()
                    .Where(d => detmayorIds.Contains(d.Id))
                    .ToListAsync();
                var codasIds = detmayores.Select(d => d.Codas).Distinct().ToList();
                var codasList = await db.Codas
                    .AsNoTracking()
                    .Where(c => codasIds.Contains(c.Id))
                    .ToListAsync();
                var planIds = codasList.Select(c => c.Idpla).Distinct().ToList();
                var planillas = await db.Planillas
                    .AsNoTracking()
                    .Where(p => planIds.Contains(p.Id))
                    .ToListAsync();

                // ToDictionary throws if two rows share a key, for example two Detfc rows with the
                // same Idd. A failed TryGetValue leaves null, and the next step then looks up key
                // 0.
                var detfcPorLinea = detfcs.ToDictionary(d => d.Idd);
                var detminorPorId = detminores.ToDictionary(d => d.Id);
                var detmayorPorId = detmayores.ToDictionary(d => d.Id);
                var codasPorId = codasList.ToDictionary(c => c.Id);
                var planillaPorId = planillas.ToDictionary(p => p.Id);

                return lineas.Select(d => {
                    detfcPorLinea.TryGetValue(d.Id, out var df);
                    detminorPorId.TryGetValue(df?.Detminor ?? 0, out var dmi);
                    detmayorPorId.TryGetValue(dmi?.Detmayor ?? 0, out var dma);
                    codasPorId.TryGetValue(dma?.Codas ?? 0, out var cod);
                    planillaPorId.TryGetValue(cod?.Idpla ?? 0, out var pla);

                    // NumeroLinea carries the Detfc id, not a position, and is 0 when the line has
                    // no link. CuentaAlfa joins the five parts, and an absent Codas gives an empty
                    // string. NroNivel 3 puts Total in Debe; any other level or a broken chain
                    // puts it in Haber.
                    return new ComprobanteDetalleRenglonDTO {
                        NumeroLinea = df?.Id ?? 0,
                        CuentaAlfa = $"{cod?.Cp1}{cod?.Cp2}{cod?.Cp3}{cod?.Cp4}{cod?.Cp5}",
                        Debe = pla?.NroNivel == 3 ? d.Total ?? 0 : 0,
                        Haber = pla?.NroNivel == 3 ? 0 : d.Total ?? 0
                    };
                }).ToList();
            }
        }

        // Same chain as above, but the lines are selected by Idfc. It runs for facturas without a
        // Detasi and for any other tabla with a positive asient.
        var lineasFc = await db.Detafc
            .AsNoTracking()
            .Where(d => d.Idfc == idFac)
            .ToListAsync();
        var lineaFcIds = lineasFc.Select(d => d.Id).ToList();
        var detfcFc = await db.Detfc
            .AsNoTracking()
            .Where(d => lineaFcIds.Contains(d.Idd))
            .ToListAsync();
        var detminorFcIds = detfcFc.Select(d => d.Detminor).Distinct().ToList();
        var detminoresFc = await db.Detminor
            .AsNoTracking()
            .Where(d => detminorFcIds.Contains(d.Id))
            .ToListAsync();
        var detmayorFcIds = detminoresFc.Select(d => d.Detmayor).Distinct().ToList();
        var detmayoresFc = await db.Detmayor
            .AsNoTracking()
            .Where(d => detmayorFcIds.Contains(d.Id))
            .ToListAsync();
        var codasFcIds = detmayoresFc.Select(d => d.Codas).Distinct().ToList();
        var codasFc = await db.Codas
            .AsNoTracking()
            .Where(c => codasFcIds.Contains(c.Id))
            .ToListAsync();
        var planFcIds = codasFc.Select(c => c.Idpla).Distinct().ToList();
        var planillasFc = await db.Planillas
            .AsNoTracking()
            .Where(p => planFcIds.Contains(p.Id))
            .ToListAsync();

        var detfcFcPorLinea = detfcFc.ToDictionary(d => d.Idd);
        var detminorFcPorId = detminoresFc.ToDictionary(d => d.Id);
        var detmayorFcPorId = detmayoresFc.ToDictionary(d => d.Id);
        var codasFcPorId = codasFc.ToDictionary(c => c.Id);
        var planillaFcPorId = planillasFc.ToDictionary(p => p.Id);

        return lineasFc.Select(d => {
            detfcFcPorLinea.TryGetValue(d.Id, out var df);
            detminorFcPorId.TryGetValue(df?.Detminor ?? 0, out var dmi);
            detmayorFcPorId.TryGetValue(dmi?.Detmayor ?? 0, out var dma);
            codasFcPorId.TryGetValue(dma?.Codas ?? 0, out var cod);
            planillaFcPorId.TryGetValue(cod?.Idpla ?? 0, out var pla);

            return new ComprobanteDetalleRenglonDTO {
                NumeroLinea = df?.Id ?? 0,
                CuentaAlfa = $"{cod?.Cp1}{cod?.Cp2}{cod?.Cp3}{cod?.Cp4}{cod?.Cp5}",
                Debe = pla?.NroNivel == 3 ? d.Total ?? 0 : 0,
                Haber = pla?.NroNivel == 3 ? 0 : d.Total ?? 0
            };
        }).ToList();
    }

    /// <summary>
    /// Receives the primero and ultimo columns of the MIN/MAX query; COALESCE keeps them from being
    /// null.
    /// </summary>
    private sealed class PrimeroUltimoRow {
        public long Primero { get; set; }
        public long Ultimo { get; set; }
    }
}
