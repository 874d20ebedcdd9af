/*
 * Computes cash totals for a caja over its earlier turnos whose Arqueo is null or zero.
 * ObtenerTurnoTotalesAsync builds the turno query and passes it to ConsultarRenglonesCajaAsync.
 * That method loads each related table in bulk, then builds in memory one RenglonCaja per non-zero
 * amount for each asiento and rubro. The caller filters those rows by real/budget, responsable and
 * forma de pago, folds the survivors through Acumular, and finally zeroes the totals that the
 * filters ask to exclude.
 */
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
            // The query stays deferred and runs only inside the join in
            // ConsultarRenglonesCajaAsync; Nromov is compared strictly, so the turno numbered
            // NroTurno itself is left out.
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
                // When Reales equals Presup the real/budget filter is off; otherwise only rows
                // whose Presup matches filtros.Presup pass, e.g. Reales set and Presup unset keeps
                // only non-budget rows.
                bool pasaReal = filtros.Reales == filtros.Presup || renglon.Presup == filtros.Presup;
                // A Respon of zero or less disables the responsable filter.
                bool pasaResponsable = filtros.Respon <= 0 || renglon.Respon == filtros.Respon;
                if (!pasaReal || !pasaResponsable)
                    continue;

                // A ForPag of zero or less accepts every row; otherwise rows with a different
                // forma de pago are skipped, including rows with no comprobante, whose Forpag is
                // null.
                if (filtros.ForPag > 0 && renglon.Forpag != filtros.ForPag)
                    continue;

                Acumular(totales, renglon);
            }

            // These exclusions run after accumulation, so each one zeroes a whole rubro total
            // rather than dropping rows; only the value 1 triggers them.
            if (filtros.SinMone2 == 1) totales.Mone2 = 0;
            if (filtros.SinOtras == 1) totales.Otras = 0;
            if (filtros.SinCtaCte == 1) totales.CtaCte = 0;
            if (filtros.SinPropios == 1) totales.ChePro = 0;

            return totales;
        }

        /// <summary>
        /// Renglones de caja de los turnos: por cada asiento vinculado al turno (ASIXCAJA), el
        /// efectivo en las cuentas de la caja (CTACAJA, moneda de PLANCUENTAS), los cheques de
        /// terceros, propios y cupones que movió, y del comprobante (MOVCONTABLES) la transferencia
        /// y el saldo en cuenta corriente.
        /// </summary>
        private static async Task<List<RenglonCaja>> ConsultarRenglonesCajaAsync(SabioDbContext.SabioDbContext db, IQueryable<MovcajasModel> turnos)
        {
            // Yields one row per turno/asiento link, so an asiento linked to several turnos is
            // processed once per link and produces its own renglones each time.
            var asientos = await (from t in turnos
                                  join x in db.Asixcaja.AsNoTracking() on t.Nromov equals x.Nromov
                                  join a in db.Asientos.AsNoTracking() on x.Asient equals a.Numero
                                  select new { t.Nromov, t.Nrocaj, a.Numero, a.Concep, a.Presup, a.Respon }).ToListAsync();
            List<RenglonCaja> renglones = new List<RenglonCaja>();
            // With no linked asientos, none of the queries below are issued.
            if (asientos.Count == 0)
                return renglones;

            // The distinct lists feed the Contains filters below, so each table is read once for
            // all asientos instead of once per asiento.
            List<int> nros = asientos.Select(a => a.Numero).Distinct().ToList();
            List<short> cajas = asientos.Select(a => a.Nrocaj).Distinct().ToList();
            // Account codes are trimmed here and detail accounts are trimmed at comparison, so
            // padding does not block a match.
            var ctas = await (from c in db.Ctacaja.AsNoTracking()
                              where cajas.Contains(c.Caja)
                              join p in db.Plancuentas.AsNoTracking() on c.Ctacaj equals p.Cuenta
                              select new { c.Caja, Cuenta = c.Ctacaj.Trim(), p.Moneda }).ToListAsync();
            var dets = await db.Detasientos.AsNoTracking().Where(d => nros.Contains(d.Numero))
                .Select(d => new { d.Numero, d.Cuenta, d.Tipo, d.Monto }).ToListAsync();
            var compros = await db.Movcontables.AsNoTracking().Where(m => nros.Contains(m.Asient))
                .Select(m => new { m.Asient, m.Forpag, m.Total, m.Tranfe }).ToListAsync();
            var aplicado = await db.Detaplicaciones.AsNoTracking()
                .Where(d => nros.Contains(d.Origen) || nros.Contains(d.Destin))
                .Select(d => new { d.Origen, d.Destin, d.Monto }).ToListAsync();
            // A null Estado is read as 0.
            var cheques = await (from m in db.Movcheques3.AsNoTracking()
                                 where nros.Contains(m.Asient)
                                 join c in db.Cheques3.AsNoTracking() on m.Numint equals c.Numint
                                 select new { m.Numint, m.Asient, m.Caja, Estado = m.Estado ?? 0, c.Monto, c.Moneda }).ToListAsync();
            // Own cheques are keyed by the pair Numero and Cheque rather than a single internal
            // number.
            var propios = await (from m in db.Movchequespro.AsNoTracking()
                                 where nros.Contains(m.Asient)
                                 join c in db.Chequespro.AsNoTracking() on new { m.Numero, m.Cheque } equals new { c.Numero, c.Cheque }
                                 select new { m.Numero, m.Cheque, m.Asient, m.Caja, Estado = m.Estado ?? 0, c.Monto }).ToListAsync();
            var cupones = await (from m in db.Movcupones.AsNoTracking()
                                 where nros.Contains(m.Asient)
                                 join c in db.Cupones.AsNoTracking() on m.Numint equals c.Numint
                                 select new { m.Numint, m.Asient, m.Caja, m.Estado, c.Monto }).ToListAsync();

            // Estado anterior de cada valor: el de su movimiento previo (mayor asiento menor).
            List<int> numChe = cheques.Select(c => c.Numint).Distinct().ToList();
            // History covers every movement of these values, not only those in the selected
            // asientos, so the previous state can come from an asiento outside these turnos.
            var histChe = await db.Movcheques3.AsNoTracking().Where(m => numChe.Contains(m.Numint))
                .Select(m => new { m.Numint, m.Asient, m.Estado }).ToListAsync();
            List<int> numPro = propios.Select(c => c.Numero).Distinct().ToList();
            // Filtered by Numero only; the Cheque half of the key is matched in memory when the
            // previous state is looked up.
            var histPro = await db.Movchequespro.AsNoTracking().Where(m => numPro.Contains(m.Numero))
                .Select(m => new { m.Numero, m.Cheque, m.Asient, m.Estado }).ToListAsync();
            List<int> numCup = cupones.Select(c => c.Numint).Distinct().ToList();
            var histCup = await db.Movcupones.AsNoTracking().Where(m => numCup.Contains(m.Numint))
                .Select(m => new { m.Numint, m.Asient, m.Estado }).ToListAsync();

            foreach (var a in asientos)
            {
                // A null Presup counts as real and a null Respon as 0; these tags, with forpag, go
                // on every renglon of the asiento.
                bool presup = a.Presup == true;
                short respon = a.Respon ?? 0;
                // If several comprobantes share the asiento, only the first one found is used.
                var compro = compros.FirstOrDefault(c => c.Asient == a.Numero);
                short? forpag = compro?.Forpag;
                // Zero amounts produce no renglon; non-zero ones are rounded with RedondearMonto
                // before being stored.
                void Agregar(RubroCaja rubro, short moneda, decimal monto)
                {
                    if (monto != 0m)
                        renglones.Add(new RenglonCaja(a.Nromov, a.Numero, rubro, moneda, RedondearMonto(monto), presup, respon, forpag));
                }

                // Efectivo: el debe entra a la caja, el haber sale.
                foreach (var cta in ctas.Where(c => c.Caja == a.Nrocaj))
                {
                    // Debit lines add and any other Tipo subtracts, with null amounts as 0: D 100
                    // and H 30 on one cash account give a renglon of 70 in that account's
                    // currency, and each account gets its own renglon.
                    decimal monto = dets.Where(d => d.Numero == a.Numero && (d.Cuenta ?? string.Empty).Trim() == cta.Cuenta)
                        .Sum(d => d.Tipo == "D" ? d.Monto ?? 0m : -(d.Monto ?? 0m));
                    Agregar(RubroCaja.Efectivo, cta.Moneda, monto);
                }

                foreach (var c in cheques.Where(c => c.Asient == a.Numero))
                {
                    // The previous state is the Estado of the movement with the highest asiento
                    // below the current one, or null if there is none. The amount's sign comes
                    // from SignoValorEnCartera times SignoTraspaso for the asiento's concept,
                    // turno and the movement's caja.
                    short? anterior = histChe.Where(h => h.Numint == c.Numint && h.Asient < c.Asient)
                        .OrderByDescending(h => h.Asient).Select(h => h.Estado).FirstOrDefault();
                    Agregar(RubroCaja.ChequeTerceros, c.Moneda,
                        c.Monto * SignoValorEnCartera(c.Estado, anterior) * SignoTraspaso(a.Concep, a.Nromov, c.Caja ?? 0));
                }

                foreach (var c in propios.Where(c => c.Asient == a.Numero))
                {
                    short? anterior = histPro.Where(h => h.Numero == c.Numero && h.Cheque == c.Cheque && h.Asient < c.Asient)
                        .OrderByDescending(h => h.Asient).Select(h => h.Estado).FirstOrDefault();
                    // Own cheques and cupones are recorded in currency 1, whatever the value.
                    Agregar(RubroCaja.ChequePropio, 1,
                        (c.Monto ?? 0m) * SignoValorEnCartera(c.Estado, anterior) * SignoTraspaso(a.Concep, a.Nromov, c.Caja ?? 0));
                }

                foreach (var c in cupones.Where(c => c.Asient == a.Numero))
                {
                    // The cast to short? makes FirstOrDefault return null, not 0, when there is no
                    // earlier movement.
                    short? anterior = histCup.Where(h => h.Numint == c.Numint && h.Asient < c.Asient)
                        .OrderByDescending(h => h.Asient).Select(h => (short?)h.Estado).FirstOrDefault();
                    Agregar(RubroCaja.Cupon, 1,
                        (c.Monto ?? 0m) * SignoValorEnCartera(c.Estado, anterior) * SignoTraspaso(a.Concep, a.Nromov, c.Caja));
                }

                if (compro != null)
                {
                    // A missing transfer amount becomes 0, so no renglon is added for it.
                    Agregar(RubroCaja.Transferencia, 1, compro.Tranfe ?? 0m);
                    // Applications count whether this asiento is their origin or their
                    // destination. Their sum goes to SaldoCompro, and a null balance becomes 0,
                    // which Agregar then drops.
                    decimal aplica = aplicado.Where(d => d.Origen == a.Numero || d.Destin == a.Numero).Sum(d => d.Monto);
                    Agregar(RubroCaja.CtaCte, 1, SaldoCompro(compro.Forpag, compro.Total, aplica) ?? 0m);
                }
            }

            return renglones;
        }
    }
}
