using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Reportes;
using SabioDbContext;
using Serilog;
using System.Data;
using System.Linq.Expressions;

namespace SabioAPI.Services
{
    public partial class ConsultaCtaCteService : ServiceErrorBase, IConsultaCtaCteService
    {
        /// <summary>
        /// The caller must compose further and enumerate this query while db is alive. Every filter
        /// whose value is zero or less adds no condition. Nothing here runs until the query is
        /// enumerated.
        /// </summary>
        private static IQueryable<FilaCtaCte> Movimientos(SabioDbContext.SabioDbContext db, ConsultaCtaCteFiltrosDTO f, bool esRoot)
        {
            var tipCta      = f.TipCta;
            var cuenta      = f.Cuenta;
            // With VerSaldos the lower bound is dropped, so movements from before FechaDesde stay
            // in the result and the caller gets the full balance up to FechaHasta.
            var fechaDesde  = f.VerSaldos ? (DateTime?)null : f.FechaDesde?.Date;
            var fechaHasta  = f.FechaHasta?.Date;
            var sucursal    = f.Sucursal;
            var excluidas   = SucursalesExcluidas(f.ExcluSucu);
            int presup      = f.Presup ? 1 : 0;
            bool vencidos   = f.Vencidos && !f.VerSaldos;
            var hoy         = DateTime.Today;
            var categoria   = f.Categoria;
            var zona        = f.Zona;
            var actividad   = f.Actividad;
            var localidad   = f.Localidad;
            var vendedor    = f.Vendedor;
            var centroCosto = f.CentroCosto;

            var q =
                db.V_Movcontables_1.AsNoTracking()
                  .Join(db.Cuentas.AsNoTracking(), v => v.Ctacte, c => c.Numint,
                        (v, c) => new { v, c })
                  .Join(db.Tipocuenta.AsNoTracking(), j => j.c.Tipo, tc => tc.Numero,
                        (j, tc) => new
                        {
                            j.v,
                            j.c,
                            Deudora = tc.Esdeud == true
                        });

            // --- filtros vinculados al plan de cuentas -----------------------
            if (tipCta > 0)                q = q.Where(x => x.v.Tipo == tipCta);
            else if (tipCta == -2)         q = q.Where(x => x.Deudora);
            else if (tipCta == -3)         q = q.Where(x => !x.Deudora);
            if (cuenta > 0)                q = q.Where(x => x.v.Ctacte == cuenta);
            if (sucursal > 0)              q = q.Where(x => x.v.Numsuc == sucursal);
            // The excluded branches become a parameterised IN list. An empty set adds no condition
            // at all, so no empty IN clause is sent.
            if (excluidas.Count > 0)       q = q.Where(x => !excluidas.Contains(x.v.Numsuc));

            // --- mostrar reales / presupuestados -----------------------------
            // Con Reales y Presup activos no se filtra; si no, sólo los
            // movimientos cuyo Presup coincide con el indicado.
            if (!f.Reales || !f.Presup)
                q = q.Where(x => (x.v.Presup ?? 0) == presup);

            // --- FiltroVencidos ----------------------------------------------
            // Sólo comprobantes vencidos al día de hoy; si se indicó rango,
            // además con vencimiento dentro de [FechaDesde, FechaHasta].
            if (vencidos)
            {
                // Fecven is compared to today's date at midnight, so an item due today counts as
                // overdue. Rows with a null Fecven fail every comparison here and are dropped.
                q = q.Where(x => x.v.Fecven <= hoy);
                if (fechaDesde.HasValue) q = q.Where(x => x.v.Fecven >= fechaDesde);
                if (fechaHasta.HasValue) q = q.Where(x => x.v.Fecven <= fechaHasta);
            }
            else if (f.PorFechaComprobante)
            {
                // Filtro plano por Fecha del comprobante.
                if (fechaDesde.HasValue) q = q.Where(x => x.v.Fecha >= fechaDesde);
                // FechaHasta is truncated to midnight. A Fecha carrying a time of day on the last
                // date is therefore excluded.
                if (fechaHasta.HasValue) q = q.Where(x => x.v.Fecha <= fechaHasta);
            }
            else
            {
                // Deudora = Tipocuenta.ESDEUD. Cuentas deudoras filtran por Fecha;
                // acreedoras por Fecasi con fallback a Fecha.
                if (fechaDesde.HasValue) q = q.Where(x => (x.Deudora ? x.v.Fecha : (x.v.Fecasi ?? x.v.Fecha)) >= fechaDesde);
                // Example for a creditor account: with Fecasi null and Fecha 2024-03-10, the row
                // is tested on Fecha. With Fecasi 2024-04-02, the row is tested on Fecasi even
                // when Fecha falls inside the range.
                if (fechaHasta.HasValue) q = q.Where(x => (x.Deudora ? x.v.Fecha : (x.v.Fecasi ?? x.v.Fecha)) <= fechaHasta);
            }

            // --- filtros de ABMs ---------------------------------------------
            if (categoria > 0)   q = q.Where(x => x.c.Catego == categoria);
            if (zona > 0)        q = q.Where(x => x.c.Zona == zona);
            if (actividad > 0)   q = q.Where(x => x.c.Activi == actividad);
            if (localidad > 0)   q = q.Where(x => x.c.Locali == localidad);

            // Vendedor: el asignado a la cuenta o, por atención, el del
            // movimiento de ventas del asiento.
            if (vendedor > 0)
            {
                // With PorAtencion, the account's own salesperson is ignored and only Movventas
                // rows of the same Asient are checked.
                if (!f.PorAtencion)
                    q = q.Where(x => x.c.Vended == vendedor);
                else
                    q = q.Where(x => db.Movventas.Any(mv =>
                        mv.Asient == x.v.Asient && mv.Vended == vendedor));
            }

            // Centro de costo: algún detalle del asiento con ese centro.
            if (centroCosto > 0)
                q = q.Where(x => db.Detasientos.Any(d =>
                    d.Numero == x.v.Asient && d.Cencos == centroCosto));

            // Salvo root, se excluyen los movimientos ocultos.
            if (!esRoot)
                q = q.Where(x => x.v.Oculta == null || x.v.Oculta == 0);

            // Each movement joins exactly one account and one account type. A movement whose
            // Ctacte or type has no match drops out of the result rather than yielding a row with
            // empty names.
            return q.Select(x => new FilaCtaCte
            {
                Asient = x.v.Asient, Ctacte = x.v.Ctacte,
                Fecha = x.v.Fecha, Fecven = x.v.Fecven,
                Total = x.v.Total, Tipo = x.v.Tipo, Tipcom = x.v.Tipcom,
                Moneda = x.v.Moneda, Tasa = x.v.Tasa, Compro = x.v.Compro,
                Nrocom = x.v.Nrocom, Observ = x.v.Observ,
                Oculta = x.v.Oculta,
                Nombre = x.c.Nombre, Telefo = x.c.Telefo, Movil = x.c.Movil
            });
        }
    }
}
