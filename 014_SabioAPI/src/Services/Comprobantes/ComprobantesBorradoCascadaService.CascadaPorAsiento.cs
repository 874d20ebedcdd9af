/*
 * Undoes the payment records tied to one accounting entry number. It works through third-party
 * cheques, own cheques, coupons, bank movements and withholdings in that order. It stops with a
 * Spanish message at the first cheque, own cheque or coupon that a higher-numbered entry has since
 * moved, and returns null once every step has run. Changes go straight to the database through
 * bulk deletes and updates.
 */
namespace SabioAPI.Services.Comprobantes
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using SabioAPI.Interfaces;

    public partial class ComprobantesBorradoCascadaService : IComprobantesBorradoCascadaService
    {
        public async Task<string?> BorrarCascadaPorAsientoAsync(
            SabioDbContext.SabioDbContext db,
            int asient)
        {
            // The join is there so the message can show the cheque number and not only its
            // internal id.
            var parMovC = await db.Movcheques3.AsNoTracking()
                .Join(db.Cheques3.AsNoTracking(), m => m.Numint, c => c.Numint, (m, c) => new { m, c })
                .Where(x => x.m.Asient == asient)
                .Select(x => new { x.m.Numint, x.c.Numero })
                .ToListAsync();
            var idsMov = parMovC;
            // One entry can hold several movements of the same cheque, so each cheque is checked
            // and deleted once.
            foreach (var par in idsMov.DistinctBy(c => c.Numint))
            {
                int psCh = par.Numint;
                int psNum = par.Numero;
                // This entry's own rows match, so the max is at least asient. Any other value
                // means a later entry moved the cheque: movements on entries 100 and 105 block
                // undoing 100.
                if ((await db.Movcheques3.AsNoTracking()
                    .Where(m => m.Numint == psCh)
                    .MaxAsync(m => m.Asient)) != asient)
                {
                    return $"El cheque {psNum} ya fue utilizado en otro comprobante: primero deshacé ese movimiento.";
                }

                // The count is taken before the delete. A count of 1 means this entry held the
                // cheque's only movement, so the cheque row goes too.
                int psr = await db.Movcheques3.AsNoTracking().CountAsync(m => m.Numint == psCh);
                await db.Movcheques3.Where(m => m.Asient == asient && m.Numint == psCh).ExecuteDeleteAsync();
                if (psr <= 1)
                    await db.Cheques3.Where(c => c.Numint == psCh).ExecuteDeleteAsync();
            }

            var parMovP = await db.Movchequespro.AsNoTracking()
                .Where(m => m.Asient == asient)
                .ToListAsync();
            foreach (var cp in parMovP)
            {
                var psr = await db.Movchequespro.AsNoTracking()
                               .Where(m => m.Cheque == cp.Cheque && m.Numero == cp.Numero)
                               .MaxAsync(m => m.Asient);
                if (psr != asient)
                {
                    return $"El cheque propio {cp.Numero} ya fue utilizado en otro comprobante: primero deshacé ese movimiento.";
                }
                // Own cheques are kept, not deleted: each matching movement row gets state 7 and
                // the current time.
                await db.Movchequespro
                    .Where(m => m.Asient == asient && m.Cheque == cp.Cheque && m.Numero == cp.Numero
                            && m.Reglon == cp.Reglon)
                    .ExecuteUpdateAsync(u => u
                        .SetProperty(m => m.Estado, (short)7)
                        .SetProperty(m => m.Fecha, DateTime.Now));
            }

            var ids = await db.Movcupones.AsNoTracking()
                .Where(m => m.Asient == asient).Select(m => m.Numint).Distinct().ToListAsync();
            foreach (int numint in ids)
            {
                // Same latest-entry check as for cheques, done per coupon id.
                if ((await db.Movcupones.AsNoTracking().Where(m => m.Numint == numint).MaxAsync(m => m.Asient))
                    != asient)
                {
                    return $"El cupón {numint} ya fue utilizado en otro comprobante (liquidado o entregado): primero deshacé ese movimiento.";
                }
                int psr = await db.Movcupones.AsNoTracking().CountAsync(m => m.Numint == numint);
                await db.Movcupones.Where(m => m.Numint == numint && m.Asient == asient).ExecuteDeleteAsync();
                if (psr <= 1)
                    await db.Cupones.Where(c => c.Numint == numint).ExecuteDeleteAsync();
            }

            await db.Movbancos.Where(m => m.Asient == asient).ExecuteDeleteAsync();

            var psRetenciones = await db.Detretenciones.AsNoTracking()
                .Where(r => r.Asient == asient).Select(r => r.Numint).ToListAsync();
            // Rows in Detretmov point at withholding ids, so they are deleted before those ids'
            // rows.
            if (psRetenciones.Count > 0)
                await db.Detretmov.Where(d => psRetenciones.Contains(d.Numret)).ExecuteDeleteAsync();
            await db.Detretenciones.Where(r => r.Asient == asient).ExecuteDeleteAsync();

            return null;
        }
    }
}
