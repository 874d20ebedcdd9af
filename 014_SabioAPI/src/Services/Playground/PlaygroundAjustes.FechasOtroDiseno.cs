/*
 * Moves every stored date that these tables hold by dias days, inside one database transaction. It
 * runs bulk UPDATE statements in order: the FECASIENTO and FECIVA parameter rows, then the Fecha
 * column of eleven movement, entry and cheque tables, then the Fecha1/Fecha2 range of each entry
 * in periodos. Nothing becomes visible until the final commit.
 */
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Playground;
public sealed partial class PlaygroundAjustes
{

    public async Task AjustarFechasAsync(int dias)
    {
		// If any update throws, the transaction is disposed without a commit, so EF Core rolls it
		// back and no table is left partly shifted.
		await using var transaction = await db.Database.BeginTransactionAsync(ct);
            await db.Parametros.Where(p => p.Codigo == "FECASIENTO" || p.Codigo == "FECIVA")
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.Fecha, p => Convert.ToDateTime(p.Fecha).AddDays(dias)), ct);

            // Each call issues one unfiltered UPDATE over the whole table without loading
            // entities, so entities already tracked by db keep their old dates.
            await db.Detmovcontables.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Detmovnoconart.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Movcontables.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Movnocontables.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Mov_Articulos.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Cancelatorios.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Asientos.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Cheques3.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Chequespro.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Movbancos.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);
            await db.Movcheques3.ExecuteUpdateAsync(s => s.SetProperty(m => m.Fecha, m => m.Fecha.AddDays(dias)), ct);

            foreach (var p in periodos)
            {
                // Null stays null. Years 2100 and later are returned unchanged: with dias = 7, an
                // earlier date moves one week later, but a date in 2100 stays put.
                DateTime? jsmove(DateTime? f) => f.HasValue && f.Value.Year < 2100 ? f.Value.AddDays(dias) : f;
                // New values come from the in-memory periodos entries, not from the rows as the
                // database currently holds them.
                var desde = jsmove(p.Fecha1);
                var hasta = jsmove(p.Fecha2);
                await db.Parametros.Where(x => x.Empres == p.Empres && x.Codigo == p.Codigo)
                  .ExecuteUpdateAsync(s => s.SetProperty(x => x.Fecha1, desde).SetProperty(x => x.Fecha2, hasta), ct);
            }
            // Commits all the updates together.
            await transaction.CommitAsync(ct);
    }
}
