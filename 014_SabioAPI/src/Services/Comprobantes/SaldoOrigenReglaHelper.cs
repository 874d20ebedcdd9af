using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Cálculo del saldo origen de los renglones de comprobantes.
/// </summary>
public static class SaldoOrigenReglaHelper
{
    private const int Tanda = 500;

    /// <summary>Indicador DESCPR del comprobante (false si no existe o es nulo).</summary>
    private static async Task<bool> DescprAsync(SabioDbContext.SabioDbContext db, string codigo)
    {
        var cod = (codigo ?? string.Empty).Trim();
        bool? l = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Codigo == cod).Select(c => c.Descpr).FirstOrDefaultAsync();
        return l.GetValueOrDefault();
    }

    public sealed record SaldoRenglonNoContable(
        int Cabecera, int Renglon, short? Orden, string CodArt, string Descripcion,
        decimal Cantidad, decimal Saldo);

    /// <summary>
    /// Saldo de cada renglón contable (detmovcontables) de los asientos: cantidad del renglón
    /// menos lo consumido por renglones contables de otros asientos (ctrasi/ctrreg) con el mismo
    /// DESCPR del comprobante destino, y menos lo consumido por renglones no contables
    /// (detconxnoconxart con oricon = 0 unido a detmovnoconart con el mismo DESCPR).
    /// Se procesa en tandas.
    /// </summary>
    public static async Task<Dictionary<(int Asient, short Reglon), decimal>> SaldosContablesAsync(
        SabioDbContext.SabioDbContext db, string codigoDestino, IReadOnlyCollection<int> asientos)
    {
        // The flag is turned into 1 or 0 so it can be compared with the short DESCPR columns. A
        // missing voucher code counts as 0.
        short descpr = (short)(await DescprAsync(db, codigoDestino) ? 1 : 0);

        var resultado = new Dictionary<(int, short), decimal>();
        // Non-positive and repeated entries are dropped, so each voucher is queried once. Batches
        // of 500 keep the Contains list bounded.
        foreach (var tanda in asientos.Where(a => a > 0).Distinct().Chunk(Tanda))
        {
            var ids = tanda.ToList();

            var cants = await db.Detmovcontables.AsNoTracking()
                .Where(d => ids.Contains(d.Asient))
                .Select(d => new { d.Asient, d.Reglon, d.Cantid })
                .ToListAsync();

            // Lines that point back at their own voucher are not counted as consumption.
            var porMov = await db.Detmovcontables.AsNoTracking()
                .Where(d => ids.Contains(d.Ctrasi) && d.Ctrasi != d.Asient
                    && d.Descpr == descpr)
                .GroupBy(d => new { d.Ctrasi, d.Ctrreg })
                .Select(g => new { g.Key.Ctrasi, g.Key.Ctrreg, Cant = g.Sum(x => x.Cantid) })
                .ToListAsync();

            var porCon = await (
                from cxn in db.Detconxnoconxart.AsNoTracking()
                join dn in db.Detmovnoconart.AsNoTracking()
                    on cxn.Numint equals dn.Numint
                where ids.Contains(cxn.Asient)
                   && cxn.Oricon == 0
                   && dn.Descpr == descpr
                group dn by new { cxn.Asient, cxn.Reglon } into g
                select new { g.Key.Asient, g.Key.Reglon, Cant = g.Sum(x => x.Cantid ?? 0) }
            ).ToListAsync();

            // Both queries group by the lookup key, so ToDictionary never meets a duplicate key.
            var kvMov = porMov.ToDictionary(x => (x.Ctrasi, x.Ctrreg), x => x.Cant);
            var kvCon = porCon.ToDictionary(x => (x.Asient, x.Reglon), x => x.Cant);

            foreach (var m in cants)
            {
                // Missing consumption defaults to zero, so an untouched line keeps its full
                // quantity: 10 units less 3 consumed by accounting lines and 2 by non-accounting
                // lines leaves a balance of 5.
                resultado[(m.Asient, m.Reglon)] = m.Cantid
                    - kvMov.GetValueOrDefault((m.Asient, m.Reglon))
                    - kvCon.GetValueOrDefault((m.Asient, m.Reglon));
            }
        }
        return resultado;
    }

    /// <summary>
    /// Saldo de cada renglón no contable (detmovnoconart, por NUMINT): cantidad del renglón menos
    /// lo consumido por otros renglones no contables que lo apuntan por CTRCOM, y menos lo
    /// consumido por renglones contables (detconxnoconxart con oricon = 1), en ambos casos con el
    /// mismo DESCPR del comprobante destino. Se procesa en tandas.
    /// </summary>
    public static async Task<Dictionary<int, decimal>> SaldosNoContablesAsync(
        SabioDbContext.SabioDbContext db, IReadOnlyCollection<int> numints, string? codigoDestino)
    {
        short descpr = (short)(await DescprAsync(db, codigoDestino) ? 1 : 0);

        var resultado = new Dictionary<int, decimal>();
        foreach (var tanda in numints.Where(n => n > 0).Distinct().Chunk(Tanda))
        {
            var ids = tanda.ToList();

            var cants = await db.Detmovnoconart.AsNoTracking()
                .Where(d => ids.Contains(d.Numint))
                .Select(d => new { d.Numint, d.Cantid })
                .ToListAsync();

            var porNoc = await db.Detmovnoconart.AsNoTracking()
                .Where(d => ids.Contains(d.Ctrcom) && d.Ctrcom != d.Numint && d.Descpr == descpr)
                .GroupBy(d => d.Ctrcom)
                .Select(g => new { g.Key, Cant = g.Sum(x => x.Cantid ?? 0) })
                .ToListAsync();

            var porCon = await (
                from cxn in db.Detconxnoconxart.AsNoTracking()
                join d in db.Detmovcontables.AsNoTracking()
                    on new { cxn.Asient, cxn.Reglon } equals new { d.Asient, d.Reglon }
                where ids.Contains(cxn.Numint)
                   && cxn.Oricon == 1
                   && d.Descpr == descpr
                group d by cxn.Numint into g
                select new { g.Key, Cant = g.Sum(x => x.Cantid) }
            ).ToListAsync();

            var kvNoc = porNoc.ToDictionary(x => x.Key, x => x.Cant);
            var kvCon = porCon.ToDictionary(x => x.Key, x => x.Cant);

            foreach (var m in cants)
                resultado[m.Numint] = (m.Cantid ?? 0)
                    - kvNoc.GetValueOrDefault(m.Numint)
                    - kvCon.GetValueOrDefault(m.Numint);
        }
        return resultado;
    }

    /// <summary>
    /// Saldo de cada renglón no contable (detmovnoconart, sin los hijos) de los comprobantes:
    /// cantidad del renglón menos lo que entregaron los renglones de otros comprobantes no
    /// contables sin anular que salieron de él (su CTRCOM lo apunta). Se procesa en tandas.
    /// </summary>
    public static async Task<List<SaldoRenglonNoContable>> SaldosPorComprobanteAsync(
        SabioDbContext.SabioDbContext db, IReadOnlyCollection<int> numints)
    {
        var resultado = new List<SaldoRenglonNoContable>();
        foreach (var tanda in numints.Where(n => n > 0).Distinct().Chunk(Tanda))
        {
            var ids = tanda.ToList();

            var renglones = await db.Detmovnoconart.AsNoTracking()
                .Where(d => ids.Contains(d.Numero) && d.Eshijo != true)
                .Select(d => new { d.Numero, d.Numint, d.Orden, d.Codart, d.Descri, d.Cantid })
                .ToListAsync();
            var lineas = renglones.Select(r => r.Numint).ToList();

            var entregado = await (
                from d in db.Detmovnoconart.AsNoTracking()
                join m in db.Movnocontables.AsNoTracking() on d.Numero equals m.Numint
                where lineas.Contains(d.Ctrcom) && d.Ctrcom != d.Numint && m.Fecanu == null
                group d by d.Ctrcom into g
                select new { Ctrcom = g.Key, Cant = g.Sum(x => x.Cantid ?? 0) }
            ).ToDictionaryAsync(x => x.Ctrcom, x => x.Cant);

            resultado.AddRange(renglones.Select(r => new SaldoRenglonNoContable(
                r.Numero, r.Numint, r.Orden, (r.Codart ?? string.Empty).Trim(), (r.Descri ?? string.Empty).Trim(),
                r.Cantid ?? 0, (r.Cantid ?? 0) - entregado.GetValueOrDefault(r.Numint))));
        }
        return resultado;
    }
}
