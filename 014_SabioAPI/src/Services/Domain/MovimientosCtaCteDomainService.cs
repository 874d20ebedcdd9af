/*
 * Builds a current-account statement for one account. CargarMovimientosRawAsync loads every
 * balance-affecting, non-voided movement up to the end date, in date and entry order.
 * ConsultarAsync walks all of them to keep a running balance, converting totals when a target
 * currency is chosen, but it lists only rows whose cut-off date falls inside the range. Rows are
 * shown either as debit and credit or, in payment-forms mode, split into cash, cheque, card,
 * transfer, withholding and other. CalcularTotalesPanel then derives the opening balance and
 * period totals from the listed rows, and pending cheques are added to give the final balance.
 */
using QuataTia.DTOs.Cuentas;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de dominio para consulta y visualizacion de movimientos de cuenta corriente
    /// </summary>
    public partial class MovimientosCtaCteDomainService : IMovimientosCtaCteDomainService
    {
        // Registro interno raw de movimiento
        private sealed class MovimientoRaw
        {
            public int Asient { get; set; }
            /// <summary>
            /// Date of the linked accounting entry, null when the movement has none; non-debtor
            /// accounts may use it as the cut-off date.
            /// </summary>
            public DateTime? FecAsi { get; set; }
            public DateTime FechaOperacion { get; set; }
            public string Concepto { get; set; } = "";
            public string Compro { get; set; } = "";
            public string Observ { get; set; }
            public short Tipo { get; set; }
            public short Tipcom { get; set; }
            public string Signo { get; set; } = "+";
            public short Moneda { get; set; }
            /// <summary>
            /// Rate stored on the movement, 0 when the column is null; it is copied to output rows
            /// as is.
            /// </summary>
            public decimal Tasa { get; set; }
            public DateTime? Fecven { get; set; }
            public decimal Neto1 { get; set; }
            public decimal Neto2 { get; set; }
            public decimal Nograb { get; set; }
            /// <summary>
            /// Voucher total as stored, before any currency conversion.
            /// </summary>
            public decimal MontoBase { get; set; }
            public decimal Efecti { get; set; }
            public decimal Cheque { get; set; }
            public decimal Tarcre { get; set; }
            public decimal Tardeb { get; set; }
            public decimal Tranfe { get; set; }
            public decimal Totret { get; set; }
        }

        // Metodo publico: ConsultarAsync
        public async Task<MovimientosCtaCteResponseDTO> ConsultarAsync(
            SabioDbContext.SabioDbContext db, MovimientosCtaCteFiltrosDTO filtros, bool conNetos, CancellationToken cancellationToken = default)
        {
            // EsFormasPago is set before the account check, so even error or empty responses
            // report the requested view; CalcularTotalesPanel later branches on it.
            MovimientosCtaCteResponseDTO response = new MovimientosCtaCteResponseDTO { EsFormasPago = filtros.ForPag };
            if (filtros.CtaCte <= 0) { response.Success = false; response.Error = "Cuenta inválida."; return response; }
            List<MovimientoRaw> rawList = await CargarMovimientosRawAsync(db, filtros, cancellationToken);
            // With no movements, only the cheque totals are filled, neither rounded nor converted,
            // and Items and all totals keep their defaults.
            if (rawList.Count == 0)
            {
                decimal chqProp = await ObtenerChequesPendientesAsync(db, filtros.CtaCte, false, 2, cancellationToken);
                decimal chqTer = await ObtenerChequesPendientesAsync(db, filtros.CtaCte, true, 2, cancellationToken);
                response.ChequesPropios = chqProp; response.ChequesTerceros = chqTer; response.TotalCheques = chqProp + chqTer;
                return response;
            }
            DateTime fDes = filtros.FecDsd.Date, fHas = filtros.FecHst.Date;
            // A currency of zero or less means currency 1, which turns off conversion of both
            // movements and cheque totals.
            short amon = filtros.Moneda <= 0 ? (short)1 : filtros.Moneda;
            List<MovimientosCtaCteItemDTO> items = new List<MovimientosCtaCteItemDTO>();
            // The running balance starts at zero and accumulates over every loaded row, including
            // rows before FecDsd, so the first listed row already carries the earlier balance.
            decimal saldoAcum = 0;
            foreach (MovimientoRaw row in rawList)
            {
                decimal montoIn = row.MontoBase; decimal tasaRow = row.Tasa;
                // Conversion runs only when the original-currency option is off and a currency
                // other than 1 is chosen.
                if (!filtros.MonOri && amon > 1) { montoIn = await ConvertirMonedaAsync(db, montoIn, row.Moneda, amon, tasaRow, row.FechaOperacion, cancellationToken); }
                if (filtros.ForPag)
                {
                    // Otros is the part of the total that the listed forms don't cover, floored at
                    // zero: a total of 100 paid with 30 cash and 50 cheque gives Otros 20.
                    decimal efec=row.Efecti,cheq=row.Cheque,tarj=row.Tarcre+row.Tardeb,tran=row.Tranfe,reten=row.Totret,otro=Math.Max(0,montoIn-efec-cheq-tarj-tran-reten);
                    decimal deb=0,hab=0;
                    // Debtor accounts put the total in debit and the full breakdown in credit, and
                    // the balance grows by the total. Other accounts swap the columns, so the
                    // balance moves by breakdown minus total: 100 paid as 30 and 50 leaves it
                    // unchanged, while forms summing 120 raise it by 20.
                    if (filtros.EsDeud){deb=montoIn;hab=efec+cheq+tarj+tran+reten+otro;saldoAcum+=montoIn;}
                    else{deb=efec+cheq+tarj+tran+reten+otro;hab=montoIn;saldoAcum-=montoIn;saldoAcum+=deb;}
                    // InviertoSigno flips only the displayed balance; the accumulator keeps its
                    // own sign for later rows.
                    decimal sM=filtros.InviertoSigno?-saldoAcum:saldoAcum; bool ir=EstaEnRango(row,filtros,fDes,fHas);
                    if(ir)items.Add(new MovimientosCtaCteItemDTO{Asient=row.Asient,FecAsi=row.FecAsi,Fecha=row.FechaOperacion,Concepto=row.Concepto,Compro=row.Compro,Tipcom=row.Tipcom,Efecti=efec,Cheque=cheq,Tartrf=tarj,Trf991=tran,Retenc=reten,Otros=otro,Monto=montoIn,Saldo=Math.Round(sM,2),Observ=row.Observ});
                }
                else
                {
                    (decimal debe, decimal haber) = CalcularDebeHaber(row.Tipo, montoIn, filtros.EsDeud);
                    // Debtor balances rise with debit and fall with credit; other accounts do the
                    // reverse.
                    if (filtros.EsDeud) saldoAcum += (debe - haber); else saldoAcum += (haber - debe);
                    decimal saldoMostrado = filtros.InviertoSigno ? -saldoAcum : saldoAcum;
                    int dias = 0;
                    // Days overdue apply only to Tipcom 1 rows on debtor accounts. DiasVence 1
                    // counts from the due date when present and from the operation date otherwise,
                    // and a future date gives 0, not a negative count.
                    if (filtros.EsDeud && row.Tipcom == 1) { DateTime bv = filtros.DiasVence == 1 ? (row.Fecven ?? row.FechaOperacion) : row.FechaOperacion; dias = (int)(DateTime.Today - bv.Date).TotalDays; if (dias < 0) dias = 0; }
                    // Net is both taxed nets plus the non-taxed part, only when netos are
                    // requested and the row is Tipcom 1 or 2; these stored amounts are not
                    // converted.
                    decimal neto = (conNetos && (row.Tipcom == 1 || row.Tipcom == 2)) ? (row.Neto1 + row.Neto2 + row.Nograb) : 0;
                    // The range check comes after the balance update, so rows outside the range
                    // still shape the balances of later rows.
                    if (EstaEnRango(row, filtros, fDes, fHas))
                    {
                        items.Add(new MovimientosCtaCteItemDTO { Asient = row.Asient, FecAsi = row.FecAsi, Fecha = row.FechaOperacion, Concepto = row.Concepto, Compro = row.Compro, Tipcom = row.Tipcom, Dias = dias, Neto = Math.Round(neto, 2), Debe = Math.Round(debe, 2), Haber = Math.Round(haber, 2), Saldo = Math.Round(saldoMostrado, 2), Observ = row.Observ, Tasa = tasaRow });
                    }
                }
            }
            response.Items = items;
            CalcularTotalesPanel(response, filtros);
            // Cheque totals are read in stored amounts with the default two-day window and
            // converted afterwards.
            decimal cheq1 = await ObtenerChequesPendientesAsync(db, filtros.CtaCte, false, 2, cancellationToken);
            decimal cheq2 = await ObtenerChequesPendientesAsync(db, filtros.CtaCte, true, 2, cancellationToken);
            // Cheques are multiplied by the latest quote of the target currency against currency 1
            // as of today; with no quote or a zero quote they stay unconverted.
            if (amon > 1) { decimal? t = await ObtenerTasaAsync(db, amon, 1, DateTime.Today, cancellationToken); if (t.HasValue && t.Value != 0) { cheq1 *= t.Value; cheq2 *= t.Value; } }
            response.ChequesPropios = Math.Round(cheq1, 2); response.ChequesTerceros = Math.Round(cheq2, 2); response.TotalCheques = Math.Round(cheq1+cheq2, 2);
            // The final balance adds pending own and third-party cheques to the statement total.
            response.SaldoFinal = Math.Round(response.Total + response.TotalCheques, 2);
            return response;
        }

        // Helpers privados
        private static void CalcularTotalesPanel(MovimientosCtaCteResponseDTO response, MovimientosCtaCteFiltrosDTO filtros)
        {
            // With no listed rows, every total keeps its default value, so the caller's SaldoFinal
            // comes down to the cheque total.
            if (response.Items.Count == 0)
                return;

            decimal tDebe = 0;
            decimal tHaber = 0;
            decimal sAnt = 0;
            if (!response.EsFormasPago)
            {
                foreach (MovimientosCtaCteItemDTO i in response.Items) { tDebe += i.Debe; tHaber += i.Haber; }
                // The opening balance is recovered by undoing the first listed row's own movement:
                // a debtor row with Saldo 500, Debe 100 and Haber 0 gives 400.
                MovimientosCtaCteItemDTO fila = response.Items[0];
                if (filtros.EsDeud) sAnt = fila.Saldo - fila.Debe + fila.Haber;
                else sAnt = fila.Saldo - fila.Haber + fila.Debe;
                response.SaldoAnterior = Math.Round(sAnt, 2);
                response.TotDebe = Math.Round(tDebe, 2);
                response.TotHaber = Math.Round(tHaber, 2);
                // The period balance follows the same sign rule as the running balance, and Total
                // is the opening balance plus the period balance.
                response.SaldoPeriodo = Math.Round(filtros.EsDeud ? (tDebe - tHaber) : (tHaber - tDebe), 2);
                response.Total = Math.Round(sAnt + response.SaldoPeriodo, 2);
            }
            else
            {
                for (int i = 0; i < response.Items.Count; i++)
                {
                    MovimientosCtaCteItemDTO row = response.Items[i];
                    if (filtros.EsDeud)
                    {
                        tDebe += row.Monto;
                        tHaber += row.Efecti + row.Cheque + row.Tartrf + row.Trf991 + row.Retenc + row.Otros;
                        // On the first row tHaber holds only that row's breakdown, so the opening
                        // is balance plus payments minus total: Saldo 500, Monto 100 and payments
                        // 100 give 500.
                        if (i == 0) sAnt = row.Saldo + tHaber - row.Monto;
                    }
                    else
                    {
                        tDebe += row.Efecti + row.Cheque + row.Tartrf + row.Trf991 + row.Retenc + row.Otros;
                        tHaber += row.Monto;
                        if (i == 0)
                        {
                            sAnt = row.Saldo;
                            // For non-debtor accounts a zero first balance is taken as the opening
                            // as is; otherwise the row's breakdown and its total are both
                            // subtracted from it.
                            if (sAnt != 0) sAnt += (tDebe * -1) - row.Monto;
                        }
                    }
                }
                response.SaldoAnterior = Math.Round(sAnt, 2);
                response.TotDebe = Math.Round(tDebe, 2);
                response.TotHaber = Math.Round(tHaber, 2);
                // Debit and credit are netted here, as in the movements view.
                response.SaldoPeriodo = Math.Round(filtros.EsDeud ? (tDebe - tHaber) : (tHaber - tDebe), 2);
                response.Total = Math.Round(sAnt + response.SaldoPeriodo, 2);
            }
        }

        /// <summary>
        /// Both ends are inclusive and compared by date only, so the time of day never drops a row
        /// on a boundary day.
        /// </summary>
        private static bool EstaEnRango(MovimientoRaw row, MovimientosCtaCteFiltrosDTO filtros, DateTime fdes, DateTime fhas)
        {
            DateTime fecha = FechaDeCorte(row, filtros);
            return fecha.Date >= fdes && fecha.Date <= fhas;
        }

        private static DateTime FechaDeCorte(MovimientoRaw row, MovimientosCtaCteFiltrosDTO filtros)
        {
            // Non-debtor accounts are cut by the accounting entry date unless PorFechaComprobante
            // is set, falling back to the operation date when there is no entry; debtor accounts
            // use the operation date.
            return (!filtros.EsDeud && !filtros.PorFechaComprobante)
                ? (row.FecAsi ?? row.FechaOperacion)
                : row.FechaOperacion;
        }

        private static (decimal Debe, decimal Haber) CalcularDebeHaber(short tipo, decimal monto, bool esDeud)
        {
            // Tipo 1 puts positive amounts in debit and zero or negative ones, made positive, in
            // credit. Any other Tipo mirrors this: -50 gives debit 50, and 50 gives credit 50.
            // Zero lands in credit as 0 either way.
            if (tipo == 1)
            {
                if (monto > 0) return (monto, 0);
                return (0, Math.Abs(monto));
            }
            if (monto < 0) return (Math.Abs(monto), 0);
            return (0, monto);
        }

        // ObtenerChequesPendientesAsync: se convierte moneda afuera
        public Task<decimal> ObtenerChequesPendientesAsync(SabioDbContext.SabioDbContext db, int ctaCte, bool terceros, int dias = 2, CancellationToken cancellationToken = default)
            => ObtenerChequesPendientesInternalAsync(db, ctaCte, terceros, dias, cancellationToken);

        // Comprobante para cobranzas/pagos cuando el usuario no eligio tipo de comprobante: filtra por tipo/presup/tipcue y devuelve el primer comprobante por Detalle.
        public async Task<string?> ResolverComprobanteCobPagAsync(SabioDbContext.SabioDbContext db, int ctaCte, int tipoComprobante, bool presup, short tipoCuenta = 0, CancellationToken cancellationToken = default)
        {
            // Returns null when the account doesn't exist; only its type is read.
            var cta = await db.Cuentas.AsNoTracking().Where(c => c.Numint == ctaCte).Select(c => new { c.Tipo }).FirstOrDefaultAsync(cancellationToken);
            if (cta == null) return null;
            // A positive tipoCuenta overrides the account's own type.
            short numeroTipo = tipoCuenta > 0 ? tipoCuenta : cta.Tipo;

            var tipoCta = await db.Tipocuenta.AsNoTracking().Where(t => t.Numero == numeroTipo).Select(t => new { t.Numero, t.Esdeud }).FirstOrDefaultAsync(cancellationToken);
            if (tipoCta == null) return null;

            int presupVal = presup ? 1 : 0;
            // Vouchers match when Tipcue equals the type number, or equals 1 for types marked
            // debtor and 0 otherwise; Presup must equal presupVal, with null counted as 0.
            int tipcueAlt = tipoCta.Esdeud == true ? 1 : 0;
            // Ordering by Detall makes the pick deterministic; the result is null when no voucher
            // matches.
            return await db.Comprobantes.AsNoTracking()
                .Where(c => c.Tipo == tipoComprobante
                    && (c.Presup ?? (short)0) == presupVal
                    && (c.Tipcue == tipoCta.Numero || c.Tipcue == tipcueAlt))
                .OrderBy(c => c.Detall)
                .Select(c => c.Codigo).FirstOrDefaultAsync(cancellationToken);
        }

        // Movimientos de la cuenta que afectan saldo (comprobantes con Afesal, no anulados), en orden
        // de fecha y asiento; el saldo acumulado se arma sobre todos, y el rango se aplica al listar.
        // Tipo es 1 para los de signo "+" (van al debe en deudores) y 2 para los de signo "-";
        // Tipcom es el tipo del comprobante (1 Ventas, 2 Compras, 4 Cobros, 5 Pagos, ...).
        private static async Task<List<MovimientoRaw>> CargarMovimientosRawAsync(SabioDbContext.SabioDbContext db, MovimientosCtaCteFiltrosDTO filtros, CancellationToken cancellationToken)
        {
            // The upper bound is exclusive on the day after FecHst, so movements at any time on
            // FecHst are included. There is no lower bound because the running balance needs all
            // earlier movements.
            DateTime hasta = filtros.FecHst.Date.AddDays(1);
            var query = from m in db.Movcontables.AsNoTracking()
                        join c in db.Comprobantes.AsNoTracking() on m.Compro equals c.Codigo
                        join a in db.Asientos.AsNoTracking() on m.Asient equals a.Numero into asientos
                        from a in asientos.DefaultIfEmpty()
                        where m.Ctacte == filtros.CtaCte && c.Afesal && m.Fecanu == null && m.Fecha < hasta
                        select new
                        {
                            m = new { m.Asient, m.Fecha, Compro = m.Compro ?? "", Nrocom = m.Nrocom ?? "", Observ = m.Observ ?? "", m.Moneda, m.Tasa, m.Fecven, m.Neto1, m.Neto2, m.Nograb, m.Total, m.Efecti, m.Cheque, m.Tarcre, m.Tardeb, m.Tranfe, m.Totret },
                            c.Tipo, Signo = c.Signo ?? "+", FecAsi = a != null ? (DateTime?)a.Fecha : null, Concep = a != null ? a.Concep ?? "" : "", Presup = a != null ? a.Presup : null
                        };
            // Same toggles as the cheque queries: only one of Presup/Reales on filters, both or none shows all.
            if (filtros.Presup && !filtros.Reales) query = query.Where(x => x.Presup == true);
            else if (filtros.Reales && !filtros.Presup) query = query.Where(x => x.Presup != true);
            // Date then entry number fixes the order in which ConsultarAsync accumulates the
            // running balance.
            var filas = await query.OrderBy(x => x.m.Fecha).ThenBy(x => x.m.Asient).ToListAsync(cancellationToken);
            // Compro joins the code and the number with a space and trims the result, so a missing
            // number leaves only the code; null amounts become 0.
            return filas.Select(x => new MovimientoRaw
            {
                Asient = x.m.Asient, FecAsi = x.FecAsi, FechaOperacion = x.m.Fecha, Concepto = (x.Concep ?? "").Trim(),
                Compro = $"{x.m.Compro?.Trim()} {x.m.Nrocom}".Trim(), Observ = x.m.Observ, Tipo = (short)(x.Signo == "-" ? 2 : 1), Tipcom = x.Tipo,
                Signo = x.Signo ?? "+", Moneda = x.m.Moneda, Tasa = x.m.Tasa ?? 0, Fecven = x.m.Fecven,
                Neto1 = x.m.Neto1 ?? 0, Neto2 = x.m.Neto2 ?? 0, Nograb = x.m.Nograb ?? 0, MontoBase = x.m.Total,
                Efecti = x.m.Efecti ?? 0, Cheque = x.m.Cheque ?? 0, Tarcre = x.m.Tarcre ?? 0, Tardeb = x.m.Tardeb ?? 0, Tranfe = x.m.Tranfe ?? 0, Totret = x.m.Totret ?? 0
            }).ToList();
        }

        // Cheques de la cuenta en cartera (estado 1) que vencen desde hoy menos "dias", propios o de
        // terceros (Tercer 1); una fila por cheque, la de mayor asiento.
        private static async Task<decimal> ObtenerChequesPendientesInternalAsync(SabioDbContext.SabioDbContext db, int ctaCte, bool terceros, int dias, CancellationToken cancellationToken)
        {
            // With the default dias of 2, a cheque that matured two days before today still
            // counts, and an older one doesn't.
            DateTime fechaLimite = DateTime.Today.AddDays(-dias);
            short tercer = (short)(terceros ? 1 : 0);
            // Cheques are tied to the account through any entry that has a movement on it; this
            // query isn't materialized, so Contains runs inside the cheque query.
            var asientosCuenta = db.Movcontables.AsNoTracking().Where(m => m.Ctacte == ctaCte).Select(m => m.Asient);
            // The state and date filters run before grouping, so the row kept for each cheque is
            // the qualifying one with the highest entry, then the latest state date.
            var filas = await db.V_Cheques3_1.AsNoTracking()
                .Where(v => asientosCuenta.Contains(v.Asient) && v.Numest == 1 && v.Fecven >= fechaLimite && (v.Tercer ?? 0) == tercer)
                .GroupBy(v => v.Numint)
                .Select(g => g.OrderByDescending(v => v.Asient).ThenByDescending(v => v.Fecest).First())
                .ToListAsync(cancellationToken);
            // Missing amounts count as 0, and an empty result sums to 0.
            return filas.Sum(v => v.Monto ?? 0);
        }

        private async Task<decimal> ConvertirMonedaAsync(SabioDbContext.SabioDbContext db, decimal monto, short monMov, short amon, decimal tasa, DateTime fecha, CancellationToken cancellationToken)
        {
            // No target currency, or a movement already in it, returns the amount unchanged.
            if (amon <= 1 || monMov == amon) return monto;
            if (monMov == amon && tasa != 0) return monto / tasa;
            // It first tries a quote of the target currency against the movement's currency and
            // multiplies: 1000 at 0.5 gives 500. If that fails it divides by the reverse quote,
            // and with neither quote the amount is returned unconverted.
            decimal? t1 = await ObtenerTasaAsync(db, amon, monMov, fecha, cancellationToken); if (t1.HasValue && t1.Value != 0) return monto * t1.Value;
            decimal? t2 = await ObtenerTasaAsync(db, monMov, amon, fecha, cancellationToken); if (t2.HasValue && t2.Value != 0) return monto / t2.Value;
            return monto;
        }

        /// <summary>
        /// Takes the most recent quote dated on or before fecha for the currency pair; callers
        /// treat null and zero alike as no quote.
        /// </summary>
        private static async Task<decimal?> ObtenerTasaAsync(SabioDbContext.SabioDbContext db, short respec, short moneda, DateTime fecha, CancellationToken cancellationToken)
            => await db.Cotizaciones.AsNoTracking().Where(c => c.Respec == respec && c.Moneda == moneda && c.Fecha <= fecha)
                .OrderByDescending(c => c.Fecha).Select(c => c.Tasa).FirstOrDefaultAsync(cancellationToken);
    }
}
