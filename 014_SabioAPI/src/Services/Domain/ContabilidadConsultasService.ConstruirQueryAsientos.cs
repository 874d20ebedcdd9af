/*
 * Builds the untracked, filtered query behind the accounting-entry search over the V_Asientos view
 * and returns it uncomposed, so the caller decides paging and execution. A positive entry number
 * replaces the date, range, account, cost-centre, type, concept, branch and budget criteria. After
 * that branch, every query gets the same checks: budget entries are hidden when that feature is
 * off, hidden entries are hidden from non-root users, excluded branches are dropped, and entries
 * with a cancelled movement are removed.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Contabilidad;
using SabioAPI.Interfaces;
using SabioDbContext;
using Serilog;
using System.Data;

namespace SabioAPI.Services.Domain
{
public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
{
    // Filtro de cencos:
    //  - EXISTS sobre las líneas del asiento (cencos vive en el DETALLE, no
    //    en la cabecera; el V_Asientos no lo expone).
    //  - Comparación de enteros: se compara por valor numérico.
    private static IQueryable<V_AsientosModel> ConstruirQueryAsientos(
        SabioDbContext.SabioDbContext db,
        AsientosConsultaFiltrosDTO filtros,
        bool esRoot,
        bool contaPresuActivo)
    {
        IQueryable<V_AsientosModel> q = db.V_Asientos.AsNoTracking();

        // Lookup by number wins: with NroAsiento = 120 and FechaDesde also set, entry 120 is
        // returned whatever its date.
        if (filtros.NroAsiento > 0)
        {
            q = q.Where(v => v.Numero == filtros.NroAsiento);
        }
        else
        {
            if (filtros.FechaDesde.HasValue)
            {
                // Both date bounds are cut to midnight and compared inclusively.
                DateTime desde = filtros.FechaDesde.Value.Date;
                q = q.Where(v => v.Fecha >= desde);
            }
            if (filtros.FechaHasta.HasValue)
            {
                DateTime hasta = filtros.FechaHasta.Value.Date;
                q = q.Where(v => v.Fecha <= hasta);
            }
            if (filtros.AsientoDesde > 0)
            {
                q = q.Where(v => v.Numero >= filtros.AsientoDesde);
            }
            if (filtros.AsientoHasta > 0)
            {
                q = q.Where(v => v.Numero <= filtros.AsientoHasta);
            }
            if (!string.IsNullOrWhiteSpace(filtros.CuentaIncluida))
            {
                string cuenta = filtros.CuentaIncluida.Trim();
                // The account must match exactly, after trimming, on at least one detail line of
                // the entry.
                q = q.Where(v => db.Detasientos.Any(
                    d => d.Numero == v.Numero && d.Cuenta == cuenta));
            }
            if (filtros.CenCos > 0)
            {
                q = q.Where(v => db.Detasientos.Any(
                    d => d.Numero == v.Numero && (int)d.Cencos == filtros.CenCos));
            }
            if (filtros.TipoAsiento > 0)
            {
                q = q.Where(v => v.Numtipo == filtros.TipoAsiento);
            }
            if (!string.IsNullOrWhiteSpace(filtros.Concepto))
            {
                // Both sides are upper-cased so Contains matches regardless of case.
                string concepto = filtros.Concepto.Trim().ToUpper();
                q = filtros.BuscarEnDetalle
                    ? q.Where(v => v.Concep.ToUpper().Contains(concepto) ||
                                   (v.Observ != null && v.Observ.ToUpper().Contains(concepto)))
                    : q.Where(v => v.Concep.ToUpper().Contains(concepto));
            }
            if (filtros.Sucursal > 0)
            {
                q = q.Where(v => v.Numsuc == filtros.Sucursal);
            }
            if (contaPresuActivo)
            {
                // A null Presup counts as 0, so with the feature active the flag picks either
                // budget entries (1) or ordinary ones (0 or null).
                short marca = (short)(filtros.Presupuesto ? 1 : 0);
                q = q.Where(v => (v.Presup ?? (short)0) == marca);
            }
            else
            {
                q = q.Where(v => (v.Presup ?? (short)0) != 1);
            }
        }

        // The direct-number path skipped the budget branch above, so budget entries are excluded
        // here again.
        if (filtros.NroAsiento > 0 && !contaPresuActivo)
        {
            q = q.Where(v => (v.Presup ?? (short)0) != 1);
        }

        if (!esRoot)
        {
            // Only root users see entries whose Oculta is set to a non-zero value.
            q = q.Where(v => v.Oculta == null || v.Oculta == 0);
        }

        List<short> excluidas = filtros.ExcluirSucursales;
        if (excluidas != null && excluidas.Count > 0)
        {
            q = q.Where(v => !excluidas.Contains(v.Numsuc));
        }

        // An entry is dropped when any of its movements has a cancellation date.
        q = q.Where(v => !db.Movcontables.Any(
            m => m.Asient == v.Numero && m.Fecanu != null));

        return q;
    }
}
}
