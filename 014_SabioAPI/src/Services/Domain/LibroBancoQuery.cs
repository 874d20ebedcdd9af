/*
 * Builds the read-only query for the Libro Banco report and turns its rows into DTOs.
 * CrearQueryBase joins Movbancos to Codbancos and Asientos and applies the optional filters.
 * Proyectar then adds lookups from related tables. Once the caller runs the query, MapearFila
 * shapes each row in memory. Nothing is executed until the projected query is enumerated.
 */
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace SabioAPI.Services.Domain
{
    internal static class LibroBancoQuery
    {
        internal static IQueryable<LibroBancoJoinRow> CrearQueryBase(
            SabioDbContext.SabioDbContext db,
            short cuentaBancaria, int conciliado, int operadorMovimiento, int movimiento, int centroCosto)
        {
            // These are inner joins, so a Movbancos row with no Codbancos match on Tipmov, or no
            // Asientos match on Asient, is left out. AsNoTracking keeps the rows out of change
            // tracking.
            var query = db.Movbancos.AsNoTracking()
                .Join(db.Codbancos.AsNoTracking(), m => m.Tipmov, t => t.Numero, (m, t) => new { m, t })
                .Join(db.Asientos.AsNoTracking(), h => h.m.Asient, a => a.Numero, (h, a) => new LibroBancoJoinRow { M = h.m, T = h.t, A = a });

            // A value of zero or below means every account is included.
            if (cuentaBancaria > 0)
                query = query.Where(r => r.M.Numero == cuentaBancaria);

            // Reporte VB6: Conciliado 0 = NO CON, 1 = SOLO CON, 2 = TODOS.
            if (conciliado == 0) query = query.Where(r => r.M.Feccon == null);
            else if (conciliado == 1) query = query.Where(r => r.M.Feccon != null);

            // Reporte VB6: Operador 0 = Igual Que, 1 = Diferente a, 2 = Mayor que, 3 = Menor que.
            if (movimiento > 0)
            {
                // This runs only when movimiento is above zero. Any operator outside 1 to 3 falls
                // back to equality, so operator 0 or 7 with movimiento 5 keeps only rows where
                // Tipmov is 5.
                query = operadorMovimiento switch
                {
                    1 => query.Where(r => r.M.Tipmov != movimiento),
                    2 => query.Where(r => r.M.Tipmov > movimiento),
                    3 => query.Where(r => r.M.Tipmov < movimiento),
                    _ => query.Where(r => r.M.Tipmov == movimiento)
                };
            }

            // This keeps a movement only if at least one Detasientos line with the same entry
            // number and line has that cost centre. The casts make both sides of each comparison
            // the same type.
            if (centroCosto > 0)
                query = query.Where(r => db.Detasientos.Any(d =>
                    d.Numero == r.M.Asient &&
                    (int)d.Reglon == (int)r.M.Reglon &&
                    (int?)d.Cencos == centroCosto));

            // The query is still unexecuted, so the caller can compose more clauses onto it before
            // Proyectar.
            return query;
        }

        internal static IQueryable<LibroBancoFilaInterna> Proyectar(
            SabioDbContext.SabioDbContext db,
            IQueryable<LibroBancoJoinRow> query)
        {
            // Each lookup below is a correlated subquery inside the same SQL statement.
            // FirstOrDefault yields the type's default when nothing matches, so a movement with no
            // check gets null check numbers. TieneComprobante is false when no Movcontables row
            // shares the entry.
            return query.Select(r => new LibroBancoFilaInterna
            {
                Asient = r.M.Asient,
                Reglon = r.M.Reglon,
                NumeroCuenta = r.M.Numero,
                Fecha = r.M.Fecha,
                FecAsi = r.A.Fecha,
                FecVen = r.M.Fecven,
                NumMov = r.M.Tipmov,
                NombreMov = r.T.Nombre,
                Signo = r.T.Signo,
                CuentaContable = r.T.Cuenta,
                Monto = r.M.Monto,
                Observ = r.M.Observ,
                Nrocom = r.M.Nrocom,
                Feccon = r.M.Feccon,
                Mescon = r.M.Mescon,
                Anicon = r.M.Anicon,
                Extcon = r.M.Extcon,
                Alicuo = r.M.Alicuo,
                Tasa = db.Detasientos.Where(d => d.Numero == r.M.Asient && (int)d.Reglon == (int)r.M.Reglon).Select(d => d.Tasa).FirstOrDefault(),
                Centro = db.Detasientos.Where(d => d.Numero == r.M.Asient && (int)d.Reglon == (int)r.M.Reglon).OrderBy(d => d.Reglon).Select(d => d.Cencos).FirstOrDefault(),
                Presup = r.A.Presup,
                Oculta = r.A.Oculta,
                NumeroChequePropio = db.Movchequespro.Where(x => x.Asient == r.M.Asient && (int)x.Reglon == (int)r.M.Reglon).Select(x => x.Numero).FirstOrDefault(),
                NumeroChequeTercero = db.Movcheques3.Join(db.Cheques3, mc => mc.Numint, c3 => c3.Numint, (mc, c3) => new { mc, c3 })
                    .Where(h => h.mc.Asient == r.M.Asient && (int)h.mc.Reglon == (int)r.M.Reglon)
                    .Select(h => h.c3.Numero)
                    .FirstOrDefault(),
                NrocomContable = db.Movcontables.Where(x => x.Asient == r.M.Asient).Select(x => x.Nrocom).FirstOrDefault(),
                TieneComprobante = db.Movcontables.Any(x => x.Asient == r.M.Asient),
                CodCom    = db.Movcontables.Where(x => x.Asient == r.M.Asient).Select(x => x.Compro).FirstOrDefault(),
                TipoComprobante = db.Movcontables
                    .Join(db.Comprobantes, mc => mc.Compro, c => c.Codigo, (mc, c) => new { mc, c })
                    .Where(h => h.mc.Asient == r.M.Asient)
                    .Select(h => h.c.Tipo)
                    .FirstOrDefault()
            });

        }

        internal static LibroBancoFilaDTO MapearFila(LibroBancoFilaInterna f)
        {
            // Only the first 10 characters are kept, so "TRANSFERENCIA" becomes "TRANSFEREN" and
            // Movimi becomes "TRANSFEREN-" followed by Observ.
            var movimiento = f.NombreMov.Length > 10 ? f.NombreMov[..10] : f.NombreMov;
            // Only a "-" sign counts as a debit. A Monto of 150 with "-" gives Debe 150 and Haber
            // 0, and any other sign, including null, puts the 150 in Haber.
            var esDebe = f.Signo == "-";

            // For NumChe, the own check number is used first, then the third-party check number.
            // Next comes Nrocom if it is not blank, and otherwise the accounting Nrocom. Null
            // Presup and Oculta become false, and a blank CodCom becomes null, while other codes
            // are trimmed.
            return new LibroBancoFilaDTO
            {
                Asient    = f.Asient,
                Reglon    = f.Reglon,
                NumeroCuenta   = f.NumeroCuenta,
                Fecha     = f.Fecha,
                FecAsi    = f.FecAsi,
                FecVen    = f.FecVen,
                NumMov    = f.NumMov,
                Movimi    = movimiento + "-" + f.Observ,
NumChe    = f.NumeroChequePropio?.ToString()
    ?? f.NumeroChequeTercero?.ToString()
                ?? (!string.IsNullOrWhiteSpace(f.Nrocom) ? f.Nrocom : f.NrocomContable),
                Debe      = esDebe ? f.Monto : 0m,
                Haber     = esDebe ? 0m : f.Monto,
                Signo     = f.Signo,
                Cuenta    = f.CuentaContable,
                Monto     = f.Monto,
                Observ    = f.Observ,
                Nrocom    = f.Nrocom,
                Concil    = f.Feccon.HasValue,
                FecCon    = f.Feccon,
                ExtCon    = f.Extcon,
                MesCon    = f.Mescon,
                AniCon    = f.Anicon,
                Alicuo    = f.Alicuo,
                Tasa      = f.Tasa,
                Centro    = f.Centro,
                Presup    = f.Presup ?? false,
                Oculta    = f.Oculta ?? false,
                TieneComprobante = f.TieneComprobante,
                CodCom = string.IsNullOrWhiteSpace(f.CodCom) ? null : f.CodCom.Trim(),
                TipoComprobante   = f.TipoComprobante
            };
        }
    }
}
