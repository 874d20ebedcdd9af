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
    }
}
