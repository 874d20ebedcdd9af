using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tableros;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Lee de V_CHEQUES3 los cheques del turno (NUMEST = 1) que no tienen un
        /// movimiento posterior en MOVCHEQ3, uno por NUMINT, ordenados por vencimiento.
        /// </summary>
        private static async Task<List<CajasTraspasoLineaDTO>> LeerChequesPendientesAsync(
            SabioDbContext.SabioDbContext db, int nroTurno, bool soloReales, bool soloPresup)
        {
            // A check stays at the desk only while no MOVCHEQ3 row for the same NUMINT has a
            // higher Asient. Any later entry means it was moved on and drops out here.
            var query = db.V_Cheques3_1.AsNoTracking()
                .Where(c => c.Nromov == nroTurno && (int)c.Numest == 1
                    && !db.Movcheques3.Any(m => m.Numint == c.Numint && m.Asient > c.Asient));

            var rows = await query
                .Select(c => new
                {
                    c.Cuenta,
                    c.Nomban,
                    c.Numero,
                    c.Fecha,
                    c.Fecven,
                    c.Nommon,
                    c.Titula,
                    c.Monto,
                    c.Numint,
                    c.Numest,
                    c.Espres
                })
                .ToListAsync();

            // Applied only when exactly one flag is set. When both flags are true or both are
            // false, every row is kept, so "both" means the same as "neither".
            if (soloReales != soloPresup)
            {
                // Espres equal to 1 marks a budgeted item. Any other value, including null, counts
                // as real.
                rows = rows.Where(c => soloPresup ? c.Espres == 1 : c.Espres != 1).ToList();
            }

            // The view can return several rows per NUMINT. First() keeps an arbitrary one, because
            // the rows carry no ordering before grouping. ThenBy on NUMINT keeps checks with equal
            // due dates in a stable order.
            return rows
                .GroupBy(c => c.Numint)
                .Select(g => g.First())
                .OrderBy(c => c.Fecven)
                .ThenBy(c => c.Numint)
                .Select(c => new CajasTraspasoLineaDTO
                {
                    TipCon = 2,
                    Cuenta = c.Cuenta ?? string.Empty,
                    Descri = $"{c.Nomban ?? ""}- Nº {c.Numero}-{c.Titula ?? ""}".Trim(),
                    Monto = c.Monto.GetValueOrDefault(),
                    NumInt = c.Numint,
                    NumEst = c.Numest,
                    Entidad = (c.Nomban ?? string.Empty).Trim(),
                    Numero = c.Numero.ToString(CultureInfo.InvariantCulture),
                    Fecha = c.Fecha,
                    FecVen = c.Fecven,
                    NomMon = (c.Nommon ?? string.Empty).Trim(),
                    Titular = (c.Titula ?? string.Empty).Trim()
                })
                .ToList();
        }

        /// <summary>
        /// Cupones de tarjeta en cartera del turno: su último movimiento en MOVCUPONES (mayor Asient)
        /// es de este turno con estado 1, como los cheques de LeerChequesPendientesAsync; la cuenta
        /// sale del renglón del asiento (DETASIENTOS) y lo presupuestario de ASIENTOS.PRESUP.
        /// </summary>
        private static async Task<List<CajasTraspasoLineaDTO>> ConsultarCuponesPorTurnoAsync(
            SabioDbContext.SabioDbContext db, int nroTurno, bool soloReales, bool soloPresup)
        {
            var rows = await (from m in db.Movcupones.AsNoTracking()
                              where m.Caja == nroTurno && m.Estado == 1
                                  && !db.Movcupones.Any(x => x.Numint == m.Numint && x.Asient > m.Asient)
                              join c in db.Cupones.AsNoTracking() on m.Numint equals c.Numint
                              join d in db.Detasientos.AsNoTracking() on new { N = m.Asient, R = m.Reglon } equals new { N = d.Numero, R = d.Reglon }
                              join a in db.Asientos.AsNoTracking() on m.Asient equals a.Numero
                              join t in db.Tarjetas.AsNoTracking() on c.Tarjet equals (short?)t.Numero into tj
                              from t in tj.DefaultIfEmpty()
                              select new { d.Cuenta, Tarjeta = t != null ? t.Descri : null, c.Numtar, c.Autori, c.Titula, c.Monto, c.Numint, m.Estado, m.Fecha, a.Presup })
                .ToListAsync();

            // Igual que en los cheques: el filtro sólo corre cuando se pide uno solo de los dos.
            if (soloReales != soloPresup)
            {
                rows = rows.Where(c => soloPresup ? c.Presup == true : c.Presup != true).ToList();
            }

            return rows
                .GroupBy(c => c.Numint)
                .Select(g => g.First())
                .OrderBy(c => c.Numint)
                .Select(c => new CajasTraspasoLineaDTO
                {
                    TipCon = 3,
                    Cuenta = c.Cuenta ?? string.Empty,
                    Descri = $"{c.Tarjeta ?? ""}- Nº {c.Numtar ?? ""}-{c.Titula ?? ""}".Trim(),
                    Monto = c.Monto.GetValueOrDefault(),
                    NumInt = c.Numint,
                    NumEst = c.Estado,
                    Entidad = (c.Tarjeta ?? string.Empty).Trim(),
                    Numero = (c.Numtar ?? string.Empty).Trim(),
                    Autori = (c.Autori ?? string.Empty).Trim(),
                    Fecha = c.Fecha ?? default,
                    Titular = (c.Titula ?? string.Empty).Trim()
                })
                .ToList();
        }

        /// <summary>
        /// Efectivo del turno por cuenta de la caja: neto de los renglones (debe menos haber) de los
        /// asientos del turno en cada cuenta de CTACAJA, con su moneda. Total y Monto arrancan en el
        /// neto. Con valuada sólo quedan las cuentas con saldo distinto de cero.
        /// </summary>
        private static async Task<List<EfectivoCaja>> ConsultarEfectivoPorTurnoAsync(SabioDbContext.SabioDbContext db,
            int nroTurno, short nroCaja, bool soloReales, bool soloPresup, bool valuada)
        {
            List<CtaDestinoCaja> ctas = await ConsultarCtasDestinoAsync(db, nroCaja);
            var movs = await (from x in db.Asixcaja.AsNoTracking()
                              where x.Nromov == nroTurno
                              join a in db.Asientos.AsNoTracking() on x.Asient equals a.Numero
                              join d in db.Detasientos.AsNoTracking() on a.Numero equals d.Numero
                              select new { d.Cuenta, d.Tipo, d.Monto, a.Presup }).ToListAsync();

            // Igual que en los cheques: el filtro sólo corre cuando se pide uno solo de los dos.
            if (soloReales != soloPresup)
                movs = movs.Where(m => soloPresup ? m.Presup == true : m.Presup != true).ToList();

            List<EfectivoCaja> efectivo = ctas.Select(c =>
            {
                decimal total = RedondearMonto(movs.Where(m => (m.Cuenta ?? string.Empty).Trim() == c.Cuenta.Trim())
                    .Sum(m => m.Tipo == "D" ? m.Monto ?? 0m : -(m.Monto ?? 0m)));
                return new EfectivoCaja(c.Cuenta, c.Descri, c.Moneda, total, total);
            }).ToList();
            return valuada ? efectivo.Where(e => e.Total != 0m).ToList() : efectivo;
        }

        /// <summary>
        /// Cuentas de la caja (CTACAJA) con su moneda y descripción de PLANCUENTAS; Monto arranca
        /// en 0 y lo cargan AplicarCambio o el ingreso de cambio.
        /// </summary>
        private static async Task<List<CtaDestinoCaja>> ConsultarCtasDestinoAsync(SabioDbContext.SabioDbContext db, short nroCaja)
        {
            return await db.Ctacaja.AsNoTracking()
                .Where(c => c.Caja == nroCaja)
                .Join(db.Plancuentas.AsNoTracking(), c => c.Ctacaj, p => p.Cuenta,
                    (c, p) => new CtaDestinoCaja { Cuenta = p.Cuenta, Descri = p.Descri ?? string.Empty, Moneda = p.Moneda })
                .OrderBy(c => c.Moneda).ThenBy(c => c.Cuenta)
                .ToListAsync();
        }
    }
}
