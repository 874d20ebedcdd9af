using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Lists the ledger accounts a cash desk can transfer to.
        /// </summary>
        private async Task<List<CtaDestinoCaja>> GetCtasDestinoByCajaAsync(SabioDbContext.SabioDbContext db, short nroCaja)
        {
            // An inner join drops Ctacaja rows whose account is missing from Plancuentas. A null
            // Descri becomes an empty string.
            return await (from p in db.Plancuentas.AsNoTracking()
                          join cc in db.Ctacaja.AsNoTracking() on p.Cuenta equals cc.Ctacaj
                          where cc.Caja == nroCaja
                          select new CtaDestinoCaja
                          {
                              Cuenta = p.Cuenta,
                              Descri = p.Descri ?? string.Empty,
                              Moneda = p.Moneda
                          }).ToListAsync();
        }

        /// <summary>
        /// Trae los movimientos de caja de un turno: órdenes de cobro (óc/ep) y notas de crédito (nc/np).
        /// Permite elegir si traer sólo reales, sólo presupuestados, o ambos (consolidado).
        /// Presupuesto/real se determina por el `mov` de cada registro: p=presupuesto, r=real.
        /// Soporta turnos abiertos (CierreFec null) — trae hasta el último movimiento disponible.
        /// </summary>
        public async Task<List<CajasTraspasoLineaDTO>> GetTraspasosCajaATesoreriaPorTurnoAsync(SabioDbContext.SabioDbContext db, int nroTurno, bool soloReales, bool soloPresup)
        {
            // Filtro de mov (presupuesto) según flags
            var movsPermitidos = new List<string>();
            if (soloReales) { movsPermitidos.Add("r"); }
            if (soloPresup) { movsPermitidos.Add("p"); }
            // If neither flag is set, both "r" and "p" are kept, the same result as setting both
            // flags.
            if (movsPermitidos.Count == 0) { movsPermitidos.Add("r"); movsPermitidos.Add("p"); }

            // ========== Turno y rango de fechas ==========
            // Caso turno cerrado: la app envía NroTurno y el backend busca los extremos en dbo.Turnos.
            // Caso turno abierto: el turno no se encuentra, y el backend arma la fecha de inicio de HOY
            //   (la fecha de hoy a las 00:00) y no pone fecha de fin — toma todo lo de HOY.
            int turno;
            DateTime? desde;
            DateTime? hastaEstricto;

            var hoyInicio = DateTime.Today;

            var turnoData = await db.Turnos.AsNoTracking().Where(t => t.NroTurno == nroTurno).Select(t => new { t.NroTurno, t.CierreFec }).FirstOrDefaultAsync();

            if (turnoData != null)
            {
                turno = turnoData.NroTurno;
                // desde is the close time of the latest earlier turno, and rows need Fecha >
                // desde, so a movement stamped exactly at that close belongs to the previous
                // turno. For example, if the previous turno closed at 18:00 and this one at 23:00,
                // the window is (18:00, 23:00]. With no earlier turno, MinValue lets every earlier
                // row through.
                desde = await db.Turnos
                    .Where(t => t.NroTurno < turnoData.NroTurno)
                    .MaxAsync(t => (DateTime?)t.CierreFec) ?? DateTime.MinValue;
                // A found turno with a null CierreFec leaves no upper bound, so every row after
                // desde is included.
                hastaEstricto = turnoData.CierreFec;
            }
            else
            {
                // Turno 0 marks lines from an unknown turno. The window starts at today's 00:00 on
                // the server's local clock and is exclusive, so a row stamped exactly at midnight
                // is left out.
                turno = 0;
                desde = hoyInicio;
                hastaEstricto = null;
            }

            // ========== órdenes de cobro (recibos de caja) ==========
            var ocQ = (from oc in db.Oc.AsNoTracking()
                       where oc.Movi != "n"
                             && movsPermitidos.Contains(oc.Mov)
                             && oc.Fecha > desde
                       select new
                       {
                           // Cliente is the first matching emDescri for this Nro, or null if none
                           // matches.
                           oc.Nro, oc.Usuario, oc.Cumpli, oc.Caja, oc.Fecha, oc.Movi, oc.MonedaCp, oc.Mov,
                           CtaCaja = (from cc in db.Ctacaja
                                      join cp in db.Plancuentas on cc.Ctacaj equals cp.Cuenta
                                      where cc.Caja == oc.Caja
                                      select cp.Descri).FirstOrDefault(),
                           CamCp = oc.CamCp,
                           Cliente = db.Vw_Tesoreria_MovGenerales.Where(c => c.opNro == oc.Nro && c.opOc == "c").Select(x => x.emDescri).FirstOrDefault()
                       }).ToList();

            // filtro estricto de fecha fin (si hay turno con CierreFec) + descarte fantasmas
            var ocRows = ocQ
                .Where(o => o.Caja != null)
                .Where(o => hastaEstricto == null || o.Fecha <= hastaEstricto.Value);

            // ========== notas de crédito ==========
            var ncQ = (from np in db.Np.AsNoTracking()
                       join nz in db.Nz.AsNoTracking() on np.Nro equals nz.LinkNro
                       where np.Movi != "s"
                             && nz.OpNz == "c"
                             && nz.Anulado != "s"
                             && movsPermitidos.Contains(np.Mov)
                             && np.Fecha > desde
                       select new
                       {
                           // For notes, user, caja, date and movi come from the nz row and the
                           // currency from np.MonedaCi. Cliente is the Codemi value, not a
                           // description.
                           np.Nro,
                           Usuario = nz.UsuarioNz,
                           np.Cumpli,
                           nz.Caja,
                           Fecha = nz.Fecha,
                           nz.Movi,
                           MonedaCp = np.MonedaCi,
                           np.Mov,
                           Cliente = nz.Codemi,
                           CtaCaja = (from cc2 in db.Ctacaja
                                      join p2 in db.Plancuentas on cc2.Ctacaj equals p2.Cuenta
                                      where cc2.Caja == nz.Caja
                                      select p2.Descri).FirstOrDefault()
                       }).ToList();

            // The same in-memory upper bound applies to notes, with no Caja check.
            var ncRows = ncQ.Where(n => hastaEstricto == null || n.Fecha <= hastaEstricto.Value);

            // ========== proyección a DTO, agrupada en memoria ==========
            var ocTraspasos = ocRows.Select(o => new CajasTraspasoLineaDTO
            {
                NroTurno        = turno,
                Nro             = o.Nro,
                Tipo            = "oc",
                UsuarioRecCaja  = o.Usuario,
                UsuarioCumplido = o.Cumpli,
                Caja            = o.Caja,
                CtaCaja         = o.CtaCaja ?? "",
                Fecha           = o.Fecha,
                Movi            = o.Movi,
                Moneda          = o.MonedaCp,
                Monto           = o.CamCp,
                Act             = o.Mov,
                Cliente         = o.Cliente
            });

            var ncTraspasos = ncRows.Select(n => new CajasTraspasoLineaDTO
            {
                NroTurno        = turno,
                Nro             = n.Nro,
                Tipo            = "nc",
                UsuarioRecCaja  = n.Usuario,
                UsuarioCumplido = n.Cumpli,
                Caja            = n.Caja,
                CtaCaja         = n.CtaCaja ?? "",
                Fecha           = n.Fecha,
                Movi            = n.Movi,
                Moneda          = n.MonedaCp,
                Monto           = -2m,
                Act             = n.Mov,
                Cliente         = n.Cliente
            });

            // LINQ to Objects sorting is stable, so on equal Fecha, receipts stay ahead of notes.
            var all = ocTraspasos
                .Concat(ncTraspasos)
                .OrderByDescending(t => t.Fecha)
                .ToList();

            return all;
        }
    }
}
