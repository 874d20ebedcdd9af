/*
 * Builds the detail view of a cash-register shift. ConsultarDetalleAsync opens its own context and
 * first loads the shift summary, because its movement number feeds every later step. It then
 * computes system cash, builds the body rows, appends the pending included operations and
 * assembles totals, summary and payment data into one response. The two static helpers each read
 * rows for a shift, apply the same in-memory real/budget filter, then collapse duplicates before
 * shaping DTOs.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Joins card rows to journal lines on (Asient, Reglon) = (Numero, Reglon), keeping only
        /// rows for this shift with Numest 1, and returns one transfer line per Numint.
        /// </summary>
        private static async Task<List<CajasTraspasoLineaDTO>> GetTraspasosLineasAsync(SabioDbContext.SabioDbContext db, int nroTurno, bool soloReales, bool soloPresup)
        {
            List<CajasTraspasoLineaDTO> resultado;

            var q =
                from t in db.V_Tarjetas.AsNoTracking()
                join d in db.Detasientos.AsNoTracking()
                    on new { t.Asient, t.Reglon } equals new { d.Numero, d.Reglon }
                where t.Movcaj == (int?)nroTurno && t.Numest == 1
                select new
                {
                    d.Cuenta,
                    t.Descri,
                    t.Autori,
                    t.Numtar,
                    t.Titula,
                    t.Tippag,
                    t.Fecha,
                    t.Monto,   
                    t.Numint,
                    t.Numest,
                    t.Presup
                };

            // Rows are loaded before filtering, so the real/budget split runs in memory. When both
            // flags are equal (both true or both false), nothing is filtered. Otherwise soloPresup
            // keeps rows whose Presup is non-zero, and soloReales keeps zero or null ones.
            var lista = await q.ToListAsync();

            //Filtrado posterior
            if (soloReales != soloPresup)
                lista = lista.Where(t => soloPresup ? (t.Presup ?? 0) != 0 : (t.Presup ?? 0) == 0).ToList();

            // Grouping by Numint keeps the first joined row per card operation, so several journal
            // lines for one operation yield a single line; which Cuenta survives follows query
            // order. Descri "VISA", Numtar "12", Titula "AB" gives "VISA- Nº 12-AB"; Trim applies
            // only to the whole string, while the view fields are trimmed one by one.
            resultado =
                lista.GroupBy(t => t.Numint)
                   .Select(g => g.First())
                   .OrderBy(t => t.Descri, StringComparer.OrdinalIgnoreCase)
                   .ThenBy(t => t.Numint)
                   .Select(t => new CajasTraspasoLineaDTO
                   {
                       //Cuenta
                       TipCon = 3,
                       Cuenta = t.Cuenta ?? string.Empty,

                       //Descri
                       Descri = $"{t.Descri ?? ""}- Nº {t.Numtar ?? ""}-{t.Titula ?? ""}".Trim(),

                       //Monto                  
                       Monto = t.Monto ?? 0,

                       NumInt = t.Numint,
                       NumEst = t.Numest,

                       //Vista
                       Entidad = (t.Descri ?? string.Empty).Trim(),
                       Numero = (t.Numtar ?? string.Empty).Trim(),
                       Autori = (t.Autori ?? string.Empty).Trim(),
                       TipoPago = (t.Tippag ?? string.Empty).Trim(),
                       Fecha = t.Fecha,
                       Titular = (t.Titula ?? string.Empty).Trim()

                   }).ToList();

            return resultado;
        }

        /// <summary>
        /// Every lookup tolerates a missing summary by using 0 as the movement number and zero
        /// amounts, so an unknown shift still returns a response of zeros and nulls.
        /// </summary>
        public async Task<CajasDetalleConsultaDTO> ConsultarDetalleAsync( CajasDetalleFiltrosDTO filtros)
        {
            using (var db = new SabioDbContext.SabioDbContext())
            {
                var (r, fr, cajero) = await ObtenerResumenConFechaRealYCajeroAsync(db, filtros.nroTurno);

                //Fecha real del TURNO (NO de la operación incluida)
                string? fechaRealStr = fr?.ToString("yyyy-MM-dd");
                // Only a shift whose real date is today or later can be applied; a null date gives
                // false.
                bool puedeAplicar = fr.HasValue && fr.Value.Date >= DateTime.Today;

                //Sistema (STOCK)
                var (efectivoEnCaja, saldoEnCaja) = await ObtenerEfectivoPorCajaAsync( r?.Nromov ?? 0, filtros.soloReales, filtros.soloPresup, excluirAperturasConSaldoCero: true);
                // Previous system balance is the summary's Efecto minus the cash counted in the
                // registers, e.g. 1000 - 250 = 750.
                var saldoPrevSistema = (r?.Efecto ?? 0m) - saldoEnCaja;

                //Filas del cuerpo (turno con saldo inicial y totales)
                var filas = await ConstruirFilasCuerpoAsync(db, filtros.nroTurno, r, saldoPrevSistema, filtros.soloReales, filtros.soloPresup);

                //Se anexan las operaciones a incluir que aún NO estan en MovCajas (Ingresos/Egresos/Traspasos)
                var ordenAnterior = filas.FirstOrDefault()?.Nromov ?? 0;
                // Operations are added to the same filas list. The first row's Nromov (or 0 when
                // the body is empty) is read before this call and passed as the preceding order.
                await AnexarOperacionesIncluidasAsync(db, filas, filtros.cajaOrigenId, filtros.cajaDestinoId, filtros.pagoID, filtros.soloReales, filtros.soloPresup, ordenAnterior);
                        
                // REAL (Total anterior) = Resumen.Efectivo + Resumen.Otrosben
                var (otrosReal, _) = await ObtenerOtrosPorTurnoAsync(db, r?.Nromov ?? 0, r?.Efecto ?? 0m, filtros.soloReales, filtros.soloPresup);
                // Only the first value of the tuple above is used; the real previous total is cash
                // plus other benefits from the summary.
                var totalAnteriorReal = (r?.Efectivo ?? 0m) + (r?.Otrosben ?? 0m);

                // When pagoID matches nothing, PagoId and Pago in the response are null.
                // SaldoSistemaCaja below is read after the append, from whatever row is then
                // first, and falls back to saldoPrevSistema for an empty list. NroAnterior uses
                // Nromov - 1 only if that movement exists, else the current number. Recibos is
                // Efecto minus Otrosben.
                var cuentaONombre = await BuscarCuentaPorNombreAsync(db, filtros.pagoID);


                //Respuesta
                return new CajasDetalleConsultaDTO
                {
                    Detalle = filas,
                    Totales = new CajasDetalleConsultaDTO_Totales
                    {
                        TotalAnteriorReal = totalAnteriorReal,
                        SaldoSistemaCaja = filas.FirstOrDefault()?.SaldoAnterior ?? saldoPrevSistema,
                        EfectivoSistema = Math.Round(efectivoEnCaja, 2, MidpointRounding.AwayFromZero),
                        Destino = filtros.cajaDestinoId ?? 0
                    },
                    Resumen = new CajasTurnoResumenDTO
                    {
                        NroActual = r?.Nromov ?? 0,
                        NroAnterior = (await ExistAsync(db, (r?.Nromov ?? 0) - 1)) ? r!.Nromov - 1 : r?.Nromov ?? 0,
                        Fecha = r?.Fecha,
                        Total = totalAnteriorReal,
                        Efectivo = r?.Efectivo ?? 0,
                        Otrosben = r?.Otrosben ?? 0,
                        Otros = otrosReal,
                        Recibos = (r?.Efecto ?? 0m) - (r?.Otrosben ?? 0m),
                        OK = r?.Chequeok ?? 0,
                        Pendientes = r?.Chequener ?? 0,
                        CajeroId = r?.Cajero ?? 0,
                        Cajero = cajero,
                        FechaReal = fechaRealStr,
                        PuedeAplicar = puedeAplicar
                    },
                    Pagos = new CajasTurnoPagoDTO
                    {
                        PagoId = (int?)cuentaONombre?.Codigo,
                        Pago = cuentaONombre?.DescripcionCuenta
                    }
                };
            }
        }

        /// <summary>
        /// Nets register movements per account for one shift. nroCaja 0 means every register.
        /// Zero-net accounts are dropped unless conSaldoCero is true.
        /// </summary>
        private static async Task<List<EfectivoCaja>> GetEfectivoCajasAsync(
            SabioDbContext.SabioDbContext db,
            int nroTurno,
            short nroCaja,
            bool soloPresup,
            bool conSaldoCero,
            bool soloReales)
        {
            List<EfectivoCaja> resultado;

            // Detalle de asientos (tabla MOVCAJ) filtrados por turno/caja
            var detQuery =
                from m in db.Movcajas.AsNoTracking()
                join c in db.Cajas.AsNoTracking() on m.Codcaja equals c.Id
                where m.Numero == nroTurno && (nroCaja == 0 || c.Id == nroCaja)
                select new
                {
                    // Null amounts become 0 and a null Presup counts as real, so later sums and
                    // the real/budget filter never meet nulls.
                    Cuenta = m.Cuenta,
                    Descri = m.Descri,
                    Tipcon = m.Tipcon,
                    Ingreso = m.Ingreso ?? 0m,
                    Egreso = m.Egreso ?? 0m,
                    Presup = m.Presup ?? false
                };

            // Same rule as the card query: equal flags keep everything, soloReales keeps
            // non-budget rows, soloPresup keeps budget rows.
            var det = await detQuery.ToListAsync();

            //Filtrado posterior
            if (soloReales != soloPresup)
                det = det.Where(t => soloReales ? !t.Presup : t.Presup).ToList();

            // Mapeo a DTO interno (LINQ a objetos)
            resultado = det
                .Select(t => new EfectivoCaja
                {
                    Cuenta = (t.Cuenta ?? string.Empty).Trim(),
                    Descri = (t.Descri ?? string.Empty).Trim(),
                    Tipcon = t.Tipcon,
                    Ingreso = t.Ingreso,
                    Egreso = t.Egreso
                })
                .ToList();

            // Eliminar duplicados coherentes por (Cuenta+Descri+Sentido+montos)
            resultado = resultado
                .GroupBy(t => new { t.Cuenta, t.Descri, t.Tipcon, t.Ingreso, t.Egreso })
                .Select(g => g.First())
                .ToList();

            //Neto = Ingreso - Egreso (por caja y turno)
            resultado = resultado
                .GroupBy(t => t.Cuenta, StringComparer.OrdinalIgnoreCase)
                .Select(g => new EfectivoCaja
                {
                    Cuenta = g.First().Cuenta,
                    Descri = g.First().Descri,
                    Tipcon = 6,
                    Ingreso = g.Sum(x => x.Ingreso - x.Egreso),
                    Egreso = 0m
                })
                .OrderBy(t => t.Cuenta, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Sin saldo cero: se omiten las cajas con neto cero
            if (!conSaldoCero)
                resultado = resultado.Where(t => t.Ingreso != 0m).ToList();

            // Sort local para Neto Turno
            resultado = resultado
                .OrderBy(t => t.Cuenta, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Rows with identical account, description, type and amounts were merged before
            // netting, so two equal movements count once. Each account is then one row with Tipcon
            // 6, where Ingreso holds the net and may be negative: income 500 and expense 200 give
            // Ingreso 300, Egreso 0. Accounts are matched ignoring case. An empty list is returned
            // when the shift has no movements.
            return resultado;
        }

    }
}
