/*
 * Builds the pending current-account rows by joining the filtered movements with the pending
 * balance per entry, then optionally dropping accounts whose total balance fails the balance
 * filters. When an optional currency other than 1 is chosen, amounts and balances are converted
 * with a loaded quotation table. Rows are sorted by display name, account, date and entry, and a
 * running balance accumulates per account. Each row also gets its amount split into debit or
 * credit and a day count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cuentas;

namespace SabioAPI.Services
{
	/// <summary>
	/// Consulta y resumen de Cuentas Corrientes
	/// </summary>
    public partial class ConsultaCtaCteService : ServiceErrorBase, IConsultaCtaCteService
    {
        private async Task<List<FilaPendiente>> CargarPendientesAsync(
            SabioDbContext.SabioDbContext db, ConsultaCtaCteFiltrosDTO filtros)
        {
            var mov = Movimientos(db, filtros, EsRoot());

            var pend = SabioAPI.Services.Domain.SaldosCtaCte.Pendientes(db);

            // The inner join drops movements with no matching Asient in the pending set.
            // ToListAsync runs the query here, so all later filtering and sorting happen in
            // memory.
            var conSaldo = await mov
                .Join(pend, m => m.Asient, s => s.Asient, (m, s) => new { M = m, s.Saldo })
                .ToListAsync();

            // Filtros sobre el saldo total de la cuenta.
            if (HayFiltrosDeSaldo(filtros) && conSaldo.Count > 0)
            {
                // Totals are fetched in one call for the distinct accounts in the result. An
                // account missing from the dictionary is checked as if its total were 0.
                Dictionary<int, decimal> saldoCuenta = await SaldoTotalDeCuentasAsync(db, conSaldo.Select(f => f.M.Ctacte).Distinct().ToList());
                conSaldo = conSaldo.Where(f => CumpleFiltrosDeSaldo(filtros, saldoCuenta.GetValueOrDefault(f.M.Ctacte))).ToList();
            }

            // Currency 1 means no conversion: cotiz stays null and stored amounts are used as they
            // are.
            short moneda = filtros.EnMonedaOpcional ? MonedaOpcional(filtros) : (short)1;
            TablaCotizaciones? cotiz = moneda > (short)1
                ? await TablaCotizaciones.CargarAsync(db, moneda) : null;

            DateTime hoy = DateTime.Today;
            var filas = new List<FilaPendiente>(conSaldo.Count);
            // Saldo corrido por cuenta, con los importes ya convertidos.
            int cuentaCorrida = 0;
            decimal saldoCorrido = 0;

            // The running-balance reset below relies on each account's rows being adjacent.
            // Sorting by name and then account keeps them together for rows that share one
            // NombreSp.
            foreach (var f in conSaldo
                .Select(f => new { f.M, Saltot = f.Saldo, NombreSp = NombreComoMovCtaCte(f.M.Nombre, f.M.Telefo, f.M.Movil) })
                .OrderBy(f => f.NombreSp, StringComparer.Ordinal)
                .ThenBy(f => f.M.Ctacte).ThenBy(f => f.M.Fecha).ThenBy(f => f.M.Asient))
            {
                FilaCtaCte m = f.M;
                decimal monto = m.Total ?? 0m;
                // The balance is rounded to 2 decimals before conversion and rounded again when
                // the row is built.
                decimal saldoTotal = Math.Round(f.Saltot, 2);

                if (cotiz != null)
                {
                    monto = cotiz.ConvertirComoMovCtaCte(monto, m.Moneda, m.Tasa ?? 0m, moneda, m.Fecha);
                    saldoTotal = cotiz.ConvertirComoMovCtaCte(saldoTotal, m.Moneda, m.Tasa ?? 0m, moneda, m.Fecha);
                }

                // For example, saldos 100 and -30 on account 5 give running balances of 100 and
                // then 70. The first row of account 6 then restarts from its own saldo.
                if (m.Ctacte != cuentaCorrida) { cuentaCorrida = m.Ctacte; saldoCorrido = 0m; }
                saldoCorrido += saldoTotal;

                // Tipo 1: importe positivo va al DEBE; en los demás, el negativo.
                bool esDebe = m.Tipo == 1 ? monto > 0m : monto < 0m;

                // Los días se cuentan desde el vencimiento o desde la fecha, según el filtro.
                DateTime? diaPago = filtros.DiasVence == 1 ? m.Fecven : m.Fecha;

                // Monto holds the converted amount, while Total keeps the unconverted stored
                // value. Dias is negative for future dates and 0 when the chosen date is null.
                filas.Add(new FilaPendiente
                {
                    Ctacte = m.Ctacte,
                    NombreSp = f.NombreSp,
                    Nombre = (m.Nombre ?? "").Trim(),
                    Telefono = Telefono(m.Telefo, m.Movil),
                    Asient = m.Asient,
                    Fecha = m.Fecha,
                    Fecven = m.Fecven,
                    Concep = ConceptoComoMovCtaCte(m.Compro, m.Nrocom),
                    Compro = (m.Compro ?? "").Trim(),
                    Tipcom = m.Tipcom,
                    Tipo = m.Tipo,
                    Monto = Math.Round(monto, 2),
                    Total = Math.Round(m.Total ?? 0m, 2),
                    Saltot = Math.Round(saldoTotal, 2),
                    Debe = esDebe ? Math.Round(Math.Abs(monto), 2) : 0m,
                    Haber = esDebe ? 0m : Math.Round(Math.Abs(monto), 2),
                    Saldo = Math.Round(saldoCorrido, 2),
                    Observ = m.Observ,
                    Oculta = m.Oculta,
                    Dias = diaPago.HasValue ? (hoy - diaPago.Value.Date).Days : 0,
                });
            }

            return filas;
        }
    }
}
