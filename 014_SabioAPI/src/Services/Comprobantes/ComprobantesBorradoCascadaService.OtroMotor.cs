/*
 * Undoes or reverses the effects of receipts, cancellation documents and ledger entries, working
 * directly on the shared SabioDbContext the caller passes in. Each method returns null on success
 * or a Spanish message when the record it needs is missing. Raw SQL and ExecuteDeleteAsync run
 * against the database immediately. The Fecanu change in BorrarComprobantesCascadaAsync is only
 * tracked, so it takes effect when the caller saves the context.
 * ReconstruirCuponesTraspasaDesdeCancelatorioAsync rebuilds movcupones rows from a cancellation's
 * coupon lines and links them to its ledger entry.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Npgsql;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Comprobantes
{
#pragma warning disable CA1416, S125, S1185
    public partial class ComprobantesBorradoCascadaService : IComprobantesBorradoCascadaService
    {
        public async Task<string> BorrarComprobantesCascadaAsync(int numint, SabioDbContext.SabioDbContext db, bool anular)
        {
            // The tracked entity is loaded first so its Fecanu can be changed. If the number is
            // not found, nothing is deleted.
            var mov = await db.Movnocontables
                .FirstOrDefaultAsync(m => m.Numint == numint);
            if (mov == null)
                return "Comprobante no encontrado.";

            if (anular)
            {
                // The subquery matches detail lines by numero, but the delete filters on their
                // numint. Rows with oricon equal to 1 are kept; a null oricon counts as 0 and is
                // deleted.
                await db.Database.ExecuteSqlRawAsync(
                    "delete from detconxnoconxart where numint in (select numint from detmovnoconart where numero = {0}) and coalesce(oricon, 0) <> 1", numint);

                // Copies each line's own numint into ctrcom. This runs after the delete above,
                // which has already used the same lines in its subquery.
                await db.Database.ExecuteSqlRawAsync(
                    "update detmovnoconart set ctrcom = numint where numero = {0}", numint);
                mov.Fecanu = DateTime.Now;
            }
            else
            {
                // When anular is false, the cancellation date is cleared instead.
                mov.Fecanu = null;
            }

            var comprobante = await db.Comprobantes
                .AsNoTracking()
                .Where(c => c.Codigo == mov.Compro)
                .Select(c => new { c.Tipo, c.Compor })
                .FirstOrDefaultAsync();
            // A receipt counts as cancelling when the SERIALCOM key in its Compor text equals SI,
            // in any letter case.
            bool esCancelatorio = SabioIA.ComporFieldHelper.Parse(comprobante?.Compor)
                .TryGetValue("SERIALCOM", out var serialCom)
                && string.Equals(serialCom, "SI", StringComparison.OrdinalIgnoreCase);
            // Serial rows are removed only for Tipo 1 or cancelling receipts. A missing receipt
            // type matches neither case, so the serials stay.
            if (comprobante?.Tipo == 1 || esCancelatorio)
            {
                // Left as an unexecuted query so it becomes a subquery inside the delete below,
                // with no separate round trip.
                var renglones = db.Detmovnoconart
                    .Where(d => d.Numero == numint)
                    .Select(d => d.Numint);
                await db.Movserialesnocon
                    .Where(m => renglones.Contains(m.Nocont))
                    .ExecuteDeleteAsync();
            }

            return null;
        }

        public async Task<string> EliminarComprobanteAsync(int numero, SabioDbContext.SabioDbContext db)
        {
            var asiento = await db.Asientos
                .AsNoTracking()
                .Where(a => a.Numero == numero)
                .Select(a => new { a.Concep })
                .FirstOrDefaultAsync();
            if (asiento == null)
                return $"No se encontró el asiento {numero} del cancelatorio.";

            // A null Concep yields null, which is not true, so only concepts that start with
            // Traspaso (case-sensitive) drop coupon and cheque movements.
            if (asiento.Concep?.StartsWith("Traspaso", StringComparison.Ordinal) == true)
            {
                await db.Movcupones
                    .Where(m => m.Asient == numero)
                    .ExecuteDeleteAsync();
                await db.Movcheques3
                    .Where(m => m.Asient == numero)
                    .ExecuteDeleteAsync();
            }

            // Detail lines are removed before their header entry.
            await db.Detasientos
                .Where(d => d.Numero == numero)
                .ExecuteDeleteAsync();
            await db.Asientos
                .Where(a => a.Numero == numero)
                .ExecuteDeleteAsync();

            return null;
        }

        public async Task<string> ReconstruirCuponesTraspasaDesdeCancelatorioAsync(int numcan, SabioDbContext.SabioDbContext db)
        {
            var cancelatorio = await db.Cancelatorios.FirstOrDefaultAsync(c => c.Numero == numcan);
            if (cancelatorio == null)
                return $"No se encontró el cancelatorio {numcan}.";

            // With no coupon lines there is nothing to rebuild, and the method succeeds without
            // touching the ledger entry.
            var cupones = await db.Detcupscanclientes
                .Where(d => d.Numero == numcan)
                .Select(d => new { d.Renglon, d.Cupon })
                .ToListAsync();
            if (cupones.Count == 0)
                return null;

            var renglonesCupon = new List<int>();
            foreach (var c in cupones)
            {
                // The row is built from the cupones table, so an unknown coupon inserts nothing.
                // Its Renglon is still recorded. Renglon fills reng, renreg and numint alike; for
                // example, renglon 3 gives 3 in all three.
                await db.Database.ExecuteSqlRawAsync(
                    "INSERT INTO movcupones (cupon, anulado, origen, reng, renreg, numint) " +
                    "SELECT cupon, 0, @origen, @reng, @numint, @numint FROM cupones WHERE cupon = @cupon",
                    new NpgsqlParameter("@cupon", c.Cupon),
                    new NpgsqlParameter("@origen", numcan),
                    new NpgsqlParameter("@reng", c.Renglon),
                    new NpgsqlParameter("@numint", c.Renglon));
                renglonesCupon.Add(c.Renglon);
            }

            // The ledger entry is matched on the cancellation's receipt code plus its number
            // stored in Nroint. If there is no entry, the coupons stay unlinked.
            var asiento = await db.Asientos
                .FirstOrDefaultAsync(a => a.Compro == cancelatorio.Compro && a.Nroint == numcan);
            if (asiento != null)
            {
                string ctacan = cancelatorio.Ctacliaut;
                // If the cancellation has no stored account, one is derived from the user's
                // context and the last debit coupon of the first line.
                if (string.IsNullOrWhiteSpace(ctacan))
                {
                    ObtenerContextoUsuario(out string usuariocontraseña, out string cliente, out _,
                        out string docemp, out _, out _, out _, out _, out _);
                    if (usuariocontraseña == null)
                        return "Error al obtener el contexto del usuario.";
                    string ctacli = await ExecuteScalarLegacyAsync<string>(
                        "SELECT some.ctacli_documentoempresa(@cliente, @cupon)",
                        new NpgsqlParameter("@cliente", cliente),
                        new NpgsqlParameter("@documento", DBNull.Value),
                        new NpgsqlParameter("@empresa", docemp),
                        new NpgsqlParameter("@cupon", dbo.PackageCupones.ObtenerUltimoCuponDebito(cupones[0].Cupon)));
                    ctacan = string.IsNullOrWhiteSpace(ctacli)
                        ? null
                        : await ObtenerCuentaClienteCliaut(ctacli);
                    if (string.IsNullOrWhiteSpace(ctacan))
                        return "No se pudo obtener la cuenta a clientes autogenerada en los cupones.";
                }

                // This must run before the linking update, because that update only matches rows
                // whose ctacan equals this value.
                await db.Database.ExecuteSqlRawAsync(
                    "update movcupones set ctacan = @ctacan where origen = @origen and cuentaductort = 0 and visible = 1 and ctacan is null",
                    new NpgsqlParameter("@origen", numcan),
                    new NpgsqlParameter("@ctacan", ctacan));
                // Only unlinked rows are linked: asient 0 and linmov null. linmov takes the row's
                // own reng value.
                await db.Database.ExecuteSqlRawAsync(
                    "update movcupones set asient = @asiento, linmov = reng " +
                    "where origen = @origen and reng = any(@renglones) and anulado = 0 and visible = 1 " +
                    "and linmov is null and asient = 0 and ctacan = @ctacan",
                    new NpgsqlParameter("@asiento", asiento.Numero),
                    new NpgsqlParameter("@origen", numcan),
                    new NpgsqlParameter("@renglones", renglonesCupon.ToArray()),
                    new NpgsqlParameter("@ctacan", ctacan));
            }

            return null;
        }
    }
#pragma warning restore CA1416, S125, S1185
}
