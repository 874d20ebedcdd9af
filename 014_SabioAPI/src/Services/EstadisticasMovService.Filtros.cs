/*
 * Narrows a query over the movement statistics view using the optional criteria in a filter
 * object, adding one Where clause for each criterion that is set, so all active criteria combine
 * with AND. Most criteria compare a view column with a nullable value or a non-blank string. The
 * cost center and supplier criteria add correlated subqueries on other tables through the given
 * context. The query is only composed here and runs when the caller enumerates it.
 */
using Newtonsoft.Json;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas.Mov;
using SabioDbContext;
using System.Data;

namespace SabioAPI.Services
{
    public partial class EstadisticasMovService : ServiceErrorBase, IEstadisticasMovService
    {
        /// <summary>
        /// The context is only referenced inside expression trees to build subqueries, so it should
        /// be the same context the query came from.
        /// </summary>
        private static IQueryable<V_Estadismov_1Model> AplicarFiltros(SabioDbContext.SabioDbContext db, IQueryable<V_Estadismov_1Model> query, EstadisticasMovFiltrosDTO f)
        {
            if (f.FilTipCom is { } ftc) query = query.Where(v => v.Tipcom == f.FilTipCom.Value);
            if (f.FilRubro is { } fr) query = query.Where(v => v.Numrub == f.FilRubro.Value);
            if (f.FilCtaCte.HasValue) query = query.Where(v => v.Numcta == f.FilCtaCte.Value);
            if (!string.IsNullOrWhiteSpace(f.FilArticuloCodigo)) query = query.Where(v => v.Codart == f.FilArticuloCodigo);
            if (!string.IsNullOrWhiteSpace(f.FilArticuloTexto))
            {
                // Text is trimmed and upper-cased, and both sides are upper-cased, giving a
                // case-insensitive substring match on code or description.
                string texto = f.FilArticuloTexto.Trim().ToUpper();
                query = query.Where(v => (v.Codart != null && v.Codart.ToUpper().Contains(texto)) || (v.Desart != null && v.Desart.ToUpper().Contains(texto)));
            }
            if (!string.IsNullOrWhiteSpace(f.FilCompro)) query = query.Where(v => v.Codcom == f.FilCompro);
            if (f.FilSubRub is { } fsr) query = query.Where(v => v.Numsub == f.FilSubRub.Value);
            if (f.FilCatego is { } fc) query = query.Where(v => v.Numcat == f.FilCatego.Value);
            if (f.FilMarca.HasValue) query = query.Where(v => v.Nummar == f.FilMarca.Value);

            // Centro de costo: el asiento debe tener detalle con ese centro en Detasientos o en Detmovnoconart
            if (f.FilCencos is { } cc)
            {
                // A row passes if its asiento has a detail line with that cost center in either
                // table.
                query = query.Where(v =>
                    (db.Detasientos.Any(da => da.Numero == v.Asient && da.Cencos == cc))||
                    (db.Detmovnoconart.Any(da => da.Numero == v.Asient && da.Cencos == cc)));
            }

            if (f.FilUniNeg.HasValue) query = query.Where(v => v.Unineg == f.FilUniNeg.Value);
            if (f.FilLocali.HasValue) query = query.Where(v => v.Numloc == f.FilLocali.Value);
            if (f.FilModelo.HasValue) query = query.Where(v => v.Nummod == f.FilModelo.Value);
            if (f.FilTipMov is { } ftm) query = query.Where(v => v.Numtim == f.FilTipMov.Value);
            if (f.FilDeposi is { } fdep) query = query.Where(v => v.Numdep == f.FilDeposi.Value);
            if (f.FilActivi.HasValue) query = query.Where(v => v.Numact == f.FilActivi.Value);
            if (f.FilVenPer is { } fvp) query = query.Where(v => v.Numvpe == f.FilVenPer.Value);
            if (f.FilVenAte is { } fva) query = query.Where(v => v.Numven == f.FilVenAte.Value);
            // Both date bounds are inclusive and use only the day part of the given value.
            if (f.FilFechaDesde.HasValue) query = query.Where(v => v.Fecha >= f.FilFechaDesde.Value.Date);
            if (f.FilFechaHasta.HasValue) query = query.Where(v => v.Fecha <= f.FilFechaHasta.Value.Date);
            if (f.OfiZona.HasValue) query = query.Where(v => v.Numzon == f.OfiZona.Value);
            if (f.OfiTipPro is { } otp) query = query.Where(v => v.Tippro == f.OfiTipPro.Value);
            if (f.OfiProvin.HasValue) query = query.Where(v => v.Numpro == f.OfiProvin.Value);
            // A missing caja counts as 0, so filtering by caja 0 also keeps rows with no caja.
            if (f.OfiCaja.HasValue) query = query.Where(v => (v.Numcaj ?? 0) == f.OfiCaja.Value);
            if (f.OfiTurno.HasValue) query = query.Where(v => v.Turcaj == f.OfiTurno.Value);
            if (f.OfiSucurs is { } ofs) query = query.Where(v => v.Numsuc == f.OfiSucurs.Value);
            if (f.OfiSolStk) query = query.Where(v => v.Muestk == 1);
            // Keeps rows whose article is linked to the chosen supplier.
            if (f.OfiProvee.HasValue) query = query.Where(v => db.Articulos_X_Proveedor.Any(axa => axa.Articu == v.Codart && axa.Provee == f.OfiProvee.Value));

            // Selected sources are OR'd: for example, contables plus stock keeps rows from either
            // table, while no flag set leaves the source unrestricted.
            if (f.OfiContab || f.OfiNoCont || f.OfiMovStk)
            {
                List<string> tablas = new();
                if (f.OfiContab) tablas.Add("MOVCONTABLES");
                if (f.OfiNoCont) tablas.Add("MOVNOCONTABLES");
                if (f.OfiMovStk) tablas.Add("MOV_ARTICULOS");
                query = query.Where(v => tablas.Contains(v.Tabla));
            }
            // The real or budget split applies only when contables is selected and exactly one of
            // the two flags is set, and a null Presup counts as real (0).
            if (f.OfiReales && f.OfiContab && !f.OfiPresup) query = query.Where(v => (v.Presup ?? 0) == 0);
            if (f.OfiPresup && f.OfiContab && !f.OfiReales) query = query.Where(v => (v.Presup ?? 0) == 1);

            // Further clauses can still be chained by the caller.
            return query;
        }
    }
}
