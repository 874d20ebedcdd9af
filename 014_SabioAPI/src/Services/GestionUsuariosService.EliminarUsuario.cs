/*
 * Deletes the user with the given number from the database chosen by alias, reporting the outcome
 * as a UsuarioOperacionResultDTO. The user is read first, and a missing row returns a failure
 * without touching anything. Its rows in three tables are removed in one transaction. A
 * foreign-key violation gets its own message, and any other error is logged. Only after a
 * successful commit do the MFA sync, audit entry and cache invalidation run.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using FbNone = SabioAPI.Helpers.FirebirdErrorHelper;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;

namespace SabioAPI.Services;

public sealed partial class GestionUsuariosService : ServiceErrorBase, IGestionUsuariosService
{
    #region EliminarUsuarioAsync
    public async Task<UsuarioOperacionResultDTO> EliminarUsuarioAsync(
        string alias,
        short numero,
        CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);

        // The login is read here because the row is gone after the deletes, yet logging and
        // auditing still need it.
        var u = await db.Usuarios.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == numero, ct);
        if (u is null)
        {
            return FalloUsuario("No se encontró el usuario.", true, false);
        }

        var login = u.Login;
        try
        {
            // The execution strategy may rerun this lambda on transient failures, so the
            // transaction is opened inside it and each attempt gets a fresh one.
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync(ct);
                // Rows in TIPOUSUARIOS and PERUSUARIOS go before USUARIOS. If any statement fails,
                // the transaction is disposed without a commit, so none of the deletes take
                // effect.
                await db.Database.ExecuteSqlAsync(
                    $"DELETE FROM TIPOUSUARIOS WHERE USUARIO = {numero}",
                    ct);
                await db.Database.ExecuteSqlAsync(
                    $"DELETE FROM PERUSUARIOS WHERE Numero = {numero}",
                    ct);
                await db.Database.ExecuteSqlAsync($"DELETE FROM USUARIOS WHERE NUMERO = {numero}", ct);
                await tx.CommitAsync(ct);
            });
        }
        catch (Exception ex) when (FbNone.EsViolacionDeClaveForanea(ex))
        {
            return FalloUsuario(
                "No se puede eliminar: este usuario tiene movimientos, logs u otros registros asociados. " +
                "Inhabilitalo (desmarcá «Puede ingresar») si no debe entrar más.",
                false, true);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "EliminarUsuarioAsync {Numero} {Login}", numero, login);
            return FalloUsuario(
                CombinarMensajeUsuario("No se pudo eliminar el usuario", ex),
                false, false);
        }

        // A null login is passed through as the first argument and as "" in the second.
        SincronizarExentoMfa(login, login ?? "", false);
        await AuditarAsync(db, "ELIMUSUARI", $"Baja de usuario {login}", numero, login, ct);
        await InvalidateCachesAsync(alias);

        return OkUsuario(numero);
    }
    #endregion
}
