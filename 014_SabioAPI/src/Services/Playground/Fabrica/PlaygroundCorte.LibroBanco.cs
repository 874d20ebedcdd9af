/*
 * Posts each bank account's balance from the cut snapshot as an opening-balance movement dated at
 * the period start. Debit and credit codes come from the CORTEHISTO parameter row. Each bank is
 * checked for an existing opening movement and for an accounting account before one row is
 * inserted in its own transaction. The log records how many rows were inserted.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using SabioDbContext;
using QuataTia.DTOs.ComprobantesCon;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;



namespace SabioAPI.Services.Playground.Fabrica
{ 
    public sealed partial class PlaygroundCorte : IProcesoLargo
    {
        private async Task<int> GenerarLibroBanco(Datos c, SabioDbContext.SabioDbContext db, CancellationToken ct, Interfaces.IPkSequenceService secuencias, ContextoPaso ctx, FotoCorte foto)
        {
            // datos del debito y el credito
            var datosCueBanco = await db.Parametros.AsNoTracking().Where(p => p.Codigo == "CORTEHISTO")
                .Select(p => new { p.Numer1, p.Numer2 }).FirstOrDefaultAsync(ct);
            var credito = (short?)2;
            var debito = (short?)3;
            // A missing parameter row makes the lifted comparison false, so the defaults 2
            // (credit) and 3 (debit) remain.
            if (datosCueBanco?.Numer1 > 0)
            {
                credito = (short)datosCueBanco.Numer1;
            }
            if (datosCueBanco?.Numer2 > 0)
            {
                debito = (short)datosCueBanco.Numer2;
            }
            var respon = await db.Usuarios.AsNoTracking().Where(u => u.Login == "sysamos")
                .Select(u => u.Numero).FirstOrDefaultAsync(ct);
            // The default rounding is to even, so a balance of 0.004 or -0.005 rounds to zero and
            // that bank is dropped.
            var bancos = foto.BancosHastaCorte
                .Where(b => Math.Round(b.Saldo, 2) != 0m).ToList();
            int nMovimientos = 0;
            int omitidos = 0;
            foreach (var banco in bancos)
            {
                // Movimiento de saldo inicial ya existente para este banco.
                var bloqueado = await db.Movbancos.AsNoTracking().AnyAsync(m =>
                      (int)m.Numero == (int)banco.Numero
                      && m.Fecha == c.Inicio
                      && m.Observ != null
                      && m.Observ.StartsWith(ObservSaldoBanco),
                    ct);
                if (bloqueado) continue;

                var cuenta = await db.Cuebancos.AsNoTracking()
                    .Where(x => (int)x.Numero == (int)banco.Numero)
                    .Select(x => x.Cuenta)
                    .FirstOrDefaultAsync(ct);
                // A bank with no accounting account is logged and counted in omitidos. This lowers
                // the returned total.
                if (string.IsNullOrWhiteSpace(cuenta))
                {
                    ctx.Bitacora(
                        $"Libro banco: la cuenta bancaria {banco.Numero} no tiene cuenta contable; su saldo no se pasó.");
                    omitidos++;
                    continue;
                }


                // For a balance of -1250.555, monto is 1250.56 and entra is false, so the row is
                // written as SAL with trans 0.
                decimal monto = Math.Round(Math.Abs(banco.Saldo), 2, MidpointRounding.AwayFromZero);
                bool entra = banco.Saldo > 0m;
                // The observation begins with the same prefix the duplicate check above looks for.
                string observ = Recortar($"{ObservSaldoBanco} {c.Corte:dd/MM/yyyy}", 50);

                // The transaction sits inside the execution strategy, so a retry re-runs the whole
                // begin-insert-commit block.
                var strategy = db.Database.CreateExecutionStrategy();
                await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync(ct);

                    var addSql = $"INSERT INTO movbancos (numero, tipomov, trans, fecha, debemov, credmov, monto, observ)";
                    // ExecuteSqlRawAsync sends the {n} placeholders as parameters. The ::date cast
                    // is PostgreSQL syntax.
                    addSql += " VALUES ({0}, {1}, {2}, {3}::date, {4}, {5}, {6}, {7})";

                    var val = (short)(entra ? 1 : 0);
                    await db.Database.ExecuteSqlRawAsync(addSql, new object[]
                    {
                        banco.Numero,                                // {0}
                        entra ? "ENT" : "SAL",                       // {1}
                        val,                                         // {2}
                        c.Inicio,                                    // {3}: mismo día
                        debito,                                      // {4}: debit
                        credito,                                     // {5}: credit
                        monto,                                       // {6}: monto total
                        observ                                       // {7}
                    }, ct);

                    await tx.CommitAsync(ct);
                });
                db.ChangeTracker.Clear();
                nMovimientos++;
            }
            ctx.Bitacora($"Libro banco: {nMovimientos} movimientos de saldo inicial.");
            // The count covers every nonzero bank except those without an account, so banks
            // skipped as already posted are still included.
            return bancos.Count - omitidos;
        }
    }
}
