using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Totales centralizados de movimiento de caja para arqueo, libro diario y otras
    /// consultas de caja que necesitan el mismo engine de agregacion.
    /// </summary>
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Calcula los renglones de caja del turno, aplica filtros y devuelve totales.
        /// </summary>
        private static async Task<CajasTurnoTotalesDTO> ObtenerTurnoTotalesAsync(short nroCaja, CajasDetalleFiltrosDTO filtros, SabioDbContext.SabioDbContext db)
        {
            // Only movements not yet closed by a cash count (Arqueo null or 0) with Nromov below
            // NroTurno count toward this shift.
            var movimientos = db.Movcajas
                .AsNoTracking()
                .Where(m =>
                    (int)m.Nrocaj == nroCaja &&
                    m.Nromov < filtros.NroTurno &&
                    (m.Arqueo == null || m.Arqueo == 0));

            CajasTurnoTotalesDTO totales = new CajasTurnoTotalesDTO();
            List<RenglonCaja> renglones = await ConsultarRenglonesCajaAsync(db, movimientos);

            foreach (RenglonCaja renglon in renglones)
            {
                // When Reales equals Presup the real/budget filter is off and every row passes;
                // otherwise only rows whose Presup matches.
                bool pasaReal = filtros.Reales == filtros.Presup || renglon.Presup == filtros.Presup;
                // Respon zero or negative means any responsible person.
                bool pasaResponsable = filtros.Respon <= 0 || renglon.Respon == filtros.Respon;
                if (!pasaReal || !pasaResponsable)
                    continue;

                // ForPag zero or negative keeps every payment method.
                if (filtros.ForPag > 0 && renglon.Forpag != filtros.ForPag)
                    continue;

                Acumular(totales, renglon);
            }

            // Blanking runs after accumulation, so a flagged group reads zero while other totals
            // keep its rows.
            if (filtros.SinMone2 == 1) totales.Mone2 = 0;
            if (filtros.SinOtras == 1) totales.Otras = 0;
            if (filtros.SinCtaCte == 1) totales.CtaCte = 0;
            if (filtros.SinPropios == 1) totales.ChePro = 0;

            return totales;
        }
    }
}
