/*
 * Resets a user's two-factor setup in the database picked by alias. After a supervisor check, it
 * loads the user by number, clears the secret, disables the factor and flags re-enrolment, then
 * saves, audits and reports whether the reset was already pending. Read or save errors that the
 * helper classifies as a schema mismatch are logged and become a failure result, while other
 * exceptions propagate.
 */
using Comunes;

using Microsoft.EntityFrameworkCore;


using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;

namespace SabioAPI.Services;

public sealed partial class GestionUsuariosService : ServiceErrorBase, IGestionUsuariosService
{
    /// <summary>
    /// Reactiva el doble factor de un usuario:
    /// borra Mfa_Secret y fuerza Mfa_Forzar_Reenrol=true, de modo que la próxima vez que entre
    /// tiene que configurar el doble factor de nuevo. Solo supervisor.
    /// </summary>
    public async Task<UsuarioOperacionResultDTO> ReiniciarDobleFactorAsync(
        string alias,
        short numero,
        CancellationToken ct)
    {
        if (!await _sistemaConfig.EsUsuarioSupervisorAsync(alias))
            return FalloUsuario("Solo un supervisor puede reiniciar el doble factor.", esProhibido: true);

        // The context is bound to the alias's database and disposed on return, after the audit
        // call below has reused it.
        await using var db = _dbFactory.CreateDbContext(alias);

        UsuariosModel? fila;
        try
        {
            fila = await db.Usuarios
                .FirstOrDefaultAsync(x => x.Numero == numero, ct);
        }
        catch (Exception ex) when (FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
        {
            MyLogger.logger.Warning(ex, "[MFA] USUARIOS sin columnas MFA al reiniciar {Numero} en {Alias}", numero, alias);
            return FalloUsuario("Esta base todavía no tiene doble factor, así que no hay un código que reiniciar.");
        }

        if (fila == null) return FalloUsuario("No se encontró el usuario.", esNoEncontrado: true);

        // This is computed before the fields are overwritten so the reply reflects the prior
        // state. For example, an empty secret with the flag already true selects the
        // already-pending message.
        var yaPendiente = string.IsNullOrEmpty(fila.Mfa_Secret) && fila.Mfa_Forzar_Reenrol == true;

        fila.Mfa_Secret         = null;
        fila.Mfa_Habilitado     = false;
        fila.Mfa_Forzar_Reenrol = true;

        try
        {
            // A schema mismatch here gets the same reply as on read. The audit below runs only
            // after a successful save.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
        {
            MyLogger.logger.Warning(ex, "[MFA] No se pudo grabar el reinicio de MFA de {Numero} en {Alias}", numero, alias);
            return FalloUsuario("Esta base todavía no tiene doble factor, así que no hay un código que reiniciar.");
        }

        await AuditarAsync(
            db,
            "MODIUSUARI",
            $"Reinicio de doble factor de {fila.Login}: se borra el código y al entrar tiene que escanear el QR de nuevo",
            pkNumero: numero,
            pkTexto: fila.Login,
            ct: ct);

        return new UsuarioOperacionResultDTO
        {
            Success = true,
            Numero  = numero,
            Mensaje = yaPendiente
                ? "Ya estaba pendiente. La próxima vez que entre le pide configurar el doble factor."
                : "Listo. La próxima vez que entre tiene que escanear el QR de nuevo.",
        };
    }
}
