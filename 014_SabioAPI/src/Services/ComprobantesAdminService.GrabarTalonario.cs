/*
 * Saves a talonario row inside one database transaction, creating it with the next free number
 * when the incoming number is zero or overwriting the fields of the existing row otherwise. After
 * the row is saved it makes sure the book's sequence generator exists and moves it forward only,
 * adds, updates or removes the Comproxtal letter link, and, when Concae is set, stores the CAE
 * type parameter for the point of sale. The commit comes before the configuration invalidation and
 * the log entry. Any exception rolls back and returns a failure result.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Memory;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services;

public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
    private async Task<ComprobanteOpResultDTO> GrabarTalonarioAsync(SabioDbContext.SabioDbContext db, string alias, TalonarioSaveDTO dto, CancellationToken cancellationToken)
    {
        await using var t = await db.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // A zero number in the DTO means an insert; any other value names the row to update.
            var alta = dto.Numero == 0;
            // FirstAsync throws when Empresas is empty, which lands in the catch. The company
            // number is used only for the Parametros key.
            var emp = await db.Empresas.Select(e => e.Numero).FirstAsync(cancellationToken);
            short numero = dto.Numero;

            if (alta)
            {
                // The cast to int? makes an empty table yield null, so the first book gets number
                // 1; with a current maximum of 7 the new one is 8.
                var max = await db.Talonarios.MaxAsync(t => (int?)t.Numero, cancellationToken) ?? 0;
                numero = (short)(max + 1);
                // This catches short overflow: a maximum of 32767 gives 32768, which casts to
                // -32768.
                if (numero <= 0) throw new InvalidOperationException("No se pudo asignar número de talonario.");
                db.Talonarios.Add(new TalonariosModel
                {
                    Numero = numero,
                    Nombre = dto.Nombre,
                    Boca = dto.Boca,
                    Imprim = dto.Imprim,
                    Puerto = dto.Puerto,
                    Copias = dto.Copias,
                    Pregun = dto.Pregun,
                    Estilo = dto.Estilo,
                    Tipimp = dto.Tipimp,
                    Numtal = dto.Numtal,
                    Nopcop = dto.Nopcop,
                    Eliimp = dto.Eliimp,
                    Vispre = dto.Vispre,
                    Eslocal = dto.Eslocal,
                    Concae = dto.Concae,
                    Unineg = dto.Unineg,
                    Feccai = dto.Feccai,
                    Diacai = dto.Diacai,
                    Ultnum = dto.Ultnum,
                    Escaea = dto.Escaea,
                    Nrorep = dto.Nrorep,
                    Puerep = dto.Puerep,
                    Pregu_Rep = dto.PreguRep,
                });
            }
            else
            {
                var tal = await db.Talonarios.FirstOrDefaultAsync(t => t.Numero == numero, cancellationToken);
                // This returns inside the try, so the transaction is disposed without a commit and
                // nothing is written.
                if (tal is null) return Fallo(CreateNotFoundError($"No existe el talonario {numero}."));
                tal.Nombre = dto.Nombre;
                tal.Boca = dto.Boca;
                tal.Imprim = dto.Imprim;
                tal.Puerto = dto.Puerto;
                tal.Copias = dto.Copias;
                tal.Pregun = dto.Pregun;
                tal.Estilo = dto.Estilo;
                tal.Tipimp = dto.Tipimp;
                tal.Numtal = dto.Numtal;
                tal.Nopcop = dto.Nopcop;
                tal.Eliimp = dto.Eliimp;
                tal.Vispre = dto.Vispre;
                tal.Eslocal = dto.Eslocal;
                tal.Concae = dto.Concae;
                tal.Unineg = dto.Unineg;
                tal.Feccai = dto.Feccai;
                tal.Diacai = dto.Diacai;
                tal.Ultnum = dto.Ultnum;
                tal.Escaea = dto.Escaea;
                tal.Nrorep = dto.Nrorep;
                tal.Puerep = dto.Puerep;
                tal.Pregu_Rep = dto.PreguRep;
            }

            await db.SaveChangesAsync(cancellationToken);

            // Each book has its own generator name; for example, book 8 uses GEN_TAL8.
            var generador = $"GEN_TAL{numero}";
            string? aviso = null;
            if (!await _generadores.ExisteAsync(db, generador, cancellationToken))
                await _generadores.CrearAsync(db, generador, cancellationToken);
            var actualGen = await _generadores.ActualAsync(db, generador, cancellationToken);
            // The generator only moves forward. With a current value of 120, a Numtal of 100
            // leaves it at 120 and sets the warning, and an equal value changes nothing.
            if (dto.Numtal > actualGen)
                await _generadores.FijarAsync(db, generador, dto.Numtal, cancellationToken);
            else if (dto.Numtal < actualGen)
                aviso = $"El último número se mantuvo en {actualGen}: no se retrocede la numeración emitida.";

            var compro = await db.Comproxtal.FirstOrDefaultAsync(
                x => x.Compro == dto.Compro && x.Talona == numero, cancellationToken);
            if (dto.Activo && !string.IsNullOrWhiteSpace(dto.Letra))
            {
                // The whitespace check guarantees at least one character after Trim, so " B "
                // stores "B".
                var letra = dto.Letra.Trim()[..1];
                if (compro is null)
                    db.Comproxtal.Add(new ComproxtalModel { Compro = dto.Compro, Talona = numero, Letra = letra });
                else
                    compro.Letra = letra;
            }
            else if (compro is not null)
            {
                // An inactive flag or a blank letter removes any existing link for this voucher
                // type and book.
                db.Comproxtal.Remove(compro);
            }

            if (dto.Concae)
            {
                // TipCae is split at the first pipe: "A|xyz" gives tip "A" and dat "xyz", and text
                // with no pipe becomes tip with an empty dat.
                var tipCae = dto.TipCae; var pipeIdx = tipCae.IndexOf('|', StringComparison.Ordinal);
                var tip = pipeIdx >= 0 ? tipCae[..pipeIdx].Trim() : tipCae.Trim();
                var dat = pipeIdx >= 0 ? tipCae[(pipeIdx + 1)..].Trim() : "";
                // The point of sale is padded to four digits, so Boca 3 gives the key GENCAE0003.
                var codPar = $"GENCAE{dto.Boca:0000}";
                var par = await db.Parametros.FirstOrDefaultAsync(p => p.Empres == emp && p.Codigo == codPar, cancellationToken);
                if (par is not null) { par.Texto1 = tip; par.Texto2 = dat; }
                else db.Parametros.Add(new ParametrosModel
                { Empres = emp, Codigo = codPar, Descri = "Tipo de CAE para pto.vta." + dto.Boca, Texto1 = tip, Texto2 = dat });
            }

            await db.SaveChangesAsync(cancellationToken);
            await t.CommitAsync(cancellationToken);
            // The invalidation runs after the commit, so any configuration reloaded afterwards
            // reads the saved values.
            await _sistemaConfigService.InvalidarConfiguracionAsync(alias);

            // Whether this was an insert picks the permission code recorded with the log entry.
            await TryInsertLogAsync(db, alta ? PermisoAltaTalonario : PermisoModiTalonario,
                $"Talonario {dto.Nombre} nro {numero} (comprobante {dto.Compro})", numero, cancellationToken);
            return ComprobanteOpResultDTO.Ok(aviso);
        }
        catch (Exception ex)
        {
            // Rolls back on any exception, including cancellation, before logging and returning a
            // generic failure.
            await SafeRollbackAsync(t, cancellationToken);
            Comunes.MyLogger.logger.Error(ex, "GrabarTalonarioAsync");
            return Fallo(CreateGenericError($"No se pudo grabar el talonario {dto.Nombre}", ex, TopeCircuito));
        }
    }
}
