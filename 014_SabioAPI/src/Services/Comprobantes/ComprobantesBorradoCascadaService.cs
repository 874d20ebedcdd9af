/*
 * Deletes, voids or restores a voucher and its dependent rows across many tables, choosing the
 * cascade by the name of the table the voucher lives in. EliminarAsync and AnularRecuperarAsync
 * each create a context for the given alias, run their work inside EF Core's execution strategy
 * and dispatch to a per-table private method. Those methods share one convention: they return null
 * on success, or a user-facing message that makes the caller skip saving. ExecuteUpdate,
 * ExecuteDelete and raw SQL calls reach the database at once, while tracked edits and Remove calls
 * persist only at the caller's SaveChangesAsync, so each method orders its steps so that rows are
 * read before the rows they join to are deleted.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ComprobantesBorradoCascadaService : IComprobantesBorradoCascadaService
    {
        /// <summary>
        /// Compared against the caller's tabla after it is trimmed and upper-cased, so
        /// "movcontables " selects the accounting cascade.
        /// </summary>
        private const string TablaContables = "MOVCONTABLES";
        private const string TablaNoContables = "MOVNOCONTABLES";
        private const string TablaStock = "MOV_ARTICULOS";
        private const string TablaCancelatorios = "CANCELATORIOS";

        /// <summary>
        /// Builds a fresh context for each call from the alias; no context is kept between calls.
        /// </summary>
        private readonly ISabioDbContextFactory _factory;

        public ComprobantesBorradoCascadaService(ISabioDbContextFactory sabioDbContextFactory)
        {
            _factory = sabioDbContextFactory;
        }

        /// <summary>
        /// Returns null when the cascade committed, or a message when it was refused; on a refusal
        /// or an exception, everything done inside the transaction is rolled back, including bulk
        /// statements already sent.
        /// </summary>
        public async Task<string> EliminarAsync(string alias, int asient, string tabla, string compro, short tipcom)
        {
            // A null table becomes empty, which matches no constant and falls to the default
            // message.
            tabla = tabla?.Trim().ToUpperInvariant() ?? string.Empty;

            await using var db = _factory.CreateDbContext(alias);
            var strategy = db.Database.CreateExecutionStrategy();

            // The transaction is opened inside the strategy delegate because EF Core's retrying
            // strategies reject user transactions started outside it; a retry reruns the whole
            // delegate.
            return await strategy.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();
                try
                {
                    string resultado = tabla switch
                    {
                        TablaContables => await EliminarContableAsync(db, asient),
                        TablaNoContables => await EliminarNoContableAsync(db, asient),
                        TablaStock => await EliminarStockAsync(db, asient),
                        TablaCancelatorios => await EliminarCancelatorioAsync(db, asient),
                        _ => $"No se declaró cascada para el comprobante de tabla {tabla}."
                    };

                    // Any non-null text means refusal, including the default for an unknown table.
                    // Rolling back undoes bulk updates already executed, such as cheque states
                    // reset before a later cheque hits the Nroser 212 check.
                    if (resultado != null)
                    {
                        await tx.RollbackAsync();
                        return resultado;
                    }

                    // Persists tracked changes such as the Remove calls made by the per-table
                    // methods, still inside the transaction and before the commit.
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                    return null;
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            });
        }

        /// <summary>
        /// Voids (anular true) or restores (false) without deleting, and handles only the
        /// accounting and non-accounting tables. Unlike EliminarAsync, it opens no explicit
        /// transaction, so persistence happens only through the single SaveChangesAsync.
        /// </summary>
        public async Task<string> AnularRecuperarAsync(
            string alias, int asient, string tabla, string compro, short tipcom, bool anular)
        {
            tabla = tabla?.Trim().ToUpperInvariant() ?? string.Empty;

            await using var db = _factory.CreateDbContext(alias);
            var strategy = db.Database.CreateExecutionStrategy();

            return await strategy.ExecuteAsync(async () =>
            {
                string resultado = tabla switch
                {
                    TablaContables => await AnularContableAsync(db, asient, anular),
                    TablaNoContables => await AnularNoContableAsync(db, asient, anular),
                    _ => $"No se declaró anulación para el comprobante de tabla {tabla}."
                };
                // Tracked changes made by a handler that returns a message are never saved.
                if (resultado == null)
                    await db.SaveChangesAsync();
                return resultado;
            });
        }

        /// <summary>
        /// Reverses an accounting entry. It resets or refuses its own cheques, removes linked
        /// Chequepropietarios rows and clears Liqpro marks. It then deletes purchase and payment
        /// side rows, flags linked serials and deletes the entry's movement rows, with the
        /// Movcontables header last.
        /// </summary>
        private static async Task<string> EliminarContableAsync(SabioDbContext.SabioDbContext db, int asient)
        {
            // Joins this entry's cheque movements to their Chequespro rows, keeping those where
            // Asiaplica equals Numint, Contrachque is positive and Conser is false. This read must
            // come before the Mov_Chequepro delete further down.
            var chequesProp = await (
                from ch in db.Mov_Chequepro.AsNoTracking()
                join d in db.Chequespro.AsNoTracking() on ch.Particheq equals d.Parii
                where ch.Nroint == asient && ch.Asiaplica == ch.Numint && ch.Contrachque > 0 && !d.Conser
                select new { d.Nroser, d.Asient }).ToListAsync();

            foreach (var s in chequesProp)
            {
                // Stops at the first cheque with Nroser 212 and returns the message; cheques
                // already reset earlier in the loop are undone by the caller's rollback.
                if (s.Nroser == 212) return "El cheque figura ser de la carpeta de Avales.";
                await db.Chequespro.Where(c => c.Nroser == s.Nroser && c.Asient == s.Asient)
                    .ExecuteUpdateAsync(u => u.SetProperty(c => c.Estado, (short)0));
            }

            // Uses the same movement filter, but also excludes Contrachque 999999 and keeps only
            // owner rows whose Propietario is "V".
            var chequesPropieta = await (
                from ch in db.Mov_Chequepro.AsNoTracking()
                join d in db.Chequepropietarios.AsNoTracking() on ch.Particheq equals d.Numchq
                where ch.Nroint == asient && ch.Asiaplica == ch.Numint && ch.Contrachque > 0 && ch.Contrachque != 999999
                    && d.Propietario == "V"
                select new { d.Nrochq, d.Codban, d.Numcue, d.Nrocom, d.Provee1 }).ToListAsync();

            foreach (var s in chequesPropieta)
            {
                // Loads the owner row by its five fields and marks it for removal; only the first
                // match for each tuple is removed, and the delete is sent at the caller's
                // SaveChangesAsync.
                var parcial = await db.Chequepropietarios.FirstOrDefaultAsync(c =>
                    c.Nrochq == s.Nrochq && c.Codban == s.Codban && c.Numcue == s.Numcue &&
                    c.Nrocom == s.Nrocom && c.Provee1 == s.Provee1);
                if (parcial != null)
                    db.Chequepropietarios.Remove(parcial);
            }

            // Clears Liqpro only on this entry's detail lines with Arnused "1", Nrooti 220 and
            // Conemi set.
            await db.Detmovcontables.AsNoTracking()
                .Where(d => d.Asient == asient && d.Arnused == "1" && d.Nrooti == 220 && d.Conemi)
                .ExecuteUpdateAsync(u => u.SetProperty(d => d.Liqpro, 0));

            await db.Detimpuestos.AsNoTracking()
                .Where(d => d.Asiendebcred == asient && d.Modulo == 2)
                .ExecuteUpdateAsync(u => u.SetProperty(d => d.Liqpro, 0));

            // Purchase tables are keyed by Numero, while the payment tables below are keyed by
            // Asient.
            await db.Comprascab.Where(c => c.Numero == asient).ExecuteDeleteAsync();
            await db.Comprafisi.Where(c => c.Numero == asient).ExecuteDeleteAsync();
            await db.Comprasmat.Where(c => c.Numero == asient).ExecuteDeleteAsync();
            await db.Comprasmat3.Where(c => c.Numero == asient).ExecuteDeleteAsync();

            await db.Pagadoant.Where(p => p.Asient == asient).ExecuteDeleteAsync();
            await db.Pagosretenig.Where(p => p.Asient == asient).ExecuteDeleteAsync();
            await db.Pagosretenciva.Where(p => p.Asient == asient).ExecuteDeleteAsync();

            await db.Mov_Cheqpropie.Where(m => m.Asient == asient).ExecuteDeleteAsync();

            // Collects the distinct serial Numint values linked to detail lines through (Nrodoc,
            // Nroser); this must run before the Detmovcontables delete removes the join partner.
            var proseriales = await (
                from se in db.Proseriales
                join d in db.Detmovcontables.AsNoTracking() on new { se.Nrodoc, se.Nroser } equals new { d.Nrodoc, d.Nroser }
                where d.Asient == asient
                select se.Numint).Distinct().ToListAsync();

            if (proseriales.Count > 0)
            {
                // Serials are marked "ANULADO" instead of being deleted.
                await db.Proseriales.Where(s => proseriales.Contains(s.Numint))
                    .ExecuteUpdateAsync(u => u.SetProperty(s => s.CompCancel, "ANULADO"));
            }

            // Removes cheque movements where the entry appears either as Asient or as Nroint,
            // after both cheque queries above have read them.
            await db.Mov_Chequepro.Where(m => m.Asient == asient || m.Nroint == asient).ExecuteDeleteAsync();
            await db.Movafectaciones.Where(m => m.Nroint == asient).ExecuteDeleteAsync();
            await db.Detmovmonedas.Where(d => d.Numint == asient).ExecuteDeleteAsync();
            await db.Movconta_1_1.Where(x => x.Numint == asient).ExecuteDeleteAsync();
            await db.Impronetos.Where(i => i.Asient == asient).ExecuteDeleteAsync();
            await db.Eccons.Where(e => e.Movconta == asient).ExecuteDeleteAsync();
            await db.Detmovcontables.Where(d => d.Asient == asient).ExecuteDeleteAsync();

            // The header goes last, after every other row keyed by this entry number.
            await db.Movcontables.Where(m => m.Asient == asient).ExecuteDeleteAsync();

            return null;
        }

        /// <summary>
        /// Removes the application rows where this entry is the origin. When the voucher code's
        /// Detall is 4, destination entries whose Forpag is 1 are first switched to 2. The
        /// destinations must be read before the delete erases them.
        /// </summary>
        private static async Task DesaplicarComoOrigenAsync(SabioDbContext.SabioDbContext db, int asient, string compro)
        {
            // A null code becomes empty; a code that is not found yields the default Detall and
            // skips the Forpag step.
            string codigo = compro?.Trim() ?? string.Empty;

            var tipo = await db.Comprobantes.AsNoTracking().Where(c => c.Codigo == codigo)
                .Select(c => c.Detall).FirstOrDefaultAsync();

            if (tipo == 4)
            {
                var destinos = await db.Detaplicaciones.AsNoTracking()
                    .Where(d => d.Origen == asient)
                    .Select(d => d.Destin)
                    .Distinct()
                    .ToListAsync();
                if (destinos.Count > 0)
                {
                    await db.Movcontables.Where(m => destinos.Contains(m.Asient) && m.Forpag == 1)
                        .ExecuteUpdateAsync(u => u.SetProperty(m => m.Forpag, (short)2));
                }
            }

            await db.Detaplicaciones.Where(d => d.Origen == asient).ExecuteDeleteAsync();
        }

        /// <summary>
        /// Undoes the values side of an entry inside its own transaction, committing only when
        /// every step ran. It returns a message instead when cheques of the entry are in a state
        /// whose Conser is false.
        /// </summary>
        private static async Task<string> RevertirValoresAsync(SabioDbContext.SabioDbContext db, int asient)
        {
            await using var tx = await db.Database.BeginTransactionAsync();
            try
            {
                // For each voucher paid by this entry, clears Nroasient on the Valoresdtv row
                // matched by (Emivale, Nrovale, Asienvale); the payment rows themselves are
                // deleted after the loop.
                var lVales = await db.Pagosvale.AsNoTracking()
                    .Where(p => p.Asient == asient)
                    .Select(p => new { p.Emivale, p.Nrovale, p.Asienvale })
                    .ToListAsync();
                foreach (var v in lVales)
                {
                    await db.Valoresdtv.Where(x =>
                        x.Emivale == v.Emivale && x.Nrovale == v.Nrovale && x.Asient == v.Asienvale)
                        .ExecuteUpdateAsync(u => u.SetProperty(x => x.Nroasient, (int?)null));
                }

                await db.Pagosvale.Where(p => p.Asient == asient).ExecuteDeleteAsync();

                // Finds cheques of this entry whose state has Conser false; if any exist, their
                // Estado is set to 1 and the method returns the message before any further
                // deletes.
                var lCheques = await (
                    from c in db.Cheqvalores.AsNoTracking()
                    join e in db.Estavalo.AsNoTracking() on c.Estado equals e.Codest
                    where !e.Conser && c.Asient == asient
                    select c.Nroint).ToListAsync();

                if (lCheques.Count > 0)
                {
                    await db.Cheqvalores.Where(c => lCheques.Contains(c.Nroint))
                        .ExecuteUpdateAsync(u => u.SetProperty(c => c.Estado, (short)1));
                    return "Cheques de cobranzas aplicados en efectivo. No pueden ser eliminados.";
                }

                var lOrden = new[] { "detmovbco", "det_imputaciones" };
                foreach (var nombre in lOrden)
                {
                    await db.Database.ExecuteSqlRawAsync($@"DO $$ BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = '{nombre}') THEN
        EXECUTE 'DELETE FROM {nombre} WHERE movcont IN (SELECT asient FROM movcontables WHERE asient = {asient} OR origen = {asient})';
    END IF;
END $$;");
                }

                await db.Database.ExecuteSqlRawAsync($@"DO $$ BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = 'chequevalores') THEN
        EXECUTE 'UPDATE chequevalores SET fecsal = NULL WHERE nroasi = {asient}';
    END IF;
END $$;");

                // Internal Movimvalor rows whose Concurso points at this entry are deleted by
                // their own Numint.
                var lConcursoInterno = await db.Movimvalor.AsNoTracking()
                    .Where(x => x.Concurso == asient && x.Coninterno)
                    .Select(x => x.Numint)
                    .ToArrayAsync();
                if (lConcursoInterno.Length > 0)
                    await db.Movimvalor.Where(x => lConcursoInterno.Contains(x.Numint)).ExecuteDeleteAsync();

                // Both helpers receive the same context, so their commands run on the connection
                // that holds this transaction.
                await OperacionValoresService.BorrarCesionesAsync(asient, db);
                await OperacionValoresService.AnularConcursosAsync(asient, db);

                // Excludes Estado 12. The identifying fields of each matched cheque are copied
                // back to Destcheq before the Cheqvalores delete below removes the source rows.
                var cheqVal = await (
                    from c in db.Cheqvalores.AsNoTracking()
                    join e in db.Estavalo.AsNoTracking() on c.Estado equals e.Codest
                    where c.Asient == asient && e.Conser == false && c.Estado != 12
                    select new { c.Codemi, c.Codigo, c.Nrochq, c.Codban, c.Codcue, c.Codlibrado, c.Nrolibrado }).ToListAsync();

                // The matched Destcheq rows are tracked, so these property assignments are
                // saved by the SaveChanges after the loop.
                foreach (var v in cheqVal)
                {
                    // Only the first Destcheq row for each (Codemi, Codigo) is updated.
                    var des = await db.Destcheq
                        .Where(x => x.Codemi == v.Codemi && x.Codigo == v.Codigo)
                        .FirstOrDefaultAsync();
                    if (des != null)
                    {
                        des.Nrochq = v.Nrochq; des.Codban = v.Codban; des.Codcue = v.Codcue;
                        des.Codlibrado = v.Codlibrado; des.Nrolibrado = v.Nrolibrado;
                        des.Coniniciador = false;
                    }
                }
                await db.SaveChangesAsync();

                await db.Cheqvalores.Where(x => x.Asient == asient).ExecuteDeleteAsync();

                await db.Pagadoant.Where(p => p.Asient == asient).ExecuteDeleteAsync();
                await db.Pagosretenig.Where(p => p.Asient == asient).ExecuteDeleteAsync();
                await db.Pagosretenciva.Where(p => p.Asient == asient).ExecuteDeleteAsync();
                await db.Pagosval.Where(p => p.Asient == asient).ExecuteDeleteAsync();

                // Nrovalsoc values are read first because Registropropios rows are matched by
                // Codsoc, not by the entry number.
                var lValss = await db.Mov_Valsoc.AsNoTracking()
                    .Where(x => x.Nroasient == asient)
                    .Select(x => x.Nrovalsoc)
                    .ToArrayAsync();
                if (lValss.Length > 0)
                    await db.Registropropios.Where(r => lValss.Contains(r.Codsoc)).ExecuteDeleteAsync();

                await db.Mov_Cheqpropie.Where(m => m.Asient == asient).ExecuteDeleteAsync();
                await db.Cambechvalasi.Where(x => x.Asinro == asient).ExecuteDeleteAsync();
                await db.Afectvalores.Where(x => x.Asinro == asient).ExecuteDeleteAsync();
                await db.Movimvalor.Where(x => x.Nroasient == asient).ExecuteDeleteAsync();
                await db.Detmovvalores.Where(d => d.Asient == asient).ExecuteDeleteAsync();

                // Fcontable numbers are captured before the headers are deleted, so the
                // Detfcontable children can still be found.
                var lContable = await db.Fcontable.AsNoTracking()
                    .Where(x => x.Asient == asient)
                    .Select(x => x.Numfcon)
                    .ToArrayAsync();
                if (lContable.Length > 0)
                    await db.Detfcontable.Where(d => lContable.Contains(d.Numfcon)).ExecuteDeleteAsync();
                await db.Fcontable.Where(x => x.Asient == asient).ExecuteDeleteAsync();

                await db.Movvalores.Where(x => x.Asient == asient).ExecuteDeleteAsync();

                await tx.CommitAsync();
                return null;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Loads the header first; a missing header returns a message without touching any detail
        /// rows.
        /// </summary>
        private static async Task<string> EliminarNoContableAsync(SabioDbContext.SabioDbContext db, int numint)
        {
            var mov = await db.Movnocontables.FirstOrDefaultAsync(m => m.Numint == numint);
            if (mov == null)
                return "Comprobante no encontrado.";

            // Each subselect reads detmovnoconart, so these statements must come before its
            // delete. A null oricon counts as 0, so only rows with oricon 1 are kept. Values in
            // {0} placeholders are sent as parameters.
            await db.Database.ExecuteSqlRawAsync(
                "delete from detconxnoconxart where numint in (select numint from detmovnoconart where numero = {0}) and coalesce(oricon, 0) <> 1",
                numint);
            await db.Database.ExecuteSqlRawAsync(
                "update detmovnoconart set ctrcom = numint where numero = {0}",
                numint);
            await db.Database.ExecuteSqlRawAsync(
                "delete from movserialesnocon where nocont in (select numint from detmovnoconart where numero = {0})",
                numint);
            await db.Database.ExecuteSqlRawAsync(
                "delete from detmovnoconart where numero = {0}",
                numint);
            await db.Movobras.Where(o => o.Nummov == numint).ExecuteDeleteAsync();

            // The header removal is tracked and is persisted by the caller's SaveChangesAsync,
            // after the raw statements have already run.
            db.Movnocontables.Remove(mov);
            return null;
        }

        private static async Task<string> AnularNoContableAsync(SabioDbContext.SabioDbContext db, int numint, bool anular)
        {
            var mov = await db.Movnocontables.FirstOrDefaultAsync(m => m.Numint == numint);
            if (mov == null)
                return "Comprobante no encontrado.";

            // The entity is tracked, so the caller's save persists it. For example, Cantidad 3 and
            // Costtot 10.5 restore Valor 31.5, while voiding sets Valor to 0.
            mov.Anular = anular;
            if (!anular)
                mov.Valor = mov.Cantidad * mov.Costtot;
            else
                mov.Valor = 0;

            return null;
        }

        /// <summary>
        /// Serial rows are found through the detail numero values, so they are deleted before the
        /// details, and the tracked header is removed at the caller's save.
        /// </summary>
        private static async Task<string> EliminarStockAsync(SabioDbContext.SabioDbContext db, int nroint)
        {
            var mov = await db.Mov_Articulos.FirstOrDefaultAsync(m => m.Nroint == nroint);
            if (mov == null)
                return "Movimiento de stock no encontrado.";

            await db.Database.ExecuteSqlRawAsync(
                "delete from movserialesart where movart in (select d.numero from det_mov_articulos d where d.nroint = {0})",
                nroint);
            await db.Database.ExecuteSqlRawAsync(
                "delete from det_mov_articulos where nroint = {0}",
                nroint);

            db.Mov_Articulos.Remove(mov);
            return null;
        }

        /// <summary>
        /// Deletes the movement rows and header of an entry number without the cheque, purchase and
        /// serial steps of EliminarContableAsync, and always returns null.
        /// </summary>
        private static async Task<string> EliminarAsientoAsync(SabioDbContext.SabioDbContext db, int numero)
        {
            await db.Mov_Chequepro.Where(m => m.Asient == numero).ExecuteDeleteAsync();
            await db.Movafectaciones.Where(m => m.Nroint == numero).ExecuteDeleteAsync();
            await db.Detmovmonedas.Where(d => d.Numint == numero).ExecuteDeleteAsync();
            await db.Movconta_1_1.Where(m => m.Numint == numero).ExecuteDeleteAsync();
            await db.Impronetos.Where(i => i.Asient == numero).ExecuteDeleteAsync();
            await db.Movcontables.Where(m => m.Asient == numero).ExecuteDeleteAsync();
            await db.Detmovcontables.Where(d => d.Asient == numero).ExecuteDeleteAsync();
            await db.Eccons.Where(e => e.Movconta == numero).ExecuteDeleteAsync();

            return null;
        }
    }
}
