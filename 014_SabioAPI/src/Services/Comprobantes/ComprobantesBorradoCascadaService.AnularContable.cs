/*
 * Cancels or restores a comprobante's accounting entry, identified by its asient number, and
 * returns a message when it refuses or null when it succeeds. Restoring only clears the
 * cancellation date. Cancelling runs phases in order: it reverts stock and current-account values,
 * removes credit-note links, refuses if the entry belongs to a liquidation and releases entries
 * that point to it as their liquidation, then clears serial movements. It then stamps the date and
 * recursively cancels a linked over-billing counter-comprobante. Bulk statements run against the
 * database at once, while the date change lives on the tracked entity and needs the caller to save
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SabioAPI.Interfaces;
using System.Linq;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Implementación de la lógica de borrado en cascada de comprobantes.
    /// Orquesta el borrado de datos relacionados antes de eliminar o anular
    /// un comprobante y su asiento contable asociado.
    /// </summary>
    public partial class ComprobantesBorradoCascadaService : IComprobantesBorradoCascadaService
    {
        /// <summary>
        /// Anula o desanula el asiento contable de un comprobante.
        /// Devuelve un mensaje de error o null si la operación se realizó.
        /// </summary>
        private static async Task<string?> AnularContableAsync(SabioDbContext.SabioDbContext db, int asient, bool anular)
        {
            // 1. Obtener cabecera
            var mov = await db.Movcontables
                .FirstOrDefaultAsync(m => m.Asient == asient);
            // The header is loaded with tracking, so the later Fecanu assignments are recorded by
            // the change tracker.
            if (mov == null)
                return "Comprobante no encontrado.";

            // A non-null Fecanu means the entry is already cancelled, so a repeat request in
            // either direction is rejected.
            if (anular && mov.Fecanu != null)
                return "El comprobante ya está anulado.";
            if (!anular && mov.Fecanu == null)
                return "El comprobante no está anulado.";

            // Restoring undoes none of the cancellation phases below; it only clears the date.
            if (!anular)
            {
                mov.Fecanu = null;
                return null;
            }

            // --- FASE 1: Revertir stock / cuenta corriente ---
            var tipoComp = await db.Comprobantes
                .AsNoTracking()
                .Where(c => c.Codigo == mov.Compro)
                .Select(c => new { c.Tipo, Afestk = (bool?)c.Afestk })
                .FirstOrDefaultAsync();

            // With no matching Comprobantes row, tipo is 0, so neither the purchase branch nor the
            // serials phase runs.
            short tipo = tipoComp?.Tipo ?? 0;
            bool esCompra = tipo is 4 or 5;
            // For example, Forpag 1 with Tarcre 3 counts as a credit sale, while Tarcre null
            // becomes 0 and does not.
            bool esVentaCredito = mov.Forpag == 1 && (mov.Tarcre ?? 0) > 0;
            if (esCompra || esVentaCredito)
            {
                string? errRevert = await RevertirValoresAsync(db, asient);
                if (errRevert != null)
                    return errRevert;

                // Runs only after RevertirValoresAsync reported no error.
                await DesaplicarComoOrigenAsync(db, asient, mov.Compro);
            }

            // --- FASE 2: Desvincular notas de crédito asociadas ---
            await db.Detconxnoconxart
                .Where(d => d.Asient == asient &&
                            d.Oricon == 1)
                .ExecuteDeleteAsync();

            // --- FASE 3: Liquidaciones (Cliente / Proveedor) ---
            var liqdet = await db.Detmovcontables
                .AsNoTracking()
                .Join(db.Movcontables.AsNoTracking(),
                    d => d.Liqpro,
                    liq => (int?)liq.Asient,
                    (d, liq) => new { d.Asient, d.Liqpro, liq.Nrocom })
                .Where(x => x.Asient == asient && x.Liqpro > 0)
                .Select(x => x.Nrocom)
                .FirstOrDefaultAsync();
            // A non-empty value is the Nrocom of the liquidation header whose Asient equals this
            // entry's Liqpro, so cancellation is blocked.
            if (!string.IsNullOrWhiteSpace(liqdet))
                return "No se puede anular porque forma parte de la liquidación " + liqdet.Trim() + ".";

            // If this entry is itself a liquidation, its member details and taxes are released by
            // resetting their Liqpro to 0.
            await db.Detmovcontables
                .Where(d => d.Liqpro == asient)
                .ExecuteUpdateAsync(u => u.SetProperty(d => d.Liqpro, 0));

            await db.Detimpuestos
                .Where(d => d.Liqpro == asient)
                .ExecuteUpdateAsync(u => u.SetProperty(d => d.Liqpro, 0));

            // --- FASE 4: Liquidación X Monto ---
            var liqx = await db.Det_Liquidaciones_X_Monto
                .AsNoTracking()
                .Join(db.Movcontables.AsNoTracking(),
                    dm => dm.Comliq,
                    liq => liq.Asient,
                    (dm, liq) => new { dm.Asient, dm.Comliq, liq.Nrocom })
                .Where(x => x.Asient == asient)
                .Select(x => x.Nrocom)
                .FirstOrDefaultAsync();
            // Same rule for per-amount (consigned) liquidations that include this entry.
            if (!string.IsNullOrWhiteSpace(liqx))
                return "No se puede anular porque forma parte de la liquidación consignada " + liqx.Trim() + ".";

            await db.Det_Liquidaciones_X_Monto
                .Where(dm => dm.Comliq == asient)
                .ExecuteDeleteAsync();

            // --- FASE 5: Seriales ---
            if (tipo == 1 && tipoComp?.Afestk != true)
            {
                // The serial numbers are read before the rows are deleted, because the check
                // afterwards needs them.
                var allNroser = await db.Movserialescontables
                    .AsNoTracking()
                    .Where(m => m.Asient == asient)
                    .Select(m => m.Nroser)
                    .Distinct()
                    .ToListAsync();

                await db.Movserialescontables
                    .Where(m => m.Asient == asient)
                    .ExecuteDeleteAsync();

                string? errSeriales = await SerialesComprobanteHelper.ControlarTrasBorrarAsync(db, allNroser);
                if (errSeriales != null)
                    return errSeriales;
            }

            // --- FASE 6: Marcar el asiento como anulado ---
            mov.Fecanu = DateTime.Now;

            // --- FASE 6b: Sobrefacturación ---
            string? codSobre = await db.Parametros
                .AsNoTracking()
                .Where(p => p.Codigo == "ARTSOBREFA")
                .Select(p => p.Memo1)
                .FirstOrDefaultAsync();
            // The ARTSOBREFA parameter's Memo1 holds the comprobante code used for over-billing
            // counter-entries.
            if (!string.IsNullOrWhiteSpace(codSobre))
            {
                string codigoTrim = codSobre.Trim();
                var mSobre = await db.Movcontables.AsNoTracking()
                    .Where(m => m.Compro == codigoTrim && m.Contra == asient && m.Fecanu == null)
                    .Select(m => m.Asient)
                    .FirstOrDefaultAsync();
                // A result of 0 means no active counter-entry was found, and excluding the entry's
                // own asient keeps the recursion from calling itself.
                if (mSobre > 0 && mSobre != asient)
                {
                    string? errSobre = await AnularContableAsync(db, mSobre, true);
                    if (errSobre != null)
                        return "No se pudo anular el contra-comprobante de sobrefacturación: " + errSobre;
                }
            }

            // Null signals success.
            return null;
        }
    }
}
